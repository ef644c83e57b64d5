/*
 * Tests of the plugin's view models driven through PluginHost. Each view model is resolved with
 * the order, the host as view manager and operation service, and the fixture's own router screen.
 * Navigation is therefore checked on Router.NavigationStack and dialogs on the host's Shown lines.
 * Store data is set up in each test before the order or view model is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Clients.SailPlay;
using Clients.SailPlay.Models;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.App.Services.SailPlay;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Xunit;

namespace Plugin.Tests
{
	public class ScreenTests
	{
		[Fact]
		public void ActionChoiceAddsTheGuestOrAppliesThePromocode()
		{
			using var plugin = new PluginHost();
			SailPlayStore.Promocodes.Add(new StorePromocode { Number = "SALE20", Percent = 20 });
			var order = plugin.Order(withGuest: false);
			var choice = plugin.ViewModel<ActionChoiceViewModel>(order);

			// An unknown phone shows a guest-not-found dialog and adds nothing. The known phone
			// adds exactly one customer and navigates to the loyalty screen for that guest.
			choice.Guest = "79000000000";
			choice.FindGuest();
			choice.Guest = "79001234567";
			choice.FindGuest();
			Assert.Single(order.CustomerIds);
			Assert.Equal("79001234567", Assert.IsType<LoyaltyViewModel>(plugin.Router.NavigationStack.Last()).User.Phone);

			// An unknown code gives an error dialog. SALE10, applied while the order is in use, is
			// still expected on the anonymous promocode screen that follows, next to SALE20.
			choice.Promocode = "NONE";
			choice.ApplyPromocode();
			choice.Promocode = "SALE10";
			order.InUse = true;
			choice.ApplyPromocode();
			order.InUse = false;
			var promocodes = Assert.IsType<AnonymousPromocodeViewModel>(plugin.Router.NavigationStack.Last());
			promocodes.Promocode = "SALE20";
			promocodes.ApplyPromocode();

			Assert.Equal(new[] { "SALE10", "SALE20" }, promocodes.Coupons);
			// The service is cast to its class to call DeleteCoupon, after which no coupons remain
			// on the order.
			var coupons = (OrderCouponService)plugin.Resolve<IOrderCouponService>();
			coupons.DeleteCoupon(order, plugin.Host);
			Assert.Empty(coupons.GetCoupons(order));
			Assert.Equal(new[] { "[dialog] Ошибка: Гость не найден. [ОК]", "[dialog] Ошибка добавления промокода: Промокод не был найден. [ОК]" },
				plugin.Host.Shown.Where(line => line.StartsWith("[dialog]")));
		}

		[Fact]
		public void LoyaltyScreenWritesOffPointsAppliesPreferencesAndRemovesTheGuest()
		{
			using var plugin = new PluginHost();
			SailPlayStore.Users.Single().RecommendationProducts = new[] { "1001", "404" };
			SailPlayStore.Promocodes.Add(new StorePromocode { Number = "BDAY", Percent = 15, Owner = "79001234567",
				MarketingActions = { new MarketingAction { Id = 7, Name = "День рождения" } } });
			var order = plugin.Order();
			var loyalty = plugin.ViewModel<LoyaltyViewModel>(order, new TypedParameter(typeof(WindowOptions), new WindowOptions()));

			// The 1000 requested points are cut to 350, which is half of the 700 order.
			loyalty.PointsToWriteOff = 1000;
			loyalty.ApplyPoints();
			Assert.Equal(350, loyalty.PointsToWriteOff);
			loyalty.ClearPoints();
			Assert.Equal(0, plugin.Resolve<ILoyaltySailPlayService>().GetProvisionalPoints(order));
			loyalty.PointsToWriteOff = 100;
			loyalty.ApplyPoints();
			// The guest's BDAY promocode is the single preference, and applying it adds BDAY to
			// the order. Of the two recommended numbers only 1001 is a host product, so one
			// recommendation is listed.
			loyalty.ApplyPreference(loyalty.Preferences.Single());
			Assert.Equal(new[] { "Бургер" }, loyalty.RecommendedProducts.Select(product => product.Name));
			// Removing the guest clears the user, the points field, the provisional points and the
			// customer link, but the applied coupon stays.
			loyalty.DeleteUser();

			Assert.Null(loyalty.User);
			Assert.Equal(0, loyalty.PointsToWriteOff);
			Assert.Equal(0, plugin.Resolve<ILoyaltySailPlayService>().GetProvisionalPoints(order));
			Assert.Equal(new[] { "BDAY" }, plugin.Resolve<IOrderCouponService>().GetCoupons(order));
			Assert.Empty(order.CustomerIds);
		}

		[Fact]
		public void ScreensFollowTheBonusesAndRegistrationSettings()
		{
			using var plugin = new PluginHost();
			// The config object returned by Get is changed in place without saving, and the view
			// models created afterwards are expected to follow the new values.
			var config = plugin.Resolve<RemoteConfigurationService<SailPlayPluginConfig>>().Get();
			config.IsBonusesUse = false;
			config.RegistrationEnabled = true;
			var order = plugin.Order();
			var loyalty = plugin.ViewModel<LoyaltyViewModel>(order, new TypedParameter(typeof(WindowOptions), new WindowOptions()));
			loyalty.PointsToWriteOff = 100;
			loyalty.ApplyPoints();
			Assert.Equal(0, plugin.Resolve<ILoyaltySailPlayService>().GetProvisionalPoints(order));

			var anonymous = plugin.Order(withGuest: false);
			var choice = plugin.ViewModel<ActionChoiceViewModel>(anonymous);
			// With registration on, the unknown phone is registered as a new store user. With it
			// off, the next unknown phone gives the not-found dialog, so only the first guest
			// joins the order.
			choice.Guest = "79000000000";
			choice.FindGuest();
			config.RegistrationEnabled = false;
			choice.Guest = "79000000001";
			choice.FindGuest();

			Assert.Equal(new[] { "79001234567", "79000000000" }, SailPlayStore.Users.Select(user => user.Phone));
			Assert.Single(anonymous.CustomerIds);
			Assert.Equal(new[] { "[dialog] Ошибка: Гость не найден. [ОК]" }, plugin.Host.Shown.Where(line => line.StartsWith("[dialog]")));
		}

		[Fact]
		public void TagsEditAddsAndRemovesManualTags()
		{
			// TagList in the config adds "regular" as a choice. The guest's "birthday" tag shows
			// checked, and "vip" from the visible category is not offered.
			using var plugin = new PluginHost(PluginHost.Config.Remove(PluginHost.Config.Length - 1) + ",\"TagList\":[\"regular\"]}");
			SailPlayStore.Users.Single().Tags.Add("birthday");
			List<TagModel> saved = null;
			// No order is passed, and the guest is looked up by phone with a null card.
			var edit = plugin.ViewModel<TagsEditViewModel>(null, new NamedParameter("phone", "79001234567"), new NamedParameter("card", null),
				new TypedParameter(typeof(Action<List<TagModel>>), (Action<List<TagModel>>)(tags => saved = tags)));
			Assert.Equal(new[] { "birthday True", "regular False" }, edit.Tags.Select(tag => $"{tag.Tag.TagValue} {tag.IsChecked}"));

			edit.Tags[0].IsChecked = false;
			edit.Tags[1].IsChecked = true;
			// Saving swaps the manual tags on the store user while keeping "vip", and passes the
			// checked tags to the callback.
			edit.Save();

			Assert.Equal(new[] { "vip", "regular" }, SailPlayStore.Users.Single().Tags);
			Assert.Equal(new[] { "regular" }, saved.Select(tag => tag.TagValue));
		}

		[Fact]
		public void RecommendedProductWithModifiersIsAddedWithTheChosenOnes()
		{
			using var plugin = new PluginHost();
			SailPlayStore.Users.Single().RecommendationProducts = new[] { "1001" };
			var burger = plugin.Host.Products.First();
			var sauces = new GroupModifier { Name = "Соусы", Items = { new Product { Name = "Кетчуп", Number = "3001", Price = 30 } } };
			plugin.Host.Modifiers[burger.Id] = new List<GroupModifier> { sauces };
			var order = plugin.Order();
			var views = plugin.Resolve<IViewService>();
			// The loyalty screen is opened through the view service and then read back from the
			// router.
			views.ShowOrNavigateToLoyalty(plugin.Screen, order, plugin.Host, plugin.Host, new WindowOptions());
			var loyalty = (LoyaltyViewModel)plugin.Router.NavigationStack.Last();

			// The modifiers dialog is pushed on the same router. Adding the burger with ketchup
			// gives 350 + 30 = 380 and is expected to return to the loyalty screen.
			views.NavigateToModifyChangeDialog(loyalty.HostScreen, loyalty.RecommendedProducts.Single(), plugin.Host.GetGroupModifiers(burger));
			var modifiers = Assert.IsType<ModifiersViewModel>(plugin.Router.NavigationStack.Last());
			modifiers.Modifiers.Single().IsChecked = true;
			modifiers.AddProduct();

			Assert.Equal("Бургер x1 = 380 +Кетчуп", order.Items.Last().ToString());
			Assert.Same(loyalty, plugin.Router.NavigationStack.Last());
		}
	}
}
