/*
 * Turns a remote loyalty calculation into discount and bonus-point payment items on a front order,
 * and passes orders, promocodes and client preferences to and from the loyalty clients. GetCalc
 * sends the order's cart, coupons, attributes and client card or phone to the purchase client and
 * caches a successful answer for one minute under a key built from the order and its customer
 * data. AddOrUpdatePayments removes the order's existing points and discount items, takes the
 * discount from that calculation and the points from the provisional value cached by
 * AddProvisionalPoints, adds both in one edit session and then sets each item's sum in separate
 * sessions. The shared app cache holds both the calculations and the provisional points, and it is
 * also the lock object for the points methods. SendOrder registers the finished purchase and
 * DeleteOrder removes it by the same order number.
 */
using Clients.SailPlay;
using Clients.SailPlay.Base;
using Clients.SailPlay.Enums;
using Clients.SailPlay.Interfaces;
using Clients.SailPlay.Models;
using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using LazyCache;
using Plugin.App.Extensions.SailPlay;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Plugin.App.Core.Exceptions;
using Resto.Front.Api.Extensions;
using ExternalPaymentItemAdditionalData = Resto.Front.Api.Data.Payments.ExternalPaymentItemAdditionalData;
using ICredentials = Resto.Front.Api.Data.Security.ICredentials;

namespace Plugin.App.Services.SailPlay
{
    public sealed class LoyaltySailPlayService : ILoyaltySailPlayService
    {
        #region Fields

        private readonly Serilog.ILogger _logger;
        /// <summary>
        /// Shared cache for calculation results and provisional points; the provisional-points
        /// methods also lock on this instance.
        /// </summary>
        private readonly IAppCache _appCache;
        /// <summary>
        /// Passed to every delete and submit this class performs on the order.
        /// </summary>
        private readonly ICredentials _credentials;
        private readonly IPromocodeClient _promocodeClient;
        private readonly IOrderPaymentService _paymentService;
        private readonly IOrderUserService _orderUserService;
        /// <summary>
        /// Used for reads in GetCalc, SendOrder and the cache-key helpers, while
        /// AddOrUpdatePayments makes its edits through the service passed to it as a parameter.
        /// </summary>
        private readonly IOperationService _operationService;
        private readonly IPurchaseClient _purchaseClient;
        private readonly ISailPlayAttributesService _attributesService;
        private readonly ISailPlayUserService _sailPlayUserService;
        private readonly IOrderCouponService _orderCouponService;

        #endregion

        #region .ctor

