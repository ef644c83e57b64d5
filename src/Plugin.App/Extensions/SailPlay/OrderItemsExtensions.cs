using System.Collections.Generic;
using System.Linq;
using Clients.SailPlay.Models;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions.SailPlay
{
    /// <summary>
    /// Заказ в виде, понятном SailPlay
    /// </summary>
    public static class OrderItemsExtensions
    {
        /// <summary>
        /// Блюда заказа: артикул (Sku), цена и количество
        /// </summary>
        public static IEnumerable<CartPosition> GetProducts(this IEnumerable<IOrderRootItem> items)
        {
            return items.OfType<IOrderProductItem>()
                .Where(item => !item.Deleted && item.Product != null)
                .Select(item => new CartPosition { Sku = item.Product.Number, Price = item.Price, Quantity = item.Amount });
        }

        /// <summary>
        /// Корзина SailPlay: пронумерованные позиции заказа
        /// </summary>
        public static List<CartPosition> GetCart(this IEnumerable<IOrderRootItem> items)
        {
            var cart = items.GetProducts().ToList();
            for (var i = 0; i < cart.Count; i++)
                cart[i].Num = i + 1;
            return cart;
        }

        /// <summary>
        /// Номер покупки в SailPlay
        /// </summary>
        public static string GetOrderNum(this IOrder order)
        {
            return order.Number.ToString();
        }
    }
}
