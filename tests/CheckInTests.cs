/*
 * Runs the plugin's guest check-in end to end against the in-memory host and the SailPlayStore
 * data. All but the last test build a PluginHost, create orders through it, and then either drive
 * the host (barcode scans, bill printing and cancelling) or resolve services and the worker from
 * the plugin. Each then checks clients, order customers, coupons, comment items and the lines the
 * host showed. The last test builds ValidateService directly and needs no host.
 */
using System.Linq;
using Clients.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Services;
using Plugin.App.Workers;
using Resto.Front.Api;
using Xunit;

namespace Plugin.Tests
{
	public class CheckInTests
	{
		/// <summary>
		/// Product number the tests use to find the order item whose comment carries the guest's
		/// tags.
		/// </summary>
		private const string Comment = "13579024680135790123";

		[Fact]
		public void QuickCheckinAddsGuestCouponAndCommentProduct()
		{
			using var plugin = new PluginHost();
			var order = plugin.Order(withGuest: false);

			// The JSON after the s_p: prefix gives the guest's phone and a promocode, and the
			// checks below expect the store user with that phone to become a new client with name
			// Иван and card 1234567890.
			plugin.Host.ScanBarcode(order, "s_p:{\"GuestInfo\":{\"PhoneNumber\":\"79001234567\"},\"Promocode\":\"SALE10\"}");

			var client = plugin.Host.Clients.Single();
			Assert.Equal(("Иван", "1234567890", "79001234567"), (client.Name, client.CardNumber, client.Phones.Single().Value));
			Assert.Equal(new[] { client.Id }, order.CustomerIds);
			Assert.False(plugin.Resolve<ISailPlayAttributesService>().GetOrderAttributes(order).CheckInByHand);
			Assert.Equal(new[] { "SALE10" }, plugin.Resolve<IOrderCouponService>().GetCoupons(order));
			Assert.Equal("vip", order.Items.Single(item => item.Product.Number == Comment).Comment);
			Assert.True(SailPlayStore.Users.Single().CheckedIn);
		}

		[Fact]
		public void QuickCheckinWithBadOrUnusablePromocodeAddsNoCoupon()
		{
			using var plugin = new PluginHost();
			// Added as not applicable, so scanning OLD finds the promocode and yet shows the
			// not-available dialog instead of adding a coupon.
			SailPlayStore.Promocodes.Add(new StorePromocode { Number = "OLD", Percent = 5, Applicable = false });
			var order = plugin.Order(withGuest: false);

			// A code without the s_p: prefix is not handled: the scan returns false and shows
			// nothing, so only the three s_p: scans below add lines to Shown, in order, and the
			// empty payload gives the warning.
			Assert.False(plugin.Host.ScanBarcode(order, "123456"));
			plugin.Host.ScanBarcode(order, "s_p:{\"Promocode\":\"NONE\"}");
			plugin.Host.ScanBarcode(order, "s_p:{\"Promocode\":\"OLD\"}");
			plugin.Host.ScanBarcode(order, "s_p:{}");

			Assert.Equal(new[]
			{
				"[dialog] Ошибка добавления промокода: Промокод не был найден. [ОК]",
				"[dialog] Ошибка добавления промокода: Промокод не доступен. [ОК]",
				"[warning] Отсканирован некорректный qr-код"
			}, plugin.Host.Shown);
			Assert.Empty(plugin.Resolve<IOrderCouponService>().GetCoupons(order));
		}

		[Fact]
		public void AddingAKnownGuestUpdatesTheIikoClientAndAddsOneCommentProduct()
		{
			using var plugin = new PluginHost();
			SailPlayStore.Users.Single().Email = "ivan@example.com";
			var client = new Client { Name = "Старое имя", CardNumber = "1234567890" };
			plugin.Host.Clients.Add(client);
			var order = plugin.Order(withGuest: false);
			var users = plugin.Resolve<IOrderUserService>();
			var user = plugin.Resolve<ISailPlayUserService>().GetUserData("1234567890");

			// The same user is added twice; the existing client holding the user's card must be
			// updated in place, and the order must end with one customer and one comment item.
			users.AddUser(order, user, plugin.Host);
			users.AddUser(order, user, plugin.Host);

			Assert.Same(client, plugin.Host.Clients.Single());
			Assert.Equal(("Иван", "79001234567", "ivan@example.com"), (client.Name, client.Phones.Single().Value, client.Emails.Single().Value));
			Assert.Equal(new[] { client.Id }, order.CustomerIds);
			Assert.Single(order.Items, item => item.Product.Number == Comment);
		}

