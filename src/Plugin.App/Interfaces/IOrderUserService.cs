using Clients.SailPlay.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Работа с клиентом (привязанным к заказу)
	/// </summary>
	public interface IOrderUserService
	{
		/// <summary>
		/// Получает телефон привязанного клиента
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <returns>Телефон</returns>
		string GetUserPhone(IOrder order);

		/// <summary>
		/// Получает номер карты привязанного клиента
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <returns>Номер карты</returns>
		string GetUserCard(IOrder order);

		/// <summary>
		/// Получает информацию о клиенте
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <param name="forceRefreshCache">Принудительно обновляет закешированные данные клиента</param>
		/// <returns>Данные клиента</returns>
		UserData GetUserData(IOrder order, bool forceRefreshCache = false);

		/// <summary>
		/// Добавляет клиента в заказ
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <param name="userData">Данные о клиенте</param>
		/// <param name="operationService">Контекст операций</param>
		void AddUser(IOrder order, UserData userData, IOperationService operationService);

		/// <summary>
		/// Удаляет клиента из заказа
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <param name="operationService">Контекст операций</param>
		void DeleteUser(IOrder order, IOperationService operationService);

		/// <summary>
		/// В заказе есть клиент
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <param name="operationService">Необходим для отображения диалога</param>
		/// <returns></returns>
		bool OrderHasClient(IOrder order, IOperationService operationService = null);
	}
}
