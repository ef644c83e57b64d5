/*
 * Finds the payment types used for loyalty points and for discounts, and sums how much of an order
 * was paid with each. Both sum methods look up the type first and return zero when none is
 * configured. Otherwise they add up the sums of the order's payments whose type Id matches.
 */
using System;
using System.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Processors;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Plugin.App.Services.SailPlay
{
    public sealed class OrderPaymentService : IOrderPaymentService
    {
        private readonly IOperationService _operationService;

        public OrderPaymentService(IOperationService operationService)
        {
            _operationService = operationService;
        }

        /// <summary>
        /// Picks the first payment type whose payment system key equals the discount processor's
        /// key, or null if none matches.
        /// </summary>
        public IPaymentType GetDiscountPaymentType()
        {
            return _operationService.GetPaymentTypes()
                .FirstOrDefault(item => _operationService.GetPaymentSystemKey(item) == DiscountProcessor.DiscountSystemKey);
        }

        public IPaymentType GetPointPaymentType()
        {
            // The case-insensitive name match is tried first; the "sp_points" system key is only
            // consulted when no type has that name.
            var pointPaymentType = _operationService.GetPaymentTypes()
                .FirstOrDefault(i => i.Name.Equals("SailPlay", StringComparison.OrdinalIgnoreCase));

            if (pointPaymentType == null)
            {
                try
                {
                    // SingleOrDefault throws InvalidOperationException when more than one type
                    // carries the key. That case is logged and treated as no type found.
                    pointPaymentType = _operationService.GetPaymentTypes()
                        .SingleOrDefault(item => _operationService.GetPaymentSystemKey(item) == "sp_points");
                }
                catch (InvalidOperationException e)
                {
                    pointPaymentType = null;
                    Serilog.Log.Information(
                        "Ошибка получения бонусного типа оплаты. По ключу бонусного типа оплаты настроено более одного платежа в iikoOffice: {ErMsg}",
                        e.Message);
                }
            }

            return pointPaymentType;
        }

        public decimal GetPointsCount(IOrder order)
        {
            var paymentType = GetPointPaymentType();

            if (paymentType == null)
            {
                return decimal.Zero;
            }

            // With two point payments of 100 and 50 the result is 150; payments of any other type
            // are skipped.
            return order.Payments
                .Where(item => item.Type.Id == paymentType.Id)
                .Sum(item => item.Sum);
        }

        public decimal GetDiscountCount(IOrder order)
        {
            var paymentType = GetDiscountPaymentType();

            if (paymentType == null)
            {
                return decimal.Zero;
            }

            return order.Payments
                .Where(item => item.Type.Id == paymentType.Id)
                .Sum(item => item.Sum);
        }
    }
}
