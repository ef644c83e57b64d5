using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Работа со способами оплаты - баллы и скидка сервиса лояльности, сохраняемые в заказе
	/// </summary>
	public interface IOrderPaymentService
	{
		/// <summary>
		/// Получает сумму скидки сервиса лояльности используемую в заказе
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <returns>Сумма скидки</returns>
		decimal GetDiscountCount(IOrder order);

		/// <summary>
		/// Получает платёжную систему скидки сервиса лояльности
		/// </summary>
		/// <returns>Тип платежа</returns>
		IPaymentType GetDiscountPaymentType();
		
		/// <summary>
		/// Получает платежную систему баллов сервиса лояльности
		/// </summary>
		/// <returns>Тип платежа</returns>
		IPaymentType GetPointPaymentType();

		/// <summary>
		/// Получает долю баллов от скидки (того же размера)
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <returns>Количество бонусов</returns>
		decimal GetPointsCount(IOrder order);
	}
}
