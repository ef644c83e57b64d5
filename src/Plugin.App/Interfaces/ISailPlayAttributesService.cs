using Plugin.App.Services.SailPlay;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Работа с атрибутами заказа сервиса лояльности
	/// </summary>
	public interface ISailPlayAttributesService
	{
		/// <summary>
		/// Получает сведения о привязанном клиенте
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <returns>Данные</returns>
		OrderAttributes GetOrderAttributes(IOrder order);
	}
}
