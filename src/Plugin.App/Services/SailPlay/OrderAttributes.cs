using System;

namespace Plugin.App.Services.SailPlay;

/// <summary>Атрибуты заказа, передаваемые в SailPlay с расчётом и покупкой</summary>
public sealed class OrderAttributes
{
	public string PaymentMethod { get; set; }

	public string DeliveryType { get; set; }

	public DateTime OpenDateTime { get; set; }

	/// <summary>
	/// Nullable, so an unset close time stays distinct from a real one.
	/// </summary>
	public DateTime? CloseDateTime { get; set; }

	/// <summary>
	/// Nullable, so an unknown cashier or waiter stays distinct from Guid.Empty.
	/// </summary>
	public Guid? CashierId { get; set; }

	public Guid? WaiterId { get; set; }

	/// <summary>Источник заказа доставки</summary>
	public string Source { get; set; }

	/// <summary>В заказе списаны баллы</summary>
	public bool WriteOff { get; set; }

	/// <summary>В заказе нет скидки SailPlay</summary>
	public bool NotDiscount { get; set; }

	/// <summary>
	/// Nullable, so an unset amount stays distinct from zero.
	/// </summary>
	public decimal? ExternalDiscount { get; set; }

	public decimal? ExternalDiscountPayment { get; set; }

	public string PluginVersion { get; set; }

	public string OrderStatus { get; set; }

	public string RestaurantName { get; set; }

	public string TerminalGroupName { get; set; }

	public string TerminalName { get; set; }

	/// <summary>Гость добавлен в заказ вручную, а не быстрым чекином</summary>
	public bool? CheckInByHand { get; set; }
}
