/*
 * Tests of the hooks the plugin adds to the payment screen, the pre-bill, the bill and order
 * closing. Each test starts from PluginHost's two-burger order worth 700, whose guest holds 500
 * points. The coupon SALE10 gives 10 percent, so most cases expect a discount payment of 70.
 */
using System.Linq;
using Clients.SailPlay;
using Plugin.App.Interfaces;
using Xunit;

namespace Plugin.Tests
{
	public class PaymentTests
	{
		[Fact]
		public void PaymentScreenAddsDiscountAndPointsClampedToTheGuestsMaximum()
		{
			using var plugin = new PluginHost();
			var order = plugin.Order();
			plugin.Resolve<IOrderCouponService>().AddCoupon(order, "SALE10", plugin.Host);
			// The 1000 provisional points exceed what may be used. Navigating twice checks that
			// the points payment is cut to 315, half of the 630 left after the discount, and that
			// a repeat navigation replaces the two payments rather than adding more.
			plugin.Resolve<ILoyaltySailPlayService>().AddProvisionalPoints(1000, order);

			plugin.Host.NavigateToPayment(order);
			plugin.Host.NavigateToPayment(order);

			Assert.Equal(new[] { "SailPlay 315", "Discount (SailPlay) 70" }, order.Payments.Select(p => p.ToString()));
		}

		[Fact]
		public void CalcFailureOffersRetryUntilRefused()
		{
			using var plugin = new PluginHost();
			var order = plugin.Order();
			// With the store offline the calculation fails. The single queued "yes" answers the
			// first retry prompt, and the second prompt finds the queue empty. That gives two
			// error popups and no payments.
			SailPlayStore.Offline = true;
			plugin.Host.Answers.Enqueue("yes");

			plugin.Host.NavigateToPayment(order);

			Assert.Equal(2, plugin.Host.Shown.Count(line => line.StartsWith("[popup] Ошибка SAilPlay")));
			Assert.Empty(order.Payments);
		}

		[Fact]
		public void PreBillRemovesCommentProductAndRecomputesPaymentsButNotForDelivery()
		{
			using var plugin = new PluginHost();
			var order = plugin.Order();
			var delivery = plugin.Order(delivery: true);
			plugin.Resolve<IOrderCouponService>().AddCoupon(order, "SALE10", plugin.Host);
			plugin.Resolve<IOrderCouponService>().AddCoupon(delivery, "SALE10", plugin.Host);
			// This product number is the guest-comment item from PluginHost. Printing the bill is
			// expected to remove it and recompute payments for the hall order only, and to leave
			// the delivery order as it was.
			plugin.Host.AddProduct(order, "13579024680135790123");
			plugin.Host.AddProduct(delivery, "13579024680135790123");

			plugin.Host.PrintBill(order);
			plugin.Host.PrintBill(delivery);

			Assert.DoesNotContain(order.Items, item => item.Product.Number == "13579024680135790123");
			Assert.Equal(new[] { "Discount (SailPlay) 70" }, order.Payments.Select(p => p.ToString()));
			Assert.Contains(delivery.Items, item => item.Product.Number == "13579024680135790123");
			Assert.Empty(delivery.Payments);
		}

		[Fact]
		public void BillPrintsLoyaltyLines()
		{
			using var plugin = new PluginHost();
			var order = plugin.Order();
			plugin.Resolve<IOrderCouponService>().AddCoupon(order, "SALE10", plugin.Host);
			plugin.Resolve<ILoyaltySailPlayService>().AddProvisionalPoints(100, order);

			plugin.Host.PrintBill(order);

			// 530 is 700 minus the 70 discount and the 100 points written off.
			Assert.Equal(new[]
			{
				"[cheque] Будет накоплено бонусов: 31",
				"[cheque] Будет списано бонусов: 100",
				"[cheque] Скидка SailPlay: 70",
				"[cheque] ИТОГО с учетом программы лояльности: 530"
			}, plugin.Host.Shown.Where(line => line.StartsWith("[cheque] ") && !line.StartsWith("[cheque] bill")));
		}

		[Fact]
		public void BillWithoutDiscountOrPointsPrintsNoLoyaltyLines()
		{
			using var plugin = new PluginHost();
			var order = plugin.Order(withGuest: false);

			plugin.Host.PrintBill(order);

			// An order with no guest and no coupon prints only the host's own bill lines.
			Assert.DoesNotContain(plugin.Host.Shown, line => line.StartsWith("[cheque] ") && !line.StartsWith("[cheque] bill"));
		}

		[Fact]
		public void PaymentsAreLoggedBeforeTheCheque()
		{
			using var plugin = new PluginHost();
			var order = plugin.Order();
			plugin.Host.AddPaymentByHand(order, "Наличные", 700);

			plugin.Host.CloseOrder(order);

			// Log holds the console output captured by PluginHost. The serialized payment list is
			// expected there once the order with the cash payment is closed.
			Assert.Contains("payment types: [{\"Type\": {\"Kind\": \"Cash\"", plugin.Log.ToString());
		}

		[Fact]
		public void DiscountPaymentAddedByHandIsRefused()
		{
			using var plugin = new PluginHost();
			var order = plugin.Order();

			// Adding the discount payment type by hand is refused with an error, and the order
			// keeps no payments.
			plugin.Host.AddPaymentByHand(order, "Discount (SailPlay)", 50);

			Assert.Contains("[error] Данный тип оплаты не может быть добавлен вручную.", plugin.Host.Shown);
			Assert.Empty(order.Payments);
		}
	}
}
