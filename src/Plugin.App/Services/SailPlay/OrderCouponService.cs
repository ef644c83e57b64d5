/*
 * Keeps a per-order list of coupon codes, stored as JSON under the "promocodes" key in the order's
 * external data, with a fallback copy in the app cache when that write fails because the order
 * entity is in use. Reads merge both sources, with the external data list first and the cached
 * list after it. Adding a coupon rewrites the whole list and, on success, drops the cached copy so
 * the external data becomes the only source. Deleting writes an empty list and also drops the
 * cache entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;

namespace Plugin.App.Services.SailPlay
{
    public sealed class OrderCouponService : IOrderCouponService
    {
        private const string _promocodesKey = "promocodes";

        private readonly IOperationService _operationService;
        private readonly IAppCache _appCache;
        private readonly ICredentials _credentials;

        public OrderCouponService(IOperationService operationService, IAppCache appCache, ICredentials credentials)
        {
            _operationService = operationService;
            _appCache = appCache;
            _credentials = credentials;
        }

        /// <summary>
        /// Returns the last code in the merged list. With external data ["A","B"] and no cache
        /// entry the result is "B", and an empty list gives null from LastOrDefault.
        /// </summary>
        public string GetCoupon(IOrder order)
        {
            var promocodesCollection = GetCoupons(order);

            return promocodesCollection != null ? promocodesCollection.LastOrDefault() : string.Empty;
        }

        public string AddCoupon(IOrder order, string coupon, IOperationService operationService)
        {
            var promocodesCollection = GetCoupons(order);

            // A code already in the merged list is ignored: nothing is written and the code is
            // simply returned.
            if (!promocodesCollection.Contains(coupon))
            {
                promocodesCollection.Add(coupon);

                try
                {
                    // The full list, not just the new code, is serialized and written, replacing
                    // the previous value under the key.
                    operationService.AddOrderExternalData(
                        _promocodesKey,
                        promocodesCollection.ToJson(Formatting.Indented),
                        true,
                        order,
                        _credentials);
                    // Once the write succeeds the external data holds every code, so any leftover
                    // cached list is removed to keep reads from picking it up again.
                    _appCache.Remove(GetCouponCacheKey(order));
                }
                catch (EntityAlreadyInUseException)
                {
                    // PUB-710: При объединении двух заказов с купонами бросается данное исключение,
                    // и купоны, привязанные к заказу, перестают определяться.
                    // Чтобы данный кейс не повлиял на расчёт баллов/скидок,
                    // решено обойти возможность бросания исключения временным локальным кэшреованием списка купонов.
                    AddCouponToLocalCache(promocodesCollection.ToJson(Formatting.Indented), order);
                }
            }

            // Returns the input code whether it was newly written, already present, or only kept
            // in the cache.
            return coupon;
        }

        public List<string> GetCoupons(IOrder order)
        {
            List<string> allCoupons = new List<string>();

            // PUB-710: Добавление внешних данных заказа в OrderCouponService.AddCoupon
            // может бросить EntityAlreadyInUseException, приводящий к исчезновению купонов заказа.
            // Чтобы данный кейс не повлиял на расчёт баллов/скидок,
            // решено обойти возможность бросания исключения временным локальным кэшреованием списка купонов.
            var couponFromOperationServiceString = _operationService.TryGetOrderExternalDataByKey(order, _promocodesKey);
            if (!string.IsNullOrEmpty(couponFromOperationServiceString))
            {
                allCoupons.AddRange(couponFromOperationServiceString.GetObjectFromJson<List<string>>());
            }

            // The cached list is appended after the external one, so both stored copies contribute
            // their codes to the result.
            var couponFromAppCacheString = GetCouponFromLocalCache(order);
            if (!string.IsNullOrEmpty(couponFromAppCacheString))
            {
                allCoupons.AddRange(couponFromAppCacheString.GetObjectFromJson<List<string>>());
            }

            return allCoupons;
        }

        public void DeleteCoupon(IOrder order, IOperationService operationService)
        {
            // Clearing writes an empty JSON array instead of removing the key, so later reads
            // parse it as an empty list.
            operationService.AddOrderExternalData(_promocodesKey, new List<string>().ToJson(Formatting.Indented), true, order, _credentials);
            _appCache.Remove(GetCouponCacheKey(order));
        }
        
        private void AddCouponToLocalCache(string promocodesList, IOrder order)
        {
            // Stores the serialized list as it stood at the failed write, including the codes read
            // from external data before the new one was added.
            _appCache.Add(GetCouponCacheKey(order), promocodesList);
        }
        
        private string GetCouponFromLocalCache(IOrder order)
        {
            if (_appCache.TryGetValue(GetCouponCacheKey(order), out string promocodesList))
            {
                return promocodesList;
            }

            return null;
        }
        
        private string GetCouponCacheKey(IOrder order)
        {
            // Keys are built from the order Id, so each order has its own cached list.
            return $"promocodes-{order.Id}";
        }
    }
}
