/*
 * On each worker tick (the base is given 10 seconds), scans open orders for a value scanned at
 * check-in and links a SailPlay user to them. A scanned value is looked up as a phone if it passes
 * phone validation, otherwise as a card within the configured length range; any other value is
 * skipped. When a user is found with Success status, it is attached and the scanned value is
 * deleted; if the order already holds that user, a commented product is added instead. Errors are
 * logged and swallowed inside Elapsed.
 */
using Autofac;
using Awesome.Worker.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Models;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Plugin.App.Workers
{
    [Precreation]
    public class ChekinWorker : BaseWorker
    {
        /// <summary>
        /// Orders that contain any product with this SKU are excluded in Elapsed.
        /// </summary>
        private const string _article = "13579024680135790123";
        /// <summary>
        /// Key of the order external data that holds the scanned value; it is read on every tick
        /// and deleted once a user has been attached.
        /// </summary>
        private const string _checkinScannedValueKey = "lorneno.iikowaiter.checkinscannedvalue";

        /// <summary>
        /// Read once from remote configuration in the constructor, so later configuration changes
        /// are not seen by this instance.
        /// </summary>
        private readonly string _rangeCountCharCardNumber;
        private readonly ICredentials _credentials;

        private readonly IValidateService _validateService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderUserService _orderUserService;
        private readonly IOrderProductCommentService _orderCommentedProductService;

        public ChekinWorker(
            ILogger logger,
            ICredentials credentials,
            IValidateService validateService,
            ISailPlayUserService sailPlayUserService,
            IOrderUserService orderUserService,
            IOrderProductCommentService orderProductCommentService,
            RemoteConfigurationService<SailPlayPluginConfig> configurationService) 
            : base(nameof(ChekinWorker), 
                   TimeSpan.FromSeconds(10), 
                   false, logger)
        {
            _credentials = credentials;
            _validateService = validateService;
            _sailPlayUserService = sailPlayUserService;
            _orderUserService = orderUserService;
            _orderCommentedProductService = orderProductCommentService;

            _rangeCountCharCardNumber = configurationService.Get().RangeCountCharCardNumber;
            
            // Start is called from the constructor, so the worker is running as soon as it is
            // created.
            Start();
        }

        /// <summary>
        /// Resolved from the container on every access rather than injected.
        /// </summary>
        public IOperationService OperationService => PluginContext.Container.Resolve<IOperationService>();

        public override void Elapsed()
        {
            try
            {
                // Keeps orders whose status comes before Bill in OrderStatus; null Items are
                // filtered out before GetProducts is called on them.
                var orders = OperationService.GetOrders(false, true)
                    .Where(o => o.Status < OrderStatus.Bill)
                    .Where(o => o.Items is not null && !o.Items.GetProducts().Any(p => p.Sku == _article));
                TryAddCommentByOrderExternalData(orders);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
            }
        }

        private bool TryAddCommentByOrderExternalData(IEnumerable<IOrder> orders)
        {
            var result = false;

            try
            {

                foreach (var order in orders)
                {
                    // Each order is fetched again by id, and that instance is used both to read
                    // the external data and for every change below.
                    var orderWithExternalData = OperationService.GetOrderById(order.Id); 
                    var scanData = OperationService.TryGetOrderExternalDataByKey(orderWithExternalData, _checkinScannedValueKey);
                    UserData user = null;

                    // Phone is tried first, so a value that passes both checks is looked up as a
                    // phone.
                    if (!string.IsNullOrEmpty(scanData))
                    {
                        if (PhoneValidate(scanData))
                        {
                            user = _sailPlayUserService.GetUserDataByPhone(scanData);
                        } 
                        else if (CardValidate(scanData))
                        {
                            user = _sailPlayUserService.GetUserData(scanData);
                        } 
                        else continue;
                        // When no user is found or the status is not Success, the order and its
                        // scan data are left untouched, so the same order is tried again on the
                        // next tick.
                        if (user is not null && user.Status == ResponceStatus.Success)
                        {
                            if (user == _orderUserService.GetUserData(orderWithExternalData, false))
                            {
                                _orderCommentedProductService.AddCommentedProductToOrder(OperationService, orderWithExternalData, user);
                            }
                            else
                            {
                                _orderUserService.AddUser(orderWithExternalData, user, OperationService);
                                // Re-read after AddUser so that the deletion works on the order as
                                // updated by AddUser.
                                orderWithExternalData = OperationService.GetOrderById(orderWithExternalData.Id);
                                OperationService.DeleteOrderExternalData(_checkinScannedValueKey, orderWithExternalData, _credentials);
                            }
                            // True once at least one order has been handled; Elapsed ignores the
                            // return value.
                            result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop for the remaining orders of this tick; they are tried
                // again on the next tick.
                Logger.Error(ex, ex.Message);
            }

            return result;
        }

        private bool PhoneValidate(string phoneNumber)
        {
            return _validateService.Phone(phoneNumber);
        }

        private bool CardValidate(string cardNumber)
        {
            return _validateService.Card(cardNumber, _rangeCountCharCardNumber);
        }
    }
}
