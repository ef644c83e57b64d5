/*
 * Backs the first loyalty step, where the cashier enters a guest phone or card, or a promocode.
 * Finding a guest validates the input, looks it up in SailPlay, may register the guest, attaches
 * the result to the order and opens the loyalty screen. Applying a promocode reuses the shared
 * check in the anonymous promocode view model and opens the promocode screen on success. Both
 * screens open with the host screen and view manager given to this view model.
 */
using Clients.SailPlay.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Reactive;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
	/// <summary>
	/// Выбор действия: гость по телефону или карте, либо промокод
	/// </summary>
	public class ActionChoiceViewModel : ReactiveObject, IRoutableViewModel
	{
		private readonly ILogger _logger;
		private readonly IViewService _viewService;
		private readonly IValidateService _validateService;
		private readonly ISailPlayUserService _sailPlayUserService;
		private readonly IOrderUserService _orderUserService;
		private readonly ILoyaltySailPlayService _loyaltyService;
		private readonly IOrderCouponService _couponService;
		private readonly IDialogService _dialogService;
		private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
		private readonly IOperationService _operationService;
		private readonly IOrder _order;

		/// <summary>
		/// Телефон или номер карты гостя
		/// </summary>
		[Reactive]
		public string Guest { get; set; }

		[Reactive]
		public string Promocode { get; set; }

		public string UrlPathSegment { get; } = "ActionChoiceView";

		public IScreen HostScreen { get; }

		public IViewManager ViewManager { get; }

		public ReactiveCommand<Unit, Unit> FindGuestCommand { get; }

		public ReactiveCommand<Unit, Unit> ApplyPromocodeCommand { get; }

		public ActionChoiceViewModel(ILogger logger, IViewService viewService, IValidateService validateService, ISailPlayUserService sailPlayUserService,
			IOrderUserService orderUserService, ILoyaltySailPlayService loyaltyService, IOrderCouponService couponService, IDialogService dialogService,
			RemoteConfigurationService<SailPlayPluginConfig> configurationService, IViewManager viewManager, IOperationService operationService, IOrder order, IScreen screen)
		{
			_logger = logger;
			_viewService = viewService;
			_validateService = validateService;
			_sailPlayUserService = sailPlayUserService;
			_orderUserService = orderUserService;
			_loyaltyService = loyaltyService;
			_couponService = couponService;
			_dialogService = dialogService;
			_configurationService = configurationService;
			_operationService = operationService;
			_order = order;
			ViewManager = viewManager;
			HostScreen = screen;

			FindGuestCommand = ReactiveCommand.Create(FindGuest);
			ApplyPromocodeCommand = ReactiveCommand.Create(ApplyPromocode);
			// ReactiveUI routes command exceptions to ThrownExceptions; subscribing here logs them
			// instead of letting them reach ReactiveUI's default handler.
			FindGuestCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
			ApplyPromocodeCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
		}

		/// <summary>
		/// Находит гостя SailPlay по телефону или карте (при включённой регистрации регистрирует нового), добавляет его в заказ и открывает экран лояльности
		/// </summary>
		public void FindGuest()
		{
			var config = _configurationService.Get();
			// The input is tried as a phone first. It is checked as a card only when it is not a
			// valid phone, using the configured card-length rule.
			var phone = _validateService.Phone(Guest);
			var card = !phone && _validateService.Card(Guest, config.RangeCountCharCardNumber);
			// Input that is neither a phone nor a card leaves user null; the next check then skips
			// registration, and the flow ends at the not-found message.
			var user = phone ? _sailPlayUserService.GetUserDataByPhone(Guest) : card ? _sailPlayUserService.GetUserData(Guest) : null;

			// Registration runs only for well-formed input that SailPlay did not return as Ok, and
			// only when it is enabled. The same text goes into the phone or card slot, and the
			// other slot is null.
			if ((phone || card) && (user is null || user.Status != ResponceStatus.Ok) && config.RegistrationEnabled)
			{
				user = _sailPlayUserService.CreateGuest(phone ? Guest : null, card ? Guest : null);
			}

			// This single check covers a failed lookup, a failed registration and invalid input
			// alike, and the cashier sees the same message for each.
			if (user is null || user.Status != ResponceStatus.Ok)
			{
				_dialogService.ShowNotification("Ошибка", "Гость не найден.", "ОК");
				return;
			}

			// The guest is attached before navigating, so the loyalty screen can read the guest
			// from the order.
			_orderUserService.AddUser(_order, user, _operationService);
			_viewService.ShowOrNavigateToLoyalty(HostScreen, _order, ViewManager, _operationService, new WindowOptions());
		}

		/// <summary>
		/// Применяет промокод к заказу и открывает экран промокодов
		/// </summary>
		public void ApplyPromocode()
		{
			// Navigation happens only when the shared helper reports success; on failure the
			// helper has already shown the reason.
			if (AnonymousPromocodeViewModel.ApplyPromocode(_loyaltyService, _couponService, _dialogService, _operationService, _order, Promocode))
			{
				_viewService.ShowOrNavigateToAnonymousPromocode(HostScreen, _order, ViewManager, _operationService, new WindowOptions());
			}
		}
	}
}
