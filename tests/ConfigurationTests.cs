using System.IO;
using LazyCache;
using Plugin.App.Models.Configs;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Models;
using Resto.Front.Api;
using Serilog;
using TerminalService.Sdk;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
	public class ConfigurationTests
	{
		[Fact]
		public void HttpServerIsLoadedAsHttpsAndSavedBack()
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			new FrontHost(folder);
			var path = Path.Combine(folder, "sailplay_plugin_config.json");
			File.WriteAllText(path, "{\"FirstSailPlayAccount\":{\"Server\":\"http://sailplay.test\"}}");

			var config = new SailPlayPluginConfigurationService(new TerminalServiceClient(), new GeneralTerminalInfo(), new CachingService(), new LoggerConfiguration().CreateLogger()).Load();

			Assert.Equal("https://sailplay.test", config.FirstSailPlayAccount.Server);
			Assert.Contains("https://sailplay.test", File.ReadAllText(path));
			Assert.NotNull(config.OrderHandlingRule.SourcesForSendig);
		}
	}
}
