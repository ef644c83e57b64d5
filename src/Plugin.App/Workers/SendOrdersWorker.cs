/*
 * On each tick (the base is given 30 seconds), sends closed orders that are not yet marked as sent
 * to SailPlay through the loyalty service, following the order handling rules in the remote
 * configuration. A send that returns a result is recorded as order external data
 * CheckSent-{orderId} set to True. If the order is in use when the mark is written, the flag goes
 * into the local app cache, and CheckSent later moves it from the cache onto the order. CheckSent
 * also reads an older fixed key, CheckSent.
 */
using Autofac;
using Awesome.Worker.Base;
using Clients.SailPlay.ResponceContent;
using LazyCache;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Workers
{
    [Precreation]
    public class SendOrdersWorker : BaseWorker
    {
        private readonly ICredentials _credentials;
        private readonly IOperationService _operationService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        private readonly IAppCache _appCache;

        public SendOrdersWorker(
            ILogger logger,
            ICredentials credentials,
            IAppCache appCache,
            IOperationService operationService, 
            RemoteConfigurationService<SailPlayPluginConfig> configurationService)
            : base(nameof(SendOrdersWorker), 
                   TimeSpan.FromSeconds(30), 
                   false, logger)
        {
            _appCache = appCache;
            _credentials = credentials;
            _operationService = operationService;
            _configurationService = configurationService;

            Start();
        }

        /// <summary>
        /// Resolved from the container on every access rather than injected.
        /// </summary>
        public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();

        public override void Elapsed()
        {
            try
            {
                // ToList runs the filter, including the CheckSent calls that may write to orders,
                // once before any sending starts.
                var orders = _operationService.GetOrders(false, true)
                    .Where(item => item.Status == OrderStatus.Closed)
                    .Where(item => !CheckSent(item)).ToList();

                if (orders.Any())
                {
                    // The configuration is read once per tick, and only when there is at least one
                    // order to send.
                    var config = _configurationService.Get();

                    foreach (var order in orders)
                    {
                        SendOrder(config, order);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }

        private void SendOrder(SailPlayPluginConfig config, IOrder order)
        {
            PurchaseResponceContent result = null;

            switch (order)
            {
                case IDeliveryOrder deliveryOrder:
                    {
                        // A delivery order is sent only when delivery sending is enabled. A blank
                        // origin goes out when SendingDeliveryWithoutSource is set; otherwise the
                        // origin must match an entry in SourcesForSendig, ignoring case, so an
                        // origin of app matches an entry APP.
                        if (config.OrderHandlingRule.SendingDeliveryOrders)
                        {
                            if (config.OrderHandlingRule.SendingDeliveryWithoutSource && string.IsNullOrWhiteSpace(deliveryOrder.OriginName))
                            {
                                result = LoyaltyService.SendOrder(order);
                            }
                            else if (config.OrderHandlingRule.SourcesForSendig.Any(item => item.Equals(deliveryOrder.OriginName, StringComparison.OrdinalIgnoreCase)))
                            {
                                result = LoyaltyService.SendOrder(order);
                            }
                        }
                        break;
                    }
                default:
                    {
                        // Every order that is not a delivery order is treated as a hall order.
                        if (config.OrderHandlingRule.SendingHallOrders)
                        {
                            result = LoyaltyService.SendOrder(order);
                        }
                        break;
                    }
            }

            // A null result, because the order was not eligible or the send returned nothing,
            // leaves it unmarked, so it is considered again on later ticks.
            if (result != null)
                AsSent(order);
        }

        private bool CheckSent(IOrder order)
        {
            // The lookup order is the per-order key, then the old key, then the cache. A missing
            // or non-boolean value fails TryParse and falls through, while a stored False returns
            // false without checking further.
            if (bool.TryParse(_operationService.TryGetOrderExternalDataByKey(order, GetSentKey(order.Id)), out var sentOrAdded))
            {
                return sentOrAdded;
            }
            else if (bool.TryParse(_operationService.TryGetOrderExternalDataByKey(order, "CheckSent"), out var sentUnderOldKey))
            {
                return sentUnderOldKey;
            }
            else if (_appCache.TryGetValue(GetSentKey(order.Id), out bool sent))
            {
                // The cached flag is removed and written onto the order; if the order is still in
                // use, AsSent puts it back into the cache.
                Logger.Information("The information that order [{OrderNumber}] has been sent has been removed from the local cache.", order.Number);

                _appCache.Remove(GetSentKey(order.Id));
                AsSent(order);

                return sent;
            }

            return false;
        }

        private void AsSent(IOrder order)
        {
            try
            {
                // The order is fetched again by id; if it is no longer found, nothing is written
                // and nothing is cached.
                order = _operationService.TryGetOrderById(order.Id);
                if (order is not null)
                {
                    _operationService.AddOrderExternalData(GetSentKey(order.Id), true.ToString(), false, order, _credentials);
                }
            }
            catch (EntityAlreadyInUseException inUseException)
            {
                // The order being in use is the only failure caught here; the flag then waits in
                // the cache until CheckSent moves it.
                Logger.Information("Failed to mark order [{OrderNumber}] as sent, the information will be written to the local cache. {ErMsg}", order.Number, inUseException.Message);

                _appCache.Add(GetSentKey(order.Id), true);
            }
        }

        private string GetSentKey(Guid orderId)
        {
            // For example, an order id of 1f0c…e2 gives the key CheckSent-1f0c…e2.
            return $"CheckSent-{orderId}";
        }
    }
}
