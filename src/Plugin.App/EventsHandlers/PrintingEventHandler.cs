/*
 * Adds SailPlay figures to printed bills and keeps loyalty data consistent around billing. Before
 * a bill, the commented product is removed and payments are recomputed. Cancelling a bill puts the
 * commented product back if the order has user data. When the bill cheque prints, the handler
 * builds an XML footer with points to be earned, points to be spent, the SailPlay discount and the
 * resulting total. It also logs each order's payment types before a cheque. All four notification
 * subscriptions live in one CompositeDisposable that Dispose releases.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Xml.Linq;
using Autofac;
using Clients.SailPlay.Models;
using Clients.SailPlay.ResponceContent;
using Plugin.App.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Wpf;
using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.EventsHandlers
{
	[Precreation]
    public class PrintingEventHandler : IEventsHandler
    {
	    /// <summary>
	    /// Collects the four notification subscriptions made in the constructor so Dispose can end
	    /// them together.
	    /// </summary>
	    private readonly CompositeDisposable _disposable = new CompositeDisposable();
        private readonly ILoyaltySailPlayService _loyaltySailPlayService;
        private readonly IOperationService _operationService;
        private readonly IOrderProductCommentService _orderProductCommentService;
        private readonly IOrderUserService _orderUserService;
        private readonly ILogger _logger;

        public PrintingEventHandler(
        INotificationService notificationService,
        IOperationService operationService,
        IOrderProductCommentService orderProductCommentService,
        IOrderUserService orderUserService,
        ILoyaltySailPlayService loyaltySailPlayService,
        ILogger logger)
        {
	        _loyaltySailPlayService = loyaltySailPlayService;
	        _orderUserService = orderUserService;
	        _orderProductCommentService = orderProductCommentService;
	        _operationService = operationService;
	        _logger = logger;
	        
            notificationService.BeforeOrderBill.Subscribe(BeforeOrderBill).DisposeWith(_disposable);
            notificationService.BillChequePrinting.Subscribe(BillChequePrinting).DisposeWith(_disposable);
            notificationService.OrderBillCancelled.Subscribe(OrderBillCancelled).DisposeWith(_disposable);
            notificationService.BeforeDoCheque.Subscribe(LogPayments).DisposeWith(_disposable);
        }
        
        /// <summary>
        /// Resolved from the container on each access; only the GetCalc call in BillChequePrinting
        /// uses it, while the other calls use the injected instance.
        /// </summary>
        public ILoyaltySailPlayService LoyaltyService => PluginContext.Container.Resolve<ILoyaltySailPlayService>();

        private void LogPayments((IOrder, IOperationService,  IViewManager) args)
        {
	        _logger.Information("Order {Number}:{Id}, payment types: {@Payments}", args.Item1.Number, args.Item1.Id, args.Item1.Payments);
        }
        
        /// <summary>
        /// Counterpart of BeforeOrderBill: after a bill is cancelled, the commented product removed
        /// before billing is added back, but only when user data is found for the order.
        /// </summary>
        private void OrderBillCancelled((IOrder order, IUser user) args)
        {
	        var user = _orderUserService.GetUserData(args.order);
	        
         	if (user != null)
	        {
		        _orderProductCommentService.AddCommentedProductToOrder(_operationService, args.order, user);
	        }
        }

        private void BeforeOrderBill((IOrder, IUser user, IOperationService, IViewManager) args)
        {
            if (args.Item1 is IDeliveryOrder)
            {
	            return;
            }
            
            // The commented product is removed before payments are recomputed, so the
            // recomputation works on the order without it.
            _orderProductCommentService.DeleteCommentedProductFromOrder(args.Item1, args.Item3);
            _loyaltySailPlayService.AddOrUpdatePayments(args.Item1, args.Item3);
        }

        /// <summary>
        /// Returns the extra content for the bill cheque; only BeforeFooter is set, and delivery
        /// orders get an empty BillCheque.
        /// </summary>
        private BillCheque BillChequePrinting(Guid orderId)
        {
	        _logger.Information("Printing bill for order {Id}", orderId);

	        var order = _operationService.GetOrderById(orderId);
	        // Root element that collects the footer "pair" rows; its own name is "left".
	        var bonus = new XElement("left");

	        if (order is IDeliveryOrder)
	        {
		        return new BillCheque();
	        }

	        var points = _loyaltySailPlayService.GetProvisionalPoints(order);
            var discount = _loyaltySailPlayService.GetEstimatedDiscount(order);
            // For example, ResultSum 1000 with 100 provisional points and a 50 discount gives a
            // printed total of 850.
            var totalSum = order.ResultSum - points - discount;
            CalcData data = LoyaltyService.GetCalc(order);
            // FirstOrDefault yields Guid.Empty when CustomerIds is empty, so orders without a
            // customer skip this row, as do a null calculation, a null cart or zero earned points.
            if (order.CustomerIds.FirstOrDefault() != Guid.Empty && data != null && (data.Cart?.TotalPoints ?? 0.0m) > 0.0m)
            {
                bonus.Add(new XElement("pair", 
                    new XAttribute("left", "Будет накоплено бонусов:"),
                    new XAttribute("right", data.Cart.TotalPoints.ToString())));
            }

	        // If either amount is positive, all three rows print, even when one of the amounts is
	        // zero.
	        if (points > 0 || discount > 0)
	        {
		        bonus.Add(new XElement("pair", 
			        new XAttribute("left", "Будет списано бонусов:"),
			        new XAttribute("right", $"{points}")));
	        
		        bonus.Add(new XElement("pair", 
			        new XAttribute("left", "Скидка SailPlay:"),
			        new XAttribute("right", $"{discount}")));
		        
		        bonus.Add(new XElement("pair", 
			        new XAttribute("left", "ИТОГО с учетом программы лояльности:"),
			        new XAttribute("right", $"{totalSum}")));
	        }
	        else
	        {
		        _logger.Information("No bonuses were printed for order {Id} bill", orderId);
	        }
	        
		    // The "np" element is appended in every non-delivery case, including when no pair rows
		    // were added.
		    bonus.Add(new XElement("np"));

		    return new BillCheque()
		    {
			    BeforeFooter = bonus
		    };
        }

        public void Dispose()
        {
            _disposable?.Dispose();
        }
	}
}
