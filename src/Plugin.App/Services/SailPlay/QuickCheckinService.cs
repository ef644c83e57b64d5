/*
 * Handles quick check-in QR codes scanned while an order is being edited. Each scan from the
 * notification service's OrderEditBarcodeScanned stream is validated, has its prefix cut off and
 * is deserialized from JSON into QuickCheckinData. If the data names a guest, the guest is looked
 * up by phone or code and attached to the order, the check-in-by-hand flag is set to false, any
 * promocode is checked against the guest's phone, and the loyalty view opens. Without a guest,
 * only an accepted promocode opens the anonymous promocode view. The subscription made in the
 * constructor stays active until Dispose.
 */
using System;
using System.Reactive.Disposables;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Newtonsoft.Json;
using Plugin.App.Enums;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Serilog;
using WindowOptions = Plugin.App.Models.WindowOptions;

namespace Plugin.App.Services.SailPlay;

/// <inheritdoc cref="IQuickCheckinService"/>
public sealed class QuickCheckinService : IQuickCheckinService, IDisposable
{
	private readonly IDisposable _subscription;

	private readonly IViewService _viewService;
	private readonly ISailPlayUserService _sailPlayUserService;
	private readonly IOrderUserService _orderUserService;
	private readonly IOperationService _operationService;
	private readonly IValidateService _validateService;
	private readonly ILoyaltySailPlayService _loyaltyService;
	private readonly IOrderCouponService _couponService;

	private readonly IDialogService _dialogService;

	private readonly INotificationService _notificationService;
	private readonly ICredentials _credentials;

	private readonly ILogger _logger;
	private readonly WindowOptions _windowOptions;

	/// <inheritdoc cref="IQuickCheckinService"/>
	public QuickCheckinService(IViewService viewService,
							   ISailPlayUserService sailPlayUserService,
							   IOrderUserService orderUserService,
							   IOperationService operationService,
							   IValidateService validateService,
							   ILoyaltySailPlayService loyaltyService,
							   IOrderCouponService couponService,
							   IDialogService dialogService,
							   INotificationService notificationService,
							   ICredentials credentials,
							   ILogger logger)
	{
		_notificationService = notificationService;
		_viewService = viewService;
		_sailPlayUserService = sailPlayUserService;
		_orderUserService = orderUserService;
		_operationService = operationService;
		_validateService = validateService;
		_loyaltyService = loyaltyService;
		_couponService = couponService;
		_dialogService = dialogService;
		_credentials = credentials;
		_logger = logger;

		// This one WindowOptions instance, marked OpenKind.QuickCheckin, is passed to both
		// navigation calls in HandleAndNavigate.
		_windowOptions = new WindowOptions { OpenKind = OpenKind.QuickCheckin };

		// Scans are handled from the moment the service is constructed; the CompositeDisposable
		// holds the subscription so Dispose can end it.
		_subscription = new CompositeDisposable
		{
			_notificationService.OrderEditBarcodeScanned.Subscribe(OnBarcodeScanned),
		};
	}

