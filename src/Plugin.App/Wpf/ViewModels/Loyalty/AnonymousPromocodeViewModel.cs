/*
 * Shows promocodes for an order with no guest attached and adds new ones. The static helper asks
 * the loyalty service for the promocode status, adds the code as a coupon when the status is Ok,
 * and shows a notification otherwise. Both this view model's command and the action choice screen
 * call that helper. The coupon list is read from the coupon service when the view model is created
 * and again after each successful add.
 */
using Plugin.App.Interfaces;
using Plugin.App.Services.SailPlay;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System;
using System.Collections.Generic;
using System.Reactive;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
	/// <summary>
	/// Промокоды заказа без гостя
	/// </summary>
	public class AnonymousPromocodeViewModel : ReactiveObject, IRoutableViewModel
	{
		private readonly ILogger _logger;
		private readonly ILoyaltySailPlayService _loyaltyService;
		private readonly IOrderCouponService _couponService;
		private readonly IDialogService _dialogService;
		private readonly IOperationService _operationService;
		private readonly IOrder _order;

		[Reactive]
		public List<string> Coupons { get; set; }

		[Reactive]
		public string Promocode { get; set; }

		public string UrlPathSegment { get; } = "AnonymousPromocodeView";

		public IScreen HostScreen { get; }

		public ReactiveCommand<Unit, Unit> ApplyPromocodeCommand { get; }

		public AnonymousPromocodeViewModel(ILogger logger, ILoyaltySailPlayService loyaltyService, IOrderCouponService couponService, IDialogService dialogService,
			IOperationService operationService, IOrder order, IScreen screen)
		{
			_logger = logger;
			_loyaltyService = loyaltyService;
			_couponService = couponService;
			_dialogService = dialogService;
			_operationService = operationService;
			_order = order;
			HostScreen = screen;

			// The list is loaded once here; later changes to the order's coupons appear only after
			// a successful apply through this view model.
			Coupons = _couponService.GetCoupons(order);
			ApplyPromocodeCommand = ReactiveCommand.Create(ApplyPromocode);
			ApplyPromocodeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
		}

		/// <summary>
		/// Применяет введённый промокод к заказу
		/// </summary>
		public void ApplyPromocode()
		{
			if (ApplyPromocode(_loyaltyService, _couponService, _dialogService, _operationService, _order, Promocode))
			{
				// The input is cleared only on success, so a rejected code stays in the box for
				// the cashier to correct.
				Coupons = _couponService.GetCoupons(_order);
				Promocode = string.Empty;
			}
		}

		/// <summary>
		/// Проверяет промокод в SailPlay и добавляет его купоном к заказу; иначе сообщает, почему нельзя
		/// </summary>
		internal static bool ApplyPromocode(ILoyaltySailPlayService loyaltyService, IOrderCouponService couponService, IDialogService dialogService,
			IOperationService operationService, IOrder order, string promocode)
		{
			switch (loyaltyService.CheckPromocode(promocode))
			{
				case LoyaltySailPlayService.PromocodeStatus.Ok:
					// The order is fetched again by its Id before the coupon is added, instead of
					// using the stored order instance.
					couponService.AddCoupon(operationService.GetOrderById(order.Id), promocode, operationService);
					return true;
				case LoyaltySailPlayService.PromocodeStatus.NotAvailable:
					dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не доступен.", "ОК");
					return false;
				// Every status other than Ok and NotAvailable is reported as not found.
				default:
					dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не был найден.", "ОК");
					return false;
			}
		}
	}
}
