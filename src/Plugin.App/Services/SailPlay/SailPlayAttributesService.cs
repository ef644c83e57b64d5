/*
 * Builds an OrderAttributes record for an order in one of four shapes, chosen by two tests:
 * whether the status is Closed or later, and whether the order is a delivery order. Closed orders
 * get the full set, including payment method, close time, points and discount checks, external
 * discount sums and host restaurant and terminal names. Open orders get a reduced set with
 * WriteOff fixed to true, and open delivery orders also leave PaymentMethod unset. The helpers
 * read payments and discounts from the order. They use the payment service to identify the points
 * and discount payment types, and the operation service for host objects and client lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Extensions;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Serilog;

namespace Plugin.App.Services.SailPlay;

public sealed class SailPlayAttributesService : ISailPlayAttributesService
{
	private readonly ILogger _logger;
	private readonly IOrderPaymentService _paymentService;
	private readonly IOperationService _operationService;

	public SailPlayAttributesService(
		ILogger logger,
		IOrderPaymentService paymentService,
		IOperationService operationService)
	{
		_logger = logger;
		_paymentService = paymentService;
		_operationService = operationService;
	}

	public OrderAttributes GetOrderAttributes(IOrder order)
	{
		// Compares enum values, so Closed and every status with a larger underlying value take the
		// closed path.
		if (order.Status >= OrderStatus.Closed)
			return GetClosedOrderAttributes(order);

		return GetOpenOrderAttributes(order);
	}

	private OrderAttributes GetClosedOrderAttributes(IOrder order)
	{
		if (order is IDeliveryOrder deliveryOrder)
		{
			// DeliveryType is the order type's service type name, or "Delivery" when the order has
			// no order type. WriteOff is true when the payment service counts any points on the
			// order, and NotDiscount is true when it counts no discount.
			return new OrderAttributes
			{
				PaymentMethod = PaymentMethod(deliveryOrder),
				DeliveryType = deliveryOrder.OrderType?.OrderServiceType.ToString() ?? "Delivery",

				OpenDateTime = deliveryOrder.OpenTime,
				CloseDateTime = deliveryOrder.CloseTime,

				CashierId = deliveryOrder.Cashier?.Id,
				WaiterId = deliveryOrder.Waiter?.Id,

				Source = GetSourceValue(deliveryOrder),

				WriteOff = _paymentService.GetPointsCount(deliveryOrder) > decimal.Zero,

				NotDiscount = _paymentService.GetDiscountCount(deliveryOrder) == decimal.Zero,

				ExternalDiscount = GetExternalDiscount(order),
				ExternalDiscountPayment = GetExternalDiscountPayment(order),

				PluginVersion = GeneralConstantsService.Version,
				OrderStatus = Enum.GetName(typeof(OrderStatus), deliveryOrder.Status),
				RestaurantName = _operationService.GetHostRestaurant().Name,

				TerminalGroupName = _operationService.GetHostTerminalsGroup().Name,
				TerminalName = _operationService.GetHostTerminal().Name,

				CheckInByHand = GetCheckInByHand(order)
			};
		}

		// A closed ordinary order is built the same way, except that DeliveryType is fixed to
		// "Common" and Source is null.
		return new OrderAttributes
		{
			PaymentMethod = PaymentMethod(order),
			DeliveryType = "Common",

			OpenDateTime = order.OpenTime,
			CloseDateTime = order.CloseTime,

			CashierId = order.Cashier?.Id,
			WaiterId = order.Waiter?.Id,

			Source = default,

			WriteOff = _paymentService.GetPointsCount(order) > decimal.Zero,

			NotDiscount = _paymentService.GetDiscountCount(order) == decimal.Zero,

			ExternalDiscount = GetExternalDiscount(order),
			ExternalDiscountPayment = GetExternalDiscountPayment(order),

			PluginVersion = GeneralConstantsService.Version,
			OrderStatus = Enum.GetName(typeof(OrderStatus), order.Status),
			RestaurantName = _operationService.GetHostRestaurant().Name,

			TerminalGroupName = _operationService.GetHostTerminalsGroup().Name,
			TerminalName = _operationService.GetHostTerminal().Name,

			CheckInByHand = GetCheckInByHand(order)
		};
	}

	private OrderAttributes GetOpenOrderAttributes(IOrder order)
	{
		if (order is IDeliveryOrder deliveryOrder)
		{
			// An open delivery order sets no PaymentMethod, CloseDateTime, discount sums, plugin
			// version or host names.
			return new OrderAttributes
			{
				DeliveryType = deliveryOrder.OrderType?.OrderServiceType.ToString() ?? "Delivery",

				OpenDateTime = deliveryOrder.OpenTime,


				CashierId = deliveryOrder.Cashier?.Id,
				WaiterId = deliveryOrder.Waiter?.Id,

				Source = GetSourceValue(deliveryOrder),

				WriteOff = true,

				OrderStatus = Enum.GetName(typeof(OrderStatus), deliveryOrder.Status),

				CheckInByHand = GetCheckInByHand(order)
			};
		}

		// An open ordinary order differs from the open delivery case by computing PaymentMethod
		// from the payments entered so far, with DeliveryType "Common".
		return new OrderAttributes
		{
			PaymentMethod = PaymentMethod(order),
			DeliveryType = "Common",

			OpenDateTime = order.OpenTime,


			CashierId = order.Cashier?.Id,
			WaiterId = order.Waiter?.Id,

			Source = default,

			WriteOff = true,
			OrderStatus = Enum.GetName(typeof(OrderStatus), order.Status),
			CheckInByHand = GetCheckInByHand(order)
		};
	}

	private bool? GetCheckInByHand(IOrder order)
	{
		// A flag stored on the order wins; otherwise the result is inferred from the order's first
		// customer.
		var checkInByHand = order.GetCheckInByHand(_operationService);

		if (checkInByHand.HasValue)
			return checkInByHand;

		var clientId = order.CustomerIds.FirstOrDefault();

		// With no customer, FirstOrDefault yields the default id and the result is null.
		if (clientId == default)
			return default;

		try
		{
			// Only whether the lookup succeeds matters: a customer id that resolves to a client
			// gives true, and an unknown one gives null. Any other exception propagates to the
			// caller.
			_ = _operationService.GetClientById(clientId);
		}
		catch (EntityNotFoundException)
		{
			return default;
		}

		return true;
	}

	private decimal? GetExternalDiscountPayment(IOrder order)
	{
		// Tests for Closed exactly, so an order with a status beyond Closed takes the closed path
		// but still gets null here; GetExternalDiscount does the same.
		if (order.Status != OrderStatus.Closed)
			return default;

		var totalSummary = decimal.Zero;

		// Example: 100 paid through an IikoCard51 item and 50 through a write-off item give 150,
		// while a cash payment adds nothing.
		foreach (var payment in order.Payments)
		{
			if (payment.AdditionalData is IikoCard51PaymentItemAdditionalData)
				totalSummary += payment.Sum;

			if (payment.AdditionalData is WriteoffPaymentItemAdditionalData)
				totalSummary += payment.Sum;
		}

		// A zero total is reported as null rather than 0.
		if (totalSummary == decimal.Zero)
			return default;

		return totalSummary;
	}

	private decimal? GetExternalDiscount(IOrder order)
	{
		if (order.Status != OrderStatus.Closed)
			return default;

		// Example: applied discounts of 30 and 20 give 50. No discount list, or discounts that sum
		// to 0, give null.
		var totalSummary = order.AppliedDiscounts?.Sum(x => x.DiscountSum);

		if (totalSummary is null or 0)
			return default;

		return totalSummary;
	}

	private string? GetSourceValue(IOrder order)
	{
		try
		{
			if (order is IDeliveryOrder deliveryOrder)
			{
				// Only delivery orders have an origin name; an error while reading it is logged
				// and gives null.
				return deliveryOrder?.OriginName;
			}
		}
		catch (Exception exception)
		{
			_logger.Error(exception, "An error occurred while attempting to determine the value of the Premium attribute: {ErrorMessage}", exception.Message);
		}

		return default;
	}

	private string PaymentMethod(IOrder order)
	{
		try
		{
			if (order is null)
				return "none";

			if (order.Payments is null)
				return "none";

			// Payments of the discount and points payment types are left out, and the rest are
			// reduced to their distinct kinds. Example: cash plus two card payments give {Cash,
			// Card}, which is "combined"; one card payment plus points gives {Card}, which is
			// "card_offline"; points alone give "none".
			var discountPaymentType = _paymentService.GetDiscountPaymentType();
			var pointsPaymentType = _paymentService.GetPointPaymentType();

			var paymentTypeKinds = new List<PaymentTypeKind>();

			if (order.Payments.Any())
			{
				paymentTypeKinds = order.Payments
					.AsQueryable()
					.Where(item => item.Type.Id != discountPaymentType.Id)
					.Where(item => item.Type.Id != pointsPaymentType.Id)
					.GroupBy(item => item.Type.Kind)
					.Select(item => item.Key)
					.ToList();
			}

			var count = paymentTypeKinds?.Count() ?? 0;

			if (count == 1)
			{
				return paymentTypeKinds!.First() switch
				{
					PaymentTypeKind.Unknown => "unknown",
					PaymentTypeKind.Cash => "cash",
					PaymentTypeKind.Card => "card_offline",
					PaymentTypeKind.Credit => "credit",
					PaymentTypeKind.Writeoff => "writeoff",
					PaymentTypeKind.Voucher => "voucher",
					PaymentTypeKind.External => "external",
					PaymentTypeKind.SmartSale => "smart_sale",
					PaymentTypeKind.Sberbank => "sberbank",
					PaymentTypeKind.TrPos => "trpos",
					_ => "unknown",
				};
			}

			if (count > 1)
				return "combined";

			return "none";
		}
		catch (Exception exception)
		{
			// Any failure, such as the payment service throwing, is logged and reported as "none".
			_logger.Error(exception, exception.Message);

			return "none";
		}
	}
}