	/// <inheritdoc />
	public QuickCheckinData? ConvertFromBarcode(string scanValue)
	{
		try
		{
			// Drops as many leading characters as "s_p:" has (four) without checking that they are
			// that prefix; a null string or one shorter than four characters throws, and the catch
			// turns that into null.
			scanValue = scanValue.Remove(0, "s_p:".Length);

			_logger.Information("QuickCheckin QR scanned: {@QR}", scanValue);

			// Malformed JSON throws and is caught below, so callers get null both for bad text and
			// for an empty deserialization result.
			return JsonConvert.DeserializeObject<QuickCheckinData>(scanValue);
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "Failed to convert scanned QuickCheckin QR code, ErrorMessage: {ErMsg}", exception.Message);
			return default;
		}
	}

	/// <inheritdoc />
	public bool TryHandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager, IOperationService? operationService = default, IScreen? screen = default)
	{
		// A scan the validate service rejects returns false with no message to the operator.
		if (!_validateService.QuickCheckin(scanValue))
			return default;

		return HandleAndNavigate(scanValue, order, viewManager, operationService, screen);
	}

	private bool HandleAndNavigate(string scanValue, IOrder order, IViewManager viewManager, IOperationService? operationService = default, IScreen? screen = default)
	{
		// Falls back to the injected operation service when the caller passes none; the barcode
		// subscription always passes its own.
		operationService ??= _operationService;

		var quickCheckin = ConvertFromBarcode(scanValue);

		if (quickCheckin is null)
		{
			operationService.AddWarningMessage("Отсканирован некорректный qr-код");
			return default;
		}

		// In the guest branch the loyalty view is shown and true is returned even if the guest
		// lookup or the promocode check fails; those failures only produce a message or dialog.
		if (quickCheckin.HasGuest())
		{
			if (!TryAddUser(quickCheckin, operationService, order))
				operationService.AddErrorMessage("Не удалось получить информацию о госте.");

			// Runs even when the guest could not be attached.
			order.SetCheckInByHand(false, operationService, _credentials, _logger);

			if (quickCheckin.HasPromocode())
			{
				// The guest's phone is passed to CheckPromocode; the result is ignored, so a
				// rejected code still leads to the loyalty view.
				TryApplyPromocode(quickCheckin.Promocode, order, quickCheckin.GuestInfo.PhoneNumber);
			}

			_viewService.ShowOrNavigateToLoyalty(screen, order, viewManager, operationService, _windowOptions);

			return true;
		}

		// Without a guest, true is returned only for an accepted promocode; a rejected one has
		// already shown a dialog in TryApplyPromocode, so no warning is added here.
		if (quickCheckin.HasPromocode())
		{
			if (TryApplyPromocode(quickCheckin.Promocode, order))
			{
				_viewService.ShowOrNavigateToAnonymousPromocode(screen, order, viewManager, operationService, _windowOptions);
				return true;
			}
		}
		else
		{
			// A scan with neither a guest nor a promocode is reported as an unusable code.
			operationService.AddWarningMessage("Отсканирован некорректный qr-код");
		}

		return default;
	}

	/// <summary>
	/// The tuple carries no screen, so navigation receives a null screen. Any exception from the
	/// whole scenario is logged with the order number and reported as false.
	/// </summary>
	private bool OnBarcodeScanned((string Barcode, IOrder Order, IOperationService OperationService, IViewManager ViewManager) arg)
	{
		try
		{
			if (TryHandleAndNavigate(arg.Barcode, arg.Order, arg.ViewManager, arg.OperationService))
				return true;
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "При обработке сценария быстрого чекина для заказа №{Number} произошла ошибка: {Message}", arg.Order.Number, exception.Message);
		}

		return default;
	}

	private bool TryAddUser(QuickCheckinData quickCheckin, IOperationService operationService, IOrder order)
	{
		UserData? userData;

		// The phone number wins; the code number is used only when the phone is null or empty.
		if (!string.IsNullOrEmpty(quickCheckin.GuestInfo.PhoneNumber))
			userData = _sailPlayUserService.GetUserDataByPhone(quickCheckin.GuestInfo.PhoneNumber);
		else
			userData = _sailPlayUserService.GetUserData(quickCheckin.GuestInfo.CodeNumber);

		// A user is attached only when a response came back and its status is Ok; a null response
		// or any other status gives false.
		if (userData is not null && userData.Status == ResponceStatus.Ok)
		{
			_orderUserService.AddUser(order, userData, operationService);
			return true;
		}

		return default;
	}

	private bool TryApplyPromocode(string promocode, IOrder order, string? phone = default)
	{
		try
		{
			// The phone is null on the anonymous path, so the promocode is then checked without a
			// guest.
			var status = _loyaltyService.CheckPromocode(promocode, phone);

			if (status is LoyaltySailPlayService.PromocodeStatus.Ok)
			{
				try
				{
					// Re-fetches the order by id through the injected operation service, not the
					// caller's, before adding the coupon to it.
					order = _operationService.GetOrderById(order.Id);
					_couponService.AddCoupon(order, promocode, _operationService);
				}
				catch (EntityAlreadyInUseException) { }

				// An EntityAlreadyInUseException from the re-fetch or from AddCoupon is swallowed,
				// and the accepted code still counts as success.
				return true;
			}

			// Every non-Ok status shows a dialog; any status other than NotFound or NotAvailable
			// gets the generic message.
			if (status is LoyaltySailPlayService.PromocodeStatus.NotFound)
			{
				_dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не был найден.", "ОК");
			}
			else if (status is LoyaltySailPlayService.PromocodeStatus.NotAvailable)
			{
				_dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не доступен.", "ОК");
			}
			else
			{
				_dialogService.ShowNotification("Ошибка добавления промокода", "Промокод не был добавлен.", "ОК");
			}
		}
		catch (Exception exception)
		{
			// Exceptions from the check, the coupon step or the dialogs are only logged, so the
			// method returns false with no message to the operator.
			_logger.Error(exception, exception.Message);
		}

		return default;
	}

	/// <inheritdoc />
	public void Dispose()
	{
		// After this the notification stream no longer reaches OnBarcodeScanned.
		_subscription?.Dispose();
		GC.SuppressFinalize(this);
	}
}
