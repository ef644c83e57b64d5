/*
 * Registers the plugin's menu buttons and the order-screen loyalty button, and reacts when the
 * cashier moves to the payment screen. The constructor puts three plugin menu entries and the
 * payment-screen subscription into one CompositeDisposable. It then adds the loyalty button unless
 * the remote config hides it. Later config changes, throttled to one second, add or remove that
 * button, and _loyaltyButtonEnabled records whether it exists. On the way to payment the handler
 * may show the loyalty screen automatically and recomputes SailPlay payments, retrying a timeout
 * when the cashier confirms. Handler errors are logged, not thrown, except cancellation on the
 * payment path.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;
using TerminalService.Sdk;
using Plugin.App.Enums;
using Plugin.App.Models;
using Plugin.Sdk.Attributes;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Clients.SailPlay.Enums;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Models.Configs;

// ReSharper disable InvertIf

namespace Plugin.App.EventsHandlers
{
	[Precreation]
	public sealed class PluginButtonHandler : IEventsHandler
	{
		/// <summary>
		/// Owns the menu buttons, the payment-screen subscription and the config-change
		/// subscription; the loyalty button is tracked separately because it comes and goes at
		/// runtime.
		/// </summary>
		private readonly CompositeDisposable _subscription;
		private readonly IOperationService _operations;
		private readonly INotificationService _notificationService;
		private readonly IViewService _viewService;
		private readonly IDialogService _dialogService;
		private readonly IDiagnosticService _diagnosticService;
		private readonly ISailPlayBasketService _basketService;
		private readonly IOrderUserService _orderUserService;
		private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
		private readonly ILogger _logger;
		/// <summary>
		/// Holds the live loyalty button registration only while _loyaltyButtonEnabled is true;
		/// after a hide it still references the disposed one.
		/// </summary>
		private IDisposable _loyaltyButtonSub;
		private bool _loyaltyButtonEnabled;

		public PluginButtonHandler(
			IOperationService operations,
			INotificationService notificationService,
			IViewService viewService,
			IDialogService dialogService,
			IDiagnosticService diagnosticService,
			ISailPlayBasketService basketService,
			IOrderUserService orderUserService, RemoteConfigurationService<SailPlayPluginConfig> configurationService, ILogger logger)
		{
			_operations = operations;
			_viewService = viewService;
			_notificationService = notificationService;
			_dialogService = dialogService;
			_diagnosticService = diagnosticService;
			_basketService = basketService;
			_orderUserService = orderUserService;
			_configurationService = configurationService;
			_logger = logger;

			_subscription = new CompositeDisposable {
				_operations.AddButtonToPluginsMenu("Конфигурация SailPlay", OpenSailPlayConfigurator),
				_operations.AddButtonToPluginsMenu("Диагностика SailPlay", ShowDiagnostics),
				_operations.AddButtonToPluginsMenu("Отправка номенклатуры SailPlay", SendSailPlayNomenclature),
				_notificationService.NavigatingToPaymentScreen.Subscribe(OnNavigatingToPaymentScreen)
			};
			if (!_configurationService.Get().HideLoyaltyButton)
			{
				_loyaltyButtonSub = _operations.AddButtonToOrderEditScreen("Лояльность", OnLoyaltyButton);
				_loyaltyButtonEnabled = true;
			}
			// WhereNotNull drops empty config pushes, and Throttle emits only the last change
			// after one quiet second, so rapid toggles lead to at most one add or remove.
			_configurationService.Changed.WhereNotNull().Throttle(TimeSpan.FromSeconds(1)).Subscribe(conf =>
			{
				// Both branches check the flag, so a repeated value of HideLoyaltyButton never
				// disposes twice or adds a second button.
				if (conf.HideLoyaltyButton && _loyaltyButtonEnabled)
				{
					_loyaltyButtonSub.Dispose();
					_loyaltyButtonEnabled = false;
				}
				else if (!conf.HideLoyaltyButton && !_loyaltyButtonEnabled) 
				{
					_loyaltyButtonSub = _operations.AddButtonToOrderEditScreen("Лояльность", OnLoyaltyButton);
					_loyaltyButtonEnabled = true;
				}
			}).DisposeWith(_subscription);
		}

		/// <summary>
		/// Resolved from the container on each access rather than injected like the other services.
		/// </summary>
		public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();

		private void ShowDiagnostics((IViewManager viewManager, IReceiptPrinter receiptPrinter) e)
		{
			try
			{
				_dialogService.ShowDiagnostics(
					"Диагностика SailPlay",
					string.Empty,
					"Закрыть",
					_diagnosticService.GetDiagnosticItems);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, ex.Message);
			}
		}

		private void OnLoyaltyButton((IOrder, IOperationService, IViewManager) arg)
		{
			try
			{
				// Delivery orders get no loyalty dialog from this button.
				if (arg.Item1 is IDeliveryOrder)
				{
					return;
				}
				
				_viewService.ShowActionChoiceDialog(arg.Item3, arg.Item2, arg.Item1);
			}
			catch (OperationCanceledException)
			{
				// ignore
			}
			catch (Exception e)
			{
				_logger.Error(e, e.Message);
			}
		}

		private void OnNavigatingToPaymentScreen((IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext) arg)
		{
			try
			{
				if (arg.Item1 is IDeliveryOrder)
				{
					return;
				}

				// A zero or negative total, for example a fully discounted order, skips both the
				// loyalty dialog and the payment recalculation.
				if (arg.Item1.ResultSum <= 0)
				{
					return;
				}
				
				// Auto-show is skipped once the order is already in Bill status. A known client
				// opens loyalty directly in quick check-in mode; otherwise the action choice
				// dialog lets the cashier pick a path.
				if (_configurationService.Get().AutoShowLoyalty && arg.Item1.Status != OrderStatus.Bill)
				{
					if (_orderUserService.OrderHasClient(arg.Item1, arg.Item3))
					{
						_viewService.ShowOrNavigateToLoyalty(null, arg.Item1, arg.Item4, arg.Item3,
							new WindowOptions
							{
								OpenKind = OpenKind.QuickCheckin
							});
					}
					else
					{
						_viewService.ShowActionChoiceDialog(arg.Item4, arg.Item3, arg.Item1);
					}
				}
				
				// HandleInner retries TimeoutException directly or wrapped as an inner exception,
				// with no delay, up to 25 times, so 26 attempts at most. The no-op callback is
				// required by this overload. If the 26th attempt also times out and is confirmed,
				// the exception escapes to the outer catch and is logged.
				Policy.HandleInner<TimeoutException>().WaitAndRetry(25, item => TimeSpan.Zero, (exception, timeSpan, retryNumber, context) => {}).Execute(() =>
				{
					try
					{
						LoyaltyService.AddOrUpdatePayments(arg.Item1, arg.Item3);
					}
					catch (TimeoutException)
					{
						// Rethrowing only when the cashier answers yes makes Polly retry;
						// answering no swallows the timeout and the navigation continues without
						// recalculated payments.
						if (arg.Item4.ShowYesNoPopup("Ошибка SAilPlay","При расчете скидки SailPlay произошла ошибка.\nПовторить расчет?"))
						{
							throw;
						}
					}
				});
			}
			catch (OperationCanceledException)
			{
				// Cancellation is rethrown so the notification caller sees it instead of it being
				// logged like other errors.
				throw;
			}
			catch (Exception e)
			{
				_logger.Error(e, e.Message);
			}
		}

		private void OpenSailPlayConfigurator((IViewManager, IReceiptPrinter) arg)
		{
			try
			{
				// The same admin PIN check guards the nomenclature upload; diagnostics have no
				// such check.
				if (arg.Item1.CheckAdminPermission())
				{
					_viewService.ShowSailPlayConfigurator(arg.Item1);
				}
				else
				{
					_dialogService.ShowNotification("Ошибка", "Для конфигурации плагина необходимо использовать пин код пользователя с правами администратора.","Назад" );
				}
			}
			catch (Exception e)
			{
				_logger.Error(e, e.Message);
			}
		}

		private void SendSailPlayNomenclature((IViewManager viewManager, IReceiptPrinter receiptPrinter) arg)
		{
			try
			{
				if (arg.viewManager.CheckAdminPermission())
				{
					// The upload runs on a pool thread, so the menu handler returns at once. Its
					// errors are caught inside the task because the outer catch has already exited
					// by then.
					Task.Run(() =>
					{
						try
						{
							_operations.AddNotificationMessage("Запущена синхронизация номенклатуры.");
						
							_basketService.SendNomenclature();
						
							_operations.AddNotificationMessage("Завершена синхронизация номенклатуры.");
						}
						catch (Exception e)
						{
							_logger.Error(e, e.Message);
						}
					});

				}
				else
				{
					_dialogService.ShowNotification("Ошибка", "Для отправки номенклатуры необходимо использовать пин код пользователя с правами администратора.","Назад");
				}
			}
			catch (Exception e)
			{
				_logger.Error(e, e.Message);
			}
		}
		
		public void Dispose()
		{
			// Disposing the main subscription first stops config changes from adding a button
			// after it has been removed.
			_subscription?.Dispose();
			if (_loyaltyButtonEnabled)
				_loyaltyButtonSub.Dispose();
			GC.SuppressFinalize(this);
		}
	}
}
