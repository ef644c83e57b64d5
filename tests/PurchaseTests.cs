/*
 * Tests of the work done after orders close: sending closed orders to the store as purchases,
 * storno, refreshing cached tag lists, and nomenclature sync from the plugin button. Workers are
 * resolved from the container and their Elapsed is called directly, so each test decides when a
 * run happens. All effects are read back from the static SailPlayStore and from the orders'
 * external data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Clients.SailPlay;
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Workers;
using Resto.Front.Api;
using Xunit;

namespace Plugin.Tests
{
	public class PurchaseTests
	{
		/// <summary>
		/// Closes the order on the host and returns it, so an order can be built and closed in one
		/// expression.
		/// </summary>
		private static Order Closed(PluginHost plugin, Order order)
		{
			plugin.Host.CloseOrder(order);
			return order;
		}

		[Fact]
		public void ClosedHallOrderIsSentOnceAndMarkedSent()
		{
			using var plugin = new PluginHost();
			var order = Closed(plugin, plugin.Order());
			var delivery = Closed(plugin, plugin.Order(delivery: true));
			// The guest is checked in before the run, and the sent purchase is expected to clear
			// that flag.
			SailPlayStore.Users.Single().CheckedIn = true;
			var worker = plugin.Resolve<SendOrdersWorker>();

			// Two runs over one hall order and one delivery order still give a single purchase.
			// With the default config the delivery order is not sent, and the CheckSent mark in
			// the hall order's external data stops a second send.
			worker.Elapsed();
			worker.Elapsed();

			var purchase = SailPlayStore.Purchases.Single();
			// 35 is 5 percent of 700, and the guest's 500 plus 35 gives the 535 checked next.
			Assert.Equal((order.Number.ToString(), 700m, 35m), (purchase.OrderNum, purchase.Price, purchase.PointsAccrued));
			Assert.Equal(535, SailPlayStore.Users.Single().Points);
			Assert.False(SailPlayStore.Users.Single().CheckedIn);
			Assert.Equal("True", order.ExternalData[$"CheckSent-{order.Id}"]);
			Assert.Empty(delivery.ExternalData);
		}

		[Fact]
		public void DeliveryOrdersAreSentByTheirSource()
		{
			// The closing brace of the default config is cut off so the rule object can be
			// appended as one more field.
			var config = PluginHost.Config.Remove(PluginHost.Config.Length - 1) + ",\"OrderHandlingRule\":{\"SendingHallOrders\":false,\"SendingDeliveryOrders\":true,\"SendingDeliveryWithoutSource\":true,\"SourcesForSendig\":[\"site\"]}}";
			using var plugin = new PluginHost(config);
			var hall = Closed(plugin, plugin.Order());
			var withoutSource = Closed(plugin, plugin.Order(delivery: true));
			var fromSite = plugin.Order(delivery: true);
			((DeliveryOrder)fromSite).OriginName = "Site";
			// Hall sending is off, and delivery is sent when its source is missing or listed.
			// "Site" is expected to match the listed "site", so the match ignores case, while
			// "Phone" is skipped.
			var fromElsewhere = plugin.Order(delivery: true);
			((DeliveryOrder)fromElsewhere).OriginName = "Phone";
			Closed(plugin, fromSite);
			Closed(plugin, fromElsewhere);

			plugin.Resolve<SendOrdersWorker>().Elapsed();

			// Purchases are expected in closing order: the delivery without a source, then the one
			// from Site.
			Assert.Equal(new[] { withoutSource.Number, fromSite.Number }.Select(n => n.ToString()), SailPlayStore.Purchases.Select(p => p.OrderNum));
		}

		[Fact]
		public void OrderInUseIsMarkedSentFromTheLocalCacheLater()
		{
			using var plugin = new PluginHost();
			var order = Closed(plugin, plugin.Order());
			// While the order is in use, the first run sends the purchase but writes no mark. The
			// next run is expected to write the mark without making a second purchase.
			order.InUse = true;
			var worker = plugin.Resolve<SendOrdersWorker>();

			worker.Elapsed();
			Assert.Empty(order.ExternalData);
			order.InUse = false;
			worker.Elapsed();

			Assert.Single(SailPlayStore.Purchases);
			Assert.Equal("True", order.ExternalData[$"CheckSent-{order.Id}"]);
		}

		[Fact]
		public void StornoDeletesThePurchase()
		{
			using var plugin = new PluginHost();
			var sent = Closed(plugin, plugin.Order());
			plugin.Resolve<SendOrdersWorker>().Elapsed();

			// Storno of a sent order deletes its purchase and returns the guest to the 500 points
			// held before accrual.
			plugin.Host.StornoOrder(sent);

			Assert.Empty(SailPlayStore.Purchases);
			Assert.Equal(500, SailPlayStore.Users.Single().Points);
		}

		[Fact]
		public void TagsWorkerRefreshesCategoryTags()
		{
			using var plugin = new PluginHost();
			var users = plugin.Resolve<ISailPlayUserService>();
			// The first call fills the cached list, then the store changes. Only the worker run is
			// expected to bring in the new tag.
			users.GetCategoryTags(TagCategoryName.Manual);
			SailPlayStore.TagCategories["Manual"].Add("regular");

			plugin.Resolve<TagsWorker>().Elapsed();

			Assert.Equal(new[] { "birthday", "regular" }, users.GetCategoryTags(TagCategoryName.Manual).Select(tag => tag.TagValue));
			Assert.Contains("Updated list of category Manual tags: [\"birthday\", \"regular\"]", plugin.Log.ToString());
		}

		[Fact]
		public void NomenclatureSendsGroupsAndActiveProductsAndEditsExistingOnes()
		{
			using var plugin = new PluginHost();
			// Sets up a two-level group tree and one inactive product, while the store already
			// holds 1001 under an old name.
			var kitchen = new ProductGroup { Name = "Кухня", Number = "10" };
			var hot = new ProductGroup { Name = "Горячее", Number = "11", Parent = kitchen };
			plugin.Host.Groups.AddRange(new[] { kitchen, hot });
			plugin.Host.Products.Add(new Product { Name = "Суп", Number = "2001", Parent = hot });
			plugin.Host.Products.Add(new Product { Name = "Старый суп", Number = "2002", Parent = hot, IsActive = false });
			SailPlayStore.Products.Add(new BasketItem { Sku = "1001", Name = "Бургер старый" });
			// The first send is made while the store is offline. The later button send must still
			// go through.
			SailPlayStore.Offline = true;
			plugin.Resolve<ISailPlayBasketService>().SendNomenclature();
			SailPlayStore.Offline = false;
			// The admin pin answers the button's pin prompt.
			plugin.Host.Answers.Enqueue("9999");

			plugin.Host.PressPluginButton("Отправка номенклатуры SailPlay");
			// The sync finishes in the background, so the test waits up to 5000 ms for the
			// completion notification.
			SpinWait.SpinUntil(() => plugin.Host.Shown.Contains("[notification] Завершена синхронизация номенклатуры."), 5000);

			// Categories carry their parent's number, empty for the root. Inactive product 2002 is
			// left out, and the existing 1001 gets its current name.
			Assert.Equal(new[] { "10 Кухня in ", "11 Горячее in 10" }, SailPlayStore.Categories.Select(c => $"{c.Sku} {c.Name} in {c.ParentSku}").OrderBy(c => c));
			Assert.Equal(new[] { "1001 Бургер in ", "13579024680135790123 Комментарий гостя in ", "2001 Суп in 11" },
				SailPlayStore.Products.Select(p => $"{p.Sku} {p.Name} in {p.ParentSku}").OrderBy(p => p));
		}

		[Fact]
		public void ConfigurationAndNomenclatureNeedAnAdministratorsPin()
		{
			using var plugin = new PluginHost();
			// One non-admin pin is queued for each of the two presses. Both actions are refused,
			// so nothing reaches the store.
			plugin.Host.Answers.Enqueue("USER_PIN");
			plugin.Host.Answers.Enqueue("USER_PIN");

			plugin.Host.PressPluginButton("Конфигурация SailPlay");
			plugin.Host.PressPluginButton("Отправка номенклатуры SailPlay");

			Assert.Equal(new[]
			{
				"[dialog] Ошибка: Для конфигурации плагина необходимо использовать пин код пользователя с правами администратора. [Назад]",
				"[dialog] Ошибка: Для отправки номенклатуры необходимо использовать пин код пользователя с правами администратора. [Назад]"
			}, plugin.Host.Shown.Where(line => line.StartsWith("[dialog]")));
			Assert.Empty(SailPlayStore.Products);
		}
	}
}
