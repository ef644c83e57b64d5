using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Работа с купонами заказа
	/// </summary>
	public interface IOrderCouponService
	{
		/// <summary>
		/// Добавляет купон к заказу
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <param name="coupon">Номер купона</param>
		/// <param name="operationService">Контекст операций</param>
		/// <returns>Ошибка добавления</returns>
		string AddCoupon(IOrder order, string coupon, IOperationService operationService);

		/// <summary>
		/// Получает номер купона
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <returns>Номер купона</returns>
		string GetCoupon(IOrder order);

		/// <summary>
		/// Получает все купоны заказа
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <returns>Список номеров купонов</returns>
		List<string> GetCoupons(IOrder order);

	}
}
