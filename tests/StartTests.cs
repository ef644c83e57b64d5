/*
 * Tests of what the plugin sets up when PluginHost starts it: menu and order-screen buttons, the
 * registered payment system, running workers, the barcode handler, and a theme that follows the
 * DarkMode setting.
 */
using Plugin.App.Workers;
using Plugin.Sdk.Wpf.Services;
using Xunit;

namespace Plugin.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartAddsButtonsPaymentSystemWorkersAndScanHandler()
		{
			using var plugin = new PluginHost();

			Assert.Equal(new[] { "Конфигурация SailPlay", "Диагностика SailPlay", "Отправка номенклатуры SailPlay" }, plugin.Host.PluginMenuButtons);
			Assert.Equal(new[] { "Лояльность" }, plugin.Host.OrderScreenButtons);
			Assert.Equal(new[] { "sp_discount" }, plugin.Host.PaymentSystems);
			Assert.True(plugin.Resolve<ChekinWorker>().Running);
			Assert.True(plugin.Resolve<SendOrdersWorker>().Running);
			Assert.True(plugin.Resolve<TagsWorker>().Running);

			// A scan with the s_p: prefix but invalid JSON is not handled and shows a warning.
			Assert.False(plugin.Host.ScanBarcode(plugin.Host.CreateOrder(), "s_p:{not json"));
			Assert.Contains("[warning] Отсканирован некорректный qr-код", plugin.Host.Shown);
		}

		[Fact]
		public void ThemeFollowsDarkMode()
		{
			// Each host is disposed before the next one starts, and the theme is read from the
			// static current resource while that host is alive.
			using (new PluginHost(PluginHost.Config.Remove(PluginHost.Config.Length - 1) + ",\"DarkMode\":true}"))
				Assert.EndsWith("/Themes/Dark.xaml", ResourceService.Current.OriginalString);
			using (new PluginHost())
				Assert.EndsWith("/Themes/Light.xaml", ResourceService.Current.OriginalString);
		}
	}
}