		[Fact]
		public void CommentProductIsCutTo255CharactersAndSkippedWithoutTags()
		{
			using var plugin = new PluginHost();
			// The tags tag0 to tag99 joined by commas come to 40 + 450 + 99 = 589 characters, so
			// the expected comment is the first 255 of them; the user without tags gets no comment
			// item at all.
			var tags = Enumerable.Range(0, 100).Select(i => $"tag{i}").ToList();
			SailPlayStore.TagCategories["Visible"].AddRange(tags);
			SailPlayStore.Users.Add(new StoreUser { Phone = "79007654321", Tags = tags });
			SailPlayStore.Users.Add(new StoreUser { Phone = "79000000000" });
			var comments = plugin.Resolve<IOrderProductCommentService>();
			var users = plugin.Resolve<ISailPlayUserService>();
			var order = plugin.Order(withGuest: false);
			var untagged = plugin.Order(withGuest: false);

			comments.AddCommentedProductToOrder(plugin.Host, order, users.GetUserDataByPhone("79007654321"));
			comments.AddCommentedProductToOrder(plugin.Host, untagged, users.GetUserDataByPhone("79000000000"));

			Assert.Equal(string.Join(",", tags).Substring(0, 255), order.Items.Single(item => item.Product.Number == Comment).Comment);
			Assert.DoesNotContain(untagged.Items, item => item.Product.Number == Comment);
		}

		[Fact]
		public void CheckinWorkerAddsScannedGuestOrCommentProductAndLeavesOtherOrders()
		{
			using var plugin = new PluginHost();
			var scanned = plugin.Order(withGuest: false);
			var withGuest = plugin.Order();
			var other = plugin.Order(withGuest: false);
			// The worker reads this external-data key: a phone here, and a card number on the
			// order that already has a guest.
			scanned.ExternalData["lorneno.iikowaiter.checkinscannedvalue"] = "79001234567";
			withGuest.ExternalData["lorneno.iikowaiter.checkinscannedvalue"] = "1234567890";
			var worker = plugin.Resolve<ChekinWorker>();

			// One run handles every order: the scanned one gets a customer and loses all lorneno
			// keys, the one with a guest gets a customer and a comment item but keeps its key, and
			// the order with nothing scanned keeps its single item and no customer.
			worker.Elapsed();

			Assert.Single(scanned.CustomerIds);
			Assert.DoesNotContain(scanned.ExternalData.Keys, key => key.StartsWith("lorneno"));
			Assert.Single(withGuest.CustomerIds);
			Assert.Single(withGuest.Items, item => item.Product.Number == Comment);
			Assert.Contains("lorneno.iikowaiter.checkinscannedvalue", withGuest.ExternalData.Keys);
			Assert.Empty(other.CustomerIds);
			Assert.Single(other.Items);
		}

		[Fact]
		public void CancelledBillGetsTheCommentProductBack()
		{
			using var plugin = new PluginHost();
			var order = plugin.Order();
			// Printing the bill takes the comment item off the order; cancelling the bill must add
			// it back with the guest's tags.
			plugin.Host.PrintBill(order);
			Assert.DoesNotContain(order.Items, item => item.Product.Number == Comment);

			plugin.Host.CancelBill(order);

			Assert.Equal("vip", order.Items.Single(item => item.Product.Number == Comment).Comment);
		}

		[Fact]
		public void PhoneAndCardValidation()
		{
			var validate = new ValidateService();

			// A phone without the leading +7 fails. Card's second argument is either one length
			// ("10": exactly ten digits) or a range ("1-10": five digits pass, eleven fail), and
			// letters fail. QuickCheckin needs something after s_p:, and an empty JSON object is
			// enough.
			Assert.True(validate.Phone("+79001234567"));
			Assert.False(validate.Phone("9001234567"));
			Assert.True(validate.Card("1234567890", "10"));
			Assert.False(validate.Card("123456789", "10"));
			Assert.True(validate.Card("12345", "1-10"));
			Assert.False(validate.Card("12345678901", "1-10"));
			Assert.False(validate.Card("12a45", "1-10"));
			Assert.True(validate.QuickCheckin("s_p:{}"));
			Assert.False(validate.QuickCheckin("s_p:"));
		}
	}
}