        public LoyaltySailPlayService(
            Serilog.ILogger logger,
            IAppCache appCache,
            ICredentials credentials,
            IPromocodeClient promocodeClient,
            IOrderPaymentService paymentService,
            IOrderUserService orderUserService,
            IOperationService operationService,
            IPurchaseClient purchaseClient,
            ISailPlayAttributesService attributesService,
            ISailPlayUserService sailPlayUserService,
            IOrderCouponService orderCouponService)
        {
            _logger = logger;
            _appCache = appCache;
            _credentials = credentials;
            _promocodeClient = promocodeClient;
            _paymentService = paymentService;
            _orderUserService = orderUserService;
            _operationService = operationService;
            _purchaseClient = purchaseClient;
            _attributesService = attributesService;
            _sailPlayUserService = sailPlayUserService;
            _orderCouponService = orderCouponService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Добавления либо обновления скидки и бонусов
        /// </summary>
        /// <param name="order">Чек</param>
        /// <param name="operationService"><see cref="OperationService"/></param>
        public void AddOrUpdatePayments(IOrder order, IOperationService operationService)
        {
            // Each step re-reads the order by id, because removing a payment item changes the
            // order and the earlier instance no longer shows it.
            order = operationService.GetOrderById(order.Id);

            // An existing points item is removed first so that the new one replaces it instead of
            // being added beside it.
            if (_paymentService.GetPointsCount(order) > decimal.Zero)
            {
                var pointsType = _paymentService.GetPointPaymentType();

                var pointsPayment = order.Payments.First(item => item.Type.Id == pointsType.Id);

                operationService.DeletePaymentItem(pointsPayment, order, _credentials);
            }

            order = operationService.GetOrderById(order.Id);

            // The discount item is handled the same way, checked on the order as it stands after
            // the points removal.
            if (_paymentService.GetDiscountCount(order) > decimal.Zero)
            {
                var discountType = _paymentService.GetDiscountPaymentType();

                var discountPayment = order.Payments.First(item => item.Type.Id == discountType.Id);

                operationService.DeletePaymentItem(discountPayment, order, _credentials);
            }

            // The calculation is requested for the order as it stands after both removals.
            order = operationService.GetOrderById(order.Id);

            var calc = GetCalc(order);
            // GetCalc returns null when the order is gone or the answer is not OK; this aborts
            // before any payment item is added.
            if (calc == null)
                throw new TimeoutException();

            var oldAmount = calc.Cart.Positions.Sum(i => i.Price);
            var newAmount = calc.Cart.Positions.Sum(i => i.NewPrice);

            // Example: positions priced 500 and 300 with new prices 450 and 270 give old 800, new
            // 720 and a discount of 80.
            var discount = oldAmount - newAmount;

            // Comes from the value cached by AddProvisionalPoints for this order.
            var points = GetProvisionalPoints(order);

            _logger.Information("Old SailPlay cart price for order {Number}:{Id} is: {OldPrice}", order.Number, order.Id, oldAmount);
            _logger.Information("New cart price from SailPlay: {NewPrice}", newAmount);
            _logger.Information("Sum of points for substitution in receipt: {Points}", points);
            _logger.Information("Estimated discount amount for substitution in receipt: {Discount}", discount);

            // One session carries both additions so they are submitted together.
            var editSession = operationService.CreateEditSession();

            order = operationService.GetOrderById(order.Id);

            // AddPoints and AddDiscount skip amounts of zero or less and log their own failures,
            // so one failing does not stop the other.
            AddPoints(order, points, editSession);

            AddDiscount(order, discount, editSession);

            try
            {
                operationService.SubmitChanges(_credentials, editSession);

                // After the submit, each item's sum is set again in its own session; FixingSum
                // swallows its own errors.
                FixingSum(points, _paymentService.GetPointPaymentType().Id, order, operationService, _credentials);

                FixingSum(discount, _paymentService.GetDiscountPaymentType().Id, order, operationService, _credentials);

                order = operationService.GetOrderById(order.Id);
            }
            catch (InvalidOperationException e)
            {
                // An InvalidOperationException from the submit is logged and not rethrown, so the
                // applied-discount log below still runs, then with the order read before the
                // submit.
                _logger.Information(e.Message);
            }

            LogHelper.LogAppliedDiscounts(_logger, _operationService, _paymentService, order, discount, points);
        }

        /// <summary>
        /// Произвести фиксированную установку суммы скидки и/или бонуса
        /// </summary>
        /// <param name="sum"></param>
        /// <param name="paymentTypeId"></param>
        /// <param name="order"></param>
        /// <param name="operationService"></param>
        /// <param name="credentials"></param>
        private void FixingSum(decimal sum, Guid paymentTypeId, IOrder order, IOperationService operationService, ICredentials credentials)
        {
            try
            {
                // A zero amount means AddPoints or AddDiscount added no item, so there is nothing
                // to set.
                if (sum == decimal.Zero)
                    return;

                order = operationService.GetOrderById(order.Id);

                var paymentItem = order.Payments.FirstOrDefault(entity => entity.Type.Id.Equals(paymentTypeId));
                // No item of this payment type on the order means there is nothing to change.
                if (paymentItem is null)
                    return;

                var editSession = operationService.CreateEditSession();

                // Uses a fresh session, separate from the one that added the item, with the
                // computed sum in the first and third arguments.
                editSession.ChangePaymentItemSum(sum, 0, sum, paymentItem, order);

                operationService.SubmitChanges(credentials, editSession);
            }
            catch (Exception ex)
            {
                // Every failure is logged at information level only, so the caller carries on.
                _logger.Information("Failed to fixing sum discount or point:\r\n{0}", ex.Message);
            }
        }

        /// <summary>
        /// Записать предварительные баллы
        /// </summary>
        /// <param name="points">Количество баллов (будет заменено на максимальное значение, если переданное будет больше)</param>
        /// <param name="order">Заказ</param>
        public void AddProvisionalPoints(decimal points, IOrder order)
        {
            lock (_appCache)
            {
                // The cap comes from the cached or newly requested calculation; when none is
                // available the cap is zero, so zero is stored.
                var max = GetPointsMax(order);
                // Example: a request for 300 points with a cap of 250 stores 250.
                points = points > max ? max : points;
                // The key contains the order's full sum, so after the total changes this value is
                // no longer found under the new key.
                _appCache.Add(GetProvisionalPointsCacheKey(order), points);
            }
        }

        /// <summary>
        /// Получить предварительные баллы
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <returns></returns>
        public decimal GetProvisionalPoints(IOrder order)
        {
            // The same key is built as in AddProvisionalPoints, so a read after a change of
            // customer or total does not see the earlier value.
            lock (_appCache)
                return _appCache.Get<decimal>(GetProvisionalPointsCacheKey(order));
        }

        /// <summary>
        /// Очистить поле предварительных баллов
        /// </summary>
        /// <param name="order"></param>
        public void ClearProvisionalPoints(IOrder order)
        {
            lock (_appCache)
            {
                // Removes only the entry under the current key; an entry stored under an older
                // total stays in the cache.
                _appCache.Remove(GetProvisionalPointsCacheKey(order));
            }
        }

        /// <summary>
        /// Получить предпочтения клиента
        /// </summary>
        /// <param name="userIdParam">Параметры клиента</param>
        /// <returns></returns>
        public List<PreferenceItem> GetPreference(KeyValuePair<UserIdParam, object> userIdParam)
        {
            var response = _promocodeClient.GetPromocodesForUser(userIdParam);

            // A missing response or a non-OK HTTP status gives null, not an empty list.
            if (response is null || !response.StatusCode.Equals(HttpStatusCode.OK))
                return null;

            if (response?.Data is null) 
                return null;

            if (!response.Data.Status.Equals(ResponceStatus.OK))
                return null;

            // Gathers the marketing actions of every promocode into one list.
            var marketingActionList = response.Data.Promocodes.Where(q => q.PossibleMarketingAction.Any())
                .SelectMany(s => s.PossibleMarketingAction).ToList();

            // Each promocode yields one item for every action in the combined list that its own
            // action list contains, tagged with that promocode's number.
            var preference = response.Data.Promocodes.SelectMany(s =>
                marketingActionList.Where(q => s.PossibleMarketingAction.Contains(q)).Select(p => new PreferenceItem
                {
                    Name = p.Name,
                    Alias = p.Alias,
                    Description = p.Description,
                    Id = p.Id,
                    PromoCode = s.Number
                })).ToList();

            // Logs the full list as indented JSON together with the identifier type and value.
            _logger.Information($"{nameof(GetPreference)} from {userIdParam.Key} {userIdParam.Value}:\r\n{preference.ToJson(Formatting.Indented)}");

            return preference;
        }

        /// <summary>
        /// Получить рассчитанную информацию по заказу
        /// </summary>
        /// <param name="order">Заказ </param>
        /// <param name="requestTimeout">Таймаут запроса</param>
        /// <returns></returns>
        public CalcData GetCalc(IOrder order, int? requestTimeout = null)
        {
            // Re-reads the order; null means the order no longer exists, and no request is made.
            order = _operationService.TryGetOrderById(order.Id);
            if (order is null) 
                return null;

            var key = GetCalcCacheKey(order);

            // The factory runs only on a cache miss, so requestTimeout only affects calls that
            // actually reach the purchase client.
            return _appCache.GetOrAdd(key, entry =>
            {
                var parameters = new Dictionary<CalcParam, object>
                {
                    {CalcParam.Purchase, order.Items.GetCart()},
                    {CalcParam.Debug, 1},
                    {CalcParam.Coupons, _orderCouponService.GetCoupons(order).ToArray()},
                    {CalcParam.Attributes, _attributesService.GetOrderAttributes(order)},
                };
                var phone = _orderUserService.GetUserPhone(order);
                var card = _orderUserService.GetUserCard(order);
                // The card takes precedence over the phone; with neither, the calculation is
                // requested without a client identifier.
                if (!string.IsNullOrWhiteSpace(card))
                {
                    parameters.Add(CalcParam.ClientCard, card);
                }
                else if (!string.IsNullOrWhiteSpace(phone))
                {
                    parameters.Add(CalcParam.ClientId, phone);
                }
                
                _logger.Information($"CalcParams from {order.Number}:{order.Id}:\r\n{parameters.ToJson()}");

                var calc = _purchaseClient.Calc(parameters: parameters, requestTimeout: requestTimeout).Data;

                if (calc is not null && calc.Status == ResponceStatus.OK)
                {
                    // A successful answer is kept for one minute, so repeated calls within that
                    // time reuse it.
                    entry.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(1);
                    _logger.Information(
                        "Calc data for order {OrderNumber}:{OrderId} was added to cache with key {CacheKey}",
                        order.Number, order.Id, key);
                    return calc;
                }

                // A failed answer expires at once, so the next call sends a new request instead of
                // reusing null.
                entry.AbsoluteExpiration = DateTimeOffset.Now.AddMilliseconds(0);

                // A technical-break answer raises a validation error that asks the user to
                // recreate the receipt.
                if (calc is { TechnicalBreak: true })
                    throw new ValidationPluginException("Ошибка! Пересоздайте чек.");

                return null;
            });
        }

        /// <summary>
        /// Рассчитать размер скидки
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public decimal GetEstimatedDiscount(IOrder order)
        {
            var calc = GetCalc(order);

            // A missing calculation, cart or position list gives zero instead of an error.
            if (calc is null) 
                return decimal.Zero;

            if (calc.Cart is null) 
                return decimal.Zero;

            if (calc.Cart.Positions is null) 
                return decimal.Zero;

            var oldAmount = calc.Cart.Positions.Sum(i => i.Price);
            var newAmount = calc.Cart.Positions.Sum(i => i.NewPrice);

            var discount = oldAmount - newAmount;

            _logger.Information("Old SailPlay cart price for order {Number}:{Id} is: {OldPrice}", order.Number, order.Id, oldAmount);
            _logger.Information("New cart price from SailPlay: {NewPrice}", newAmount);
            _logger.Information("Estimated discount amount for substitution in receipt: {Discount}", discount);

            return discount;
        }

        /// <summary>
        /// Рассчитать максимальное количество баллов который можно применить
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public decimal GetPointsMax(IOrder order)
        {
            var calc = GetCalc(order);

            if (calc is null) 
                return decimal.Zero;

            if (calc.Cart is null) 
                return decimal.Zero;

            // The cart's maximum points the client may spend, converted to decimal; it is zero
            // when no calculation or cart is available.
            return (decimal)calc.Cart.TotalDiscountPointsMaxForUser;
        }

        /// <summary>
        /// Проверить промокод
        /// </summary>
        /// <param name="promocode"></param>
        /// <param name="phone"></param>
        /// <returns></returns>
        public PromocodeStatus CheckPromocode(string promocode, string phone = null)
        {
            // The phone is sent as the client identifier even when it is null.
            var response = _promocodeClient.SearchPromocode(promocode,
                new KeyValuePair<UserIdParam, object>(UserIdParam.PhoneNumber, phone));
            
            // A response with a zero status code, which RestSharp reports when no HTTP response
            // arrived, counts as not found.
            if (response is not null && response.StatusCode != default)
            {
                if (response.Data is null || response.Data.Status != ResponceStatus.OK)
                {
                    return PromocodeStatus.NotFound;
                }

                // The promocode is matched case-insensitively among the returned promocodes.
                var promoCode = response.Data.Promocodes.FirstOrDefault(item =>
                    item.Number.Equals(promocode, StringComparison.OrdinalIgnoreCase));

                if (promoCode == null)
                    return PromocodeStatus.NotFound;

                // A promocode that was found but cannot be applied is reported as NotAvailable.
                return promoCode.CanBeApplied ? PromocodeStatus.Ok : PromocodeStatus.NotAvailable;
            }
            else
                return PromocodeStatus.NotFound;
        }

        /// <summary>
        /// Удалить заказ в SailPlay
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public DeletedPurchaseResponceContent DeleteOrder(IOrder order)
        {
            // Identifies the purchase by the same order number that SendOrder sends as the
            // purchase number.
            var response = _purchaseClient.DeletePurchase(order.GetOrderNum());
            
            if (response is null) 
                return null;

            return response.Data;
        }

        /// <summary>
        /// Отправить заказ в SailPlay
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        public PurchaseResponceContent SendOrder(IOrder order)
        {
            order = _operationService.TryGetOrderById(order.Id);

            var parameters = new Dictionary<CreatePurchaseParam, object>
            {
                { CreatePurchaseParam.points, (int)_paymentService.GetPointsCount(order) },
                { CreatePurchaseParam.PurchaseNumber, order.GetOrderNum() },
                { CreatePurchaseParam.Coupons, _orderCouponService.GetCoupons(order).ToArray() },
                { CreatePurchaseParam.Cart, order.Items.GetCart() },
                { CreatePurchaseParam.Debug, 1 },
                { CreatePurchaseParam.Attributes, _attributesService.GetOrderAttributes(order) },
            };
            var phone = _orderUserService.GetUserPhone(order);
            var card = _orderUserService.GetUserCard(order);
            KeyValuePair<UserIdParam, object> clientInfo;
            // The client is chosen as in GetCalc: card first, then phone.
            if (!string.IsNullOrWhiteSpace(card))
            {
                clientInfo = new KeyValuePair<UserIdParam, object>(UserIdParam.CardNumber, card);
            }
            else if (!string.IsNullOrWhiteSpace(phone))
            {
                clientInfo = new KeyValuePair<UserIdParam, object>(UserIdParam.PhoneNumber, phone);
            }
            else
            {
                // With neither card nor phone a default pair is sent.
                clientInfo = new KeyValuePair<UserIdParam, object>();
            }

            var response = _purchaseClient.CreatePurchase(parameters, clientInfo);
            
            if (response is null) 
                return null;
            // A missing response or missing data returns null before the check-in cancellation
            // below, so that step runs only after a purchase answer with data.
            if (response.Data is null) 
                return null;

            // отменить чек, который мог быть до этого зарегистрирован
            if (!string.IsNullOrWhiteSpace(card)) 
                _sailPlayUserService.CancelCheckInByCard(card);
            else if (!string.IsNullOrWhiteSpace(phone)) 
                _sailPlayUserService.CancelCheckInByPhone(phone);

            return response.Data;
        }

        #region Automatic Discounts

        private void AddDiscount(IOrder order, decimal discount, IEditSession editSession)
        {
            // A discount of zero or less, for example when the calculated cart costs more than the
            // original, adds no item.
            if (discount <= decimal.Zero) return;
            
            try
            {
                var paymentType = _paymentService.GetDiscountPaymentType();

                // Each item gets a fresh GUID as custom data.
                editSession.AddPaymentItem(discount,
                    new ExternalPaymentItemAdditionalData { CustomData = Guid.NewGuid().ToString() }, paymentType, order);

                _logger.Information("A discount was added to the order in the amount of: {Discount}", discount);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the session can still be submitted with
                // the points item.
                _logger.Error(ex, "Failed to add discount: {ErrorMessage}", ex.Message);
            }
        }

        private void AddPoints(IOrder order, decimal points, IEditSession editSession)
        {
            // Zero or negative points add no item; the item otherwise matches the discount item
            // apart from its payment type.
            if (points <= decimal.Zero) return;
            
            try
            {
                var paymentType = _paymentService.GetPointPaymentType();

                editSession.AddPaymentItem(points, 
                    new ExternalPaymentItemAdditionalData { CustomData = Guid.NewGuid().ToString() }, paymentType, order);

                _logger.Information("A bonus type has been added to the order in the amount of: {Points}", points);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to add bonus points: {ErrorMessage}", ex.Message);
            }
        }

        #endregion

        private string GetProvisionalPointsCacheKey(IOrder order)
        {
            // The key uses the current order's id, its first customer id (empty when there are
            // none) and its full sum.
            order = _operationService.GetOrderById(order.Id);
            return $"Provisional points {order.Id} {order.CustomerIds?.FirstOrDefault()} {order.FullSum}";
        }

        private string GetCalcCacheKey(IOrder order)
        {
            // The key combines order id, phone, card, full sum and the comma-joined coupon list,
            // so a change in any of them misses the cache and triggers a new request.
            var phone = _orderUserService.GetUserPhone(order);
            var card = _orderUserService.GetUserCard(order);
            return $"GetCalc {order.Id} {phone} {card} {order.FullSum} ({string.Join(",", _orderCouponService.GetCoupons(order).ToArray())})";
        }

        /// <summary>
        /// Result of CheckPromocode: Ok when the promocode can be applied, NotFound when the lookup
        /// failed or returned no match, NotAvailable when it matched but cannot be applied.
        /// </summary>
        public enum PromocodeStatus
        {
            Ok,
            NotFound,
            NotAvailable
        }

        #endregion
    }
}
