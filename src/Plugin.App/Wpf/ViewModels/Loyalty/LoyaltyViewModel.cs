/*
 * Backs the loyalty screen for the guest attached to an order: points to write off, personal
 * preferences with their promocodes, guest tags and recommended dishes. All of it is loaded once
 * in the constructor. The commands then change provisional points, add coupons or remove the guest
 * through the order and loyalty services. The guest is identified by phone when present and
 * otherwise by OriginUserId as a card number; preferences and recommendations use the same rule.
 * The tags child view model gets a callback that shows or hides this window.
 */
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Windows;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
	/// <summary>
	/// Экран лояльности гостя заказа
	/// </summary>
	public class LoyaltyViewModel : ReactiveObject, IRoutableViewModel
	{
		private readonly ILogger _logger;
		private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
		private readonly IOrderUserService _orderUserService;
		private readonly ILoyaltySailPlayService _loyaltyService;
		private readonly IOrderCouponService _couponService;
		private readonly IOperationService _operationService;
		private readonly IOrder _order;

		/// <summary>
		/// Гость заказа
		/// </summary>
		[Reactive]
		public UserData User { get; set; }

		/// <summary>
		/// Больше баллов списать нельзя
		/// </summary>
		public decimal PointsMax { get; }

		[Reactive]
		public decimal PointsToWriteOff { get; set; }

		public List<PreferenceItem> Preferences { get; }

		public TagsViewModel Tags { get; }

		public List<AddProductItem> RecommendedProducts { get; }

		public WindowOptions WindowOptions { get; }

		public string UrlPathSegment { get; } = "LoyaltyView";

		public IScreen HostScreen { get; }

		public ReactiveCommand<Unit, Unit> ApplyPointsCommand { get; }

		public ReactiveCommand<Unit, Unit> ClearPointsCommand { get; }

		public ReactiveCommand<PreferenceItem, Unit> ApplyPreferenceCommand { get; }

		public ReactiveCommand<Unit, Unit> DeleteUserCommand { get; }

		public LoyaltyViewModel(ILogger logger, IViewService viewService, IOrderUserService orderUserService, ILoyaltySailPlayService loyaltyService,
			IOrderCouponService couponService, ISailPlayUserService sailPlayUserService, IProductService productService, ICredentials credentials,
			IViewManager viewManager, IOperationService operationService, RemoteConfigurationService<SailPlayPluginConfig> configurationService,
			IOrder order, IScreen screen, WindowOptions windowOptions)
		{
			_logger = logger;
			_configurationService = configurationService;
			_orderUserService = orderUserService;
			_loyaltyService = loyaltyService;
			_couponService = couponService;
			_operationService = operationService;
			_order = order;
			HostScreen = screen;
			WindowOptions = windowOptions;

			User = orderUserService.GetUserData(order, true);
			// PointsMax is read once here and is not refreshed after points are applied.
			PointsMax = loyaltyService.GetPointsMax(order);
			// Starts from any points already recorded for the order, so reopening the screen shows
			// the earlier choice.
			PointsToWriteOff = loyaltyService.GetProvisionalPoints(order);
			// With no guest, or when the service returns null, the list is empty instead of null.
			Preferences = (User is null ? null : loyaltyService.GetPreference(string.IsNullOrEmpty(User.Phone)
				? new KeyValuePair<UserIdParam, object>(UserIdParam.CardNumber, User.OriginUserId)
				: new KeyValuePair<UserIdParam, object>(UserIdParam.PhoneNumber, User.Phone))) ?? new List<PreferenceItem>();
			// Phone and OriginUserId are passed as null when the order has no guest.
			Tags = new TagsViewModel(logger, viewService, viewManager, sailPlayUserService, User?.Phone, User?.OriginUserId, screen, SetWindowVisible);

			var recommendations = User is null ? null
				: string.IsNullOrEmpty(User.Phone) ? sailPlayUserService.GetRecommendationProducts(User.OriginUserId)
				: sailPlayUserService.GetRecommendationProductsByPhone(User.Phone);
			// Article numbers missing from the product map are dropped. Each remaining item
			// carries the order, services and screen needed to add the dish later.
			RecommendedProducts = (recommendations ?? new string[0])
				.Select(productService.GetProductByIdentifier)
				.Where(product => product != null)
				.Select(product => new AddProductItem
				{
					Id = product.Id, Name = product.Name, Order = order, OperationService = operationService,
					Credentials = credentials, ViewService = viewService, Screen = screen
				})
				.ToList();

			ApplyPointsCommand = ReactiveCommand.Create(ApplyPoints);
			ClearPointsCommand = ReactiveCommand.Create(ClearPoints);
			ApplyPreferenceCommand = ReactiveCommand.Create<PreferenceItem>(ApplyPreference);
			DeleteUserCommand = ReactiveCommand.Create(DeleteUser);
			// Command failures are logged here instead of going to ReactiveUI's default exception
			// handler.
			ApplyPointsCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
			ClearPointsCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
			ApplyPreferenceCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
			DeleteUserCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
		}

		/// <summary>
		/// Записывает баллы к списанию (не больше, чем можно списать), если списание бонусов включено
		/// </summary>
		public void ApplyPoints()
		{
			// With bonus use turned off, the command does nothing and the typed value stays as
			// entered.
			if (!_configurationService.Get().IsBonusesUse)
			{
				return;
			}

			_loyaltyService.AddProvisionalPoints(PointsToWriteOff, _order);
			// Reading the value back shows what the loyalty service actually stored, which can
			// differ from the typed value.
			PointsToWriteOff = _loyaltyService.GetProvisionalPoints(_order);
		}

		public void ClearPoints()
		{
			_loyaltyService.ClearProvisionalPoints(_order);
			// The value is set directly instead of being read back, because the service has just
			// cleared the points.
			PointsToWriteOff = 0;
		}

		/// <summary>
		/// Применяет промокод предпочтения гостя к заказу
		/// </summary>
		public void ApplyPreference(PreferenceItem preference)
		{
			// The preference's promocode is added as a coupon without the status check used on the
			// anonymous promocode path.
			_couponService.AddCoupon(_operationService.GetOrderById(_order.Id), preference.PromoCode, _operationService);
		}

		/// <summary>
		/// Убирает гостя из заказа
		/// </summary>
		public void DeleteUser()
		{
			// Provisional points are cleared before the guest is removed, so no pending write-off
			// stays on the order once the guest is gone.
			_loyaltyService.ClearProvisionalPoints(_order);
			_orderUserService.DeleteUser(_order, _operationService);
			User = null;
			PointsToWriteOff = 0;
		}

		/// <summary>
		/// This relies on HostScreen being the SDK router screen. Hidden keeps the window's layout
		/// space while the window is invisible.
		/// </summary>
		private void SetWindowVisible(bool visible)
		{
			((Plugin.Sdk.Wpf.ViewModels.AppRouterScreen)HostScreen).View.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
		}
	}
}
