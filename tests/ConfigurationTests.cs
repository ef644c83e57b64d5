/*
 * Tests of how the plugin reads, migrates and writes its configuration and how it runs its
 * diagnostics, each against a new temporary folder. Some tests build the configuration service
 * directly over a folder given to FrontHost. The rest start the whole plugin through PluginHost
 * and resolve services from the static Sdk.Wpf.PluginContext.Container. The diagnostics tests
 * serve one local HTTPS request so the host-access check can pass. They also read the static
 * accepted list of DiagnosticItemProcessingService and the static SailPlayStore, which is why
 * parallel test runs are turned off below.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using Autofac;
using LazyCache;
using Plugin.App.Models.Configs;
using Plugin.App.Services.SailPlay;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using ReactiveUI;
using Resto.Front.Api;
using Serilog;
using TerminalMonitoring.Sdk;
using Clients.SailPlay;
using TerminalService.Sdk;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
	public class ConfigurationTests
	{
		/// <summary>
		/// FrontHost is constructed over the folder first and its instance is discarded. The
		/// service built next gets a fresh client, terminal info, cache and a logger with no sinks,
		/// and the tests below expect its Load to find the files written into that folder.
		/// </summary>
		private static SailPlayPluginConfigurationService ConfigurationIn(string folder)
		{
			new FrontHost(folder);
			return new SailPlayPluginConfigurationService(new TerminalServiceClient(), new GeneralTerminalInfo(), new CachingService(), new LoggerConfiguration().CreateLogger());
		}

		/// <summary>
		/// Creates a directory with a random name under the system temp path, so each caller starts
		/// with no config files in it.
		/// </summary>
		private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		[Fact]
		public void HttpServerIsLoadedAsHttpsAndSavedBack()
		{
			var folder = NewFolder();
			var path = Path.Combine(folder, "sailplay_plugin_config.json");
			// The JSON holds an http server and a null rule. Load is expected to switch the scheme
			// to https, write the switched value back into the same file, and replace the null
			// rule with one whose source list is not null.
			File.WriteAllText(path, "{\"FirstSailPlayAccount\":{\"Server\":\"http://sailplay.test\"},\"OrderHandlingRule\":null}");

			var config = ConfigurationIn(folder).Load();

			Assert.Equal("https://sailplay.test", config.FirstSailPlayAccount.Server);
			Assert.Contains("https://sailplay.test", File.ReadAllText(path));
			Assert.NotNull(config.OrderHandlingRule.SourcesForSendig);
		}

		[Fact]
		public void FirstDefaultsComeFromTheOldXmlConfigElseBuiltIn()
		{
			var folder = NewFolder();
			// Only the old XML file exists in this folder. The second Load runs over an empty
			// folder, so its values are the built-in defaults checked below.
			File.WriteAllText(Path.Combine(folder, "sailplay_plugin_config.xml"),
				"<SailPlayPluginConfig><FirstSailPlayAccount><Server>https://old.test</Server></FirstSailPlayAccount><RangeCountCharCardNumber>12</RangeCountCharCardNumber></SailPlayPluginConfig>");

			var old = ConfigurationIn(folder).Load();
			var builtIn = ConfigurationIn(NewFolder()).Load();

			Assert.Equal(("https://old.test", "12"), (old.FirstSailPlayAccount.Server, old.RangeCountCharCardNumber));
			// RangeCountCharCardNumber is compared as text in both cases, "12" from the XML and
			// "10" built in.
			Assert.Equal(("https://sailplay.ru", "10", true), (builtIn.FirstSailPlayAccount.Server, builtIn.RangeCountCharCardNumber, builtIn.AutoShowLoyalty));
		}

		[Fact]
		public void ConfiguratorLoadsTheConfigAndTheRulesDialogSavesIt()
		{
			using var plugin = new PluginHost();
			// The configurator and the rules dialog are resolved separately, each with its own
			// router screen. The first assertion shows that the configurator took its server,
			// department id and key from PluginHost.Config.
			var configurator = Sdk.Wpf.PluginContext.Container.Resolve<SailPlayConfiguratorViewModel>(
				new NamedParameter("viewManager", plugin.Host), new TypedParameter(typeof(IScreen), new Screen()));
			var rules = Sdk.Wpf.PluginContext.Container.Resolve<OrderSendParametersViewModel>(
				new NamedParameter("viewManager", plugin.Host), new TypedParameter(typeof(IScreen), new Screen()));

			rules.SendingDeliveryOrders = true;
			rules.SourcesForSendig = "site, app";
			// Only delivery sending and the sources were set here. The saved file is still
			// expected to keep hall sending on, and to hold the comma-separated text "site, app"
			// as two trimmed entries.
			rules.Save();

			Assert.Equal(("https://127.0.0.1:1", "1", "key"), (configurator.Server, configurator.StoreDepartmentId, configurator.StoreDepartmentKey));
			var saved = File.ReadAllText(Path.Combine(plugin.Folder, "sailplay_plugin_config.json")).GetObjectFromJson<SailPlayPluginConfig>();
			Assert.Equal((true, true), (saved.OrderHandlingRule.SendingHallOrders, saved.OrderHandlingRule.SendingDeliveryOrders));
			Assert.Equal(new[] { "site", "app" }, saved.OrderHandlingRule.SourcesForSendig);
		}

		[Fact]
		public void SavedHideLoyaltyButtonRemovesAndBringsBackTheButton()
		{
			using var plugin = new PluginHost();
			// Saving is expected to change the order-screen buttons asynchronously. Each check
			// therefore polls for up to 5000 ms instead of asserting at once.
			var configuration = plugin.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>();

			var config = configuration.Load();
			config.HideLoyaltyButton = true;
			configuration.Save(config);
			Assert.True(SpinWait.SpinUntil(() => !plugin.Host.OrderScreenButtons.Any(), 5000));

			config.HideLoyaltyButton = false;
			configuration.Save(config);
			Assert.True(SpinWait.SpinUntil(() => plugin.Host.OrderScreenButtons.Contains("Лояльность"), 5000));
		}

		/// <summary>
		/// A SailPlay host on this machine: answers one HTTPS request with 200. Its certificate, made by openssl,
		/// is trusted by Mono while the test runs.
		/// </summary>
		private static (int Port, string TrustedCertificate) ServeOneHttpsRequest()
		{
			var folder = NewFolder();
			// Files in this Trust folder are named by the certificate's subject hash plus ".0".
			// That is why the last openssl command prints the hash.
			var trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
			Directory.CreateDirectory(trust);
			var openssl = Process.Start(new ProcessStartInfo("sh", "-c \"openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 1 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1"
				+ " && openssl pkcs12 -export -in c.pem -inkey k.pem -out c.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1"
				+ " && openssl x509 -subject_hash -noout -in c.pem\"") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			// Standard output is read to the end before WaitForExit, because waiting first could
			// block once the output pipe fills.
			var trusted = Path.Combine(trust, openssl.StandardOutput.ReadToEnd().Trim() + ".0");
			openssl.WaitForExit();
			File.Copy(Path.Combine(folder, "c.pem"), trusted, true);
			var certificate = new X509Certificate2(Path.Combine(folder, "c.pfx"), "");
			// Port 0 lets the system pick a free port, which is read back from LocalEndpoint after
			// Start.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// The background task serves exactly one client. It completes the TLS handshake and
			// reads one chunk of at most 4096 bytes as the request, without parsing it. It then
			// answers 200 with an empty body and stops the listener, so no further connection is
			// accepted.
			Task.Run(() =>
			{
				using var client = listener.AcceptTcpClient();
				using var stream = new SslStream(client.GetStream());
				stream.AuthenticateAsServer(certificate);
				stream.Read(new byte[4096], 0, 4096);
				var answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
				stream.Write(answer, 0, answer.Length);
				listener.Stop();
			});
			// The caller gets the port to put into the config and the trusted file path to delete
			// afterwards.
			return (((IPEndPoint)listener.LocalEndpoint).Port, trusted);
		}

		[Fact]
		public void DiagnosticsShowsAndHandsOnFiveChecks()
		{
			var server = ServeOneHttpsRequest();
			// The unreachable port 1 in the default config is replaced by the local server's port,
			// so the host_access check reaches the one-request server.
			using var plugin = new PluginHost(PluginHost.Config.Replace("127.0.0.1:1", $"127.0.0.1:{server.Port}"));
			// The accepted list is static and keeps items from earlier tests, so it is emptied
			// before the button press.
			DiagnosticItemProcessingService.Accepted.Clear();

			plugin.Host.PressPluginButton("Диагностика SailPlay");
			// The copied certificate is removed right after the run, so it stays trusted only for
			// this test.
			File.Delete(server.TrustedCertificate);

			Assert.Equal(new[] { "discount_payment_type", "point_payment_type", "plugin_user", "host_access", "config_validation" },
				DiagnosticItemProcessingService.Accepted.Select(item => item.DiagnosticKey));
			Assert.All(DiagnosticItemProcessingService.Accepted, item =>
				Assert.Equal((plugin.Host.Terminal.Id, "iiko-braleria-sailplay", true), (item.TerminalId, item.ComponentKey, item.Success)));
			// Each passing check shows as one indented dialog line containing ": OK", so five
			// passing checks give 5.
			Assert.Equal(5, plugin.Host.Shown.Count(line => line.StartsWith("[dialog]   ") && line.Contains(": OK")));
		}

		[Fact]
		public void DiagnosticsFailuresSayWhatIsWrong()
		{
			using var plugin = new PluginHost();
			// With no payment types and without the USER_PIN user, both payment-type checks and
			// the plugin-user check fail. Port 1 makes the host check fail. The file, rewritten
			// after start with a different key, makes config validation report a changed config.
			plugin.Host.PaymentTypes.Clear();
			plugin.Host.Users.RemoveAll(user => user.Pin == "USER_PIN");
			File.WriteAllText(Path.Combine(plugin.Folder, "sailplay_plugin_config.json"), PluginHost.Config.Replace("\"key\"", "\"other\""));
			var diagnostics = plugin.Resolve<Plugin.App.Interfaces.IDiagnosticService>();

			var failures = diagnostics.GetDiagnosticItems().Select(item => item.Description).ToList();
			// With the store offline, only the last item, config validation, is read, and it
			// reports that the service did not answer.
			SailPlayStore.Offline = true;
			var offline = diagnostics.GetDiagnosticItems().Last().Description;

			Assert.Equal(new[]
			{
				"Тип оплаты не создан.", "Тип оплаты не создан.", "Не найден пользователь для плагина.",
				"Хост SailPlay недоступен, проверьте доступ к сети интернет.",
				"Конфиг был изменен. Необходимо перезапустить фронт чтобы применить изменения."
			}, failures);
			Assert.Equal("Не удалось валидировать конфиг. Сервис не ответил.", offline);
		}
	}
}
