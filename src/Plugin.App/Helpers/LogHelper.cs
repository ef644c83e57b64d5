/*
 * Logs the SailPlay discount and points the plugin computed next to the amounts the payment
 * service counts in the order's current payments.
 */
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Helpers
{
    public static class LogHelper
    {
        /// <summary>
        /// Записывает в лог скидку и баллы SailPlay: рассчитанные и оказавшиеся в оплатах заказа
        /// </summary>
        public static void LogAppliedDiscounts(ILogger logger, IOperationService operationService, IOrderPaymentService paymentService, IOrder order, decimal discount, decimal points)
        {
            // Re-reading by id makes the payment counts reflect the order as it is now, not the
            // snapshot the caller passed in.
            order = operationService.GetOrderById(order.Id);

            logger.Information("Order {Number}:{Id}: discount {Discount} computed, {DiscountPaid} in payments; points {Points} computed, {PointsPaid} in payments",
                order.Number, order.Id, discount, paymentService.GetDiscountCount(order), points, paymentService.GetPointsCount(order));
        }
    }
}
