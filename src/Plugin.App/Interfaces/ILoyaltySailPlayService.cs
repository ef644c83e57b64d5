using Clients.SailPlay.Params;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Models.SailPlay;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using static Plugin.App.Services.SailPlay.LoyaltySailPlayService;
using System.Collections.Generic;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Loyalty operations for an order. Provisional points and the estimated discount are kept with
	/// the order.
	/// </summary>
	public interface ILoyaltySailPlayService
	{
		/// <summary>
		/// The key's parameter kind says how the value identifies the user.
		/// </summary>
		List<PreferenceItem> GetPreference(KeyValuePair<UserIdParam, object> userIdParam);

		/// <summary>
		/// Стоимость с учетом списания бонусов и скидок
		/// </summary>
		/// <param name="order"></param>
		/// <param name="requestTimeout">Timeout in milliseconds</param>
		/// <returns></returns>
		CalcData GetCalc(IOrder order, int? requestTimeout = null);

		/// <summary>
		/// Размер скидки для заказа, рассчитанной SailPlay
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <returns></returns>
		decimal GetEstimatedDiscount(IOrder order);

		/// <summary>
		/// Максимальная сумма скидки на заказ, доступная к оплате
		/// баллами Sailplay, учитывая ограничения настроек Плагина
		/// и баланс карты
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <returns></returns>
		decimal GetPointsMax(IOrder order);

		/// <summary>
		/// Проверяет карту лояльности на использование
		/// </summary>
		/// <param name="promocode">Карта лояльности</param>
		/// <param name="phone"></param>
		/// <returns></returns>
		PromocodeStatus CheckPromocode(string promocode, string phone = null);

		/// <summary>
		/// Удалить заказ на SailPlay
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <returns></returns>
		DeletedPurchaseResponceContent DeleteOrder(IOrder order);

		/// <summary>
		/// Отправляет заказ на SailPlay.
		/// При условии, что включен флаг "Отправка покупок на SailPlay",
		/// и на момент вызова метода есть клиент, привязанный к заказу,
		/// покупка заказа отправляется на SailPlay.
		/// </summary>
		/// <param name="order">Заказ</param>
		/// <returns></returns>
		PurchaseResponceContent SendOrder(IOrder order);

		/// <summary>
		/// Записанные в свойствах заказа провизорные доначисленные баллы.
		/// </summary>
		decimal GetProvisionalPoints(IOrder order);

		/// <summary>
		/// Удалить провизорно доначисленные баллы из свойств заказа
		/// </summary>
		void ClearProvisionalPoints(IOrder order);

		/// <summary>
		/// Добавить провизорно доначисленные баллы в свойства заказа
		/// </summary>
		void AddProvisionalPoints(decimal points, IOrder order);

		/// <summary>
		/// Computes discount and points and saves them as order attributes
		/// </summary>
		void AddOrUpdatePayments(IOrder order, IOperationService operationService);
	}
}
