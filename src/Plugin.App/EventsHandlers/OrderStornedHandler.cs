/*
 * Listens for storned orders and asks the loyalty service to delete each one on SailPlay. The
 * constructor subscribes to the notification stream and holds that subscription until Dispose. The
 * loyalty service is resolved from the plugin container at each event instead of being injected.
 * Any exception from resolving or deleting is logged and swallowed, so the notification source
 * never receives it.
 */
using System;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Serilog;
using System.Reactive.Disposables;

namespace Plugin.App.EventsHandlers
{
	[Precreation]
	public sealed class OrderStornedHandler : IEventsHandler
	{
		private readonly IDisposable _subscription;
		private readonly INotificationService _notificationService;
		private readonly ILogger _logger;

		public OrderStornedHandler(INotificationService notificationService, ILogger logger)
		{
			_notificationService = notificationService;
			_logger = logger;

			_subscription = new CompositeDisposable {
				_notificationService.OrderStorned.Subscribe(OnOrderStorned)
			};
		}

		/// <summary>
		/// Resolved from the container on every access, so each storned order gets whatever
		/// registration the container holds at that moment.
		/// </summary>
		public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();
		
		private void OnOrderStorned((IOrder, Guid, IUser) arg)
		{
			try
			{
				// Item1 is the storned order; the Guid and user in the tuple are not used.
				LoyaltyService.DeleteOrder(arg.Item1);
			}
			catch (Exception e)
			{
				_logger.Error(e, e.Message);
			}
		}

		public void Dispose()
		{
			_subscription.Dispose();
			GC.SuppressFinalize(this);
		}
	}
}
