/*
 * Keeps, in the order's external data, whether the guest was added to the order by hand or by
 * quick check-in. The flag is written as bool text under one key and read back with bool.TryParse.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using Serilog;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Признак ручного чекина гостя, хранимый во внешних данных заказа
    /// </summary>
    public static class OrderExtensions
    {
        private const string _checkInByHandKey = "sailplay.checkinbyhand";

        /// <summary>
        /// Гость добавлен вручную (true), быстрым чекином (false) или признак не записан (null)
        /// </summary>
        public static bool? GetCheckInByHand(this IOrder order, IOperationService operationService)
        {
            // Text that bool.TryParse rejects, null included, gives null rather than false.
            return bool.TryParse(operationService.TryGetOrderExternalDataByKey(order, _checkInByHandKey), out var value) ? value : default(bool?);
        }

        public static void SetCheckInByHand(this IOrder order, bool value, IOperationService operationService, ICredentials credentials, ILogger logger)
        {
            try
            {
                // The order is fetched again by id before writing. Any failure, such as the host
                // refusing a change, is only logged, so the caller goes on with the flag unsaved.
                operationService.AddOrderExternalData(_checkInByHandKey, value.ToString(), false, operationService.GetOrderById(order.Id), credentials);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to save check-in by hand for order {Number}: {ErrorMessage}", order.Number, ex.Message);
            }
        }
    }
}
