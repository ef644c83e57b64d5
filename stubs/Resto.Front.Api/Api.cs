// Stand-in for iikoFront's plugin API (Resto.Front.Api): only the types and members this plugin calls.
// The host program itself is replaced by the in-memory FrontHost in Host.cs.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
	/// <summary>The class iikoFront creates when it loads a plugin; disposed when it unloads it.</summary>
	public interface IFrontPlugin : IDisposable { }

	/// <summary>What iikoFront hands to a plugin before creating it.</summary>
	public static class PluginContext
	{
		public static IOperationService Operations { get; set; }
		public static INotificationService Notifications { get; set; }
		public static IIntegrationService Integration { get; set; }
	}

	public interface IIntegrationService
	{
		string GetConfigsDirectoryPath();
	}

	/// <summary>A notification whose handlers return a result to the host.</summary>
	public interface IResultNotification<TArg, TResult>
	{
		IDisposable Subscribe(Func<TArg, TResult> handler);
	}

	public interface INotificationService
	{
		IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
		IObservable<(IOrder order, Guid pointOfSaleId, IUser user)> OrderStorned { get; }
		IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill { get; }
		IResultNotification<Guid, BillCheque> BillChequePrinting { get; }
		IObservable<(IOrder order, IUser user)> OrderBillCancelled { get; }
		IObservable<(IOrder order, IOperationService os, IViewManager vm)> BeforeDoCheque { get; }
		IResultNotification<(string Barcode, IOrder Order, IOperationService OperationService, IViewManager ViewManager), bool> OrderEditBarcodeScanned { get; }
	}

	public interface IOperationService
	{
		IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
		IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback);
		IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
		void AddNotificationMessage(string message);
		void AddWarningMessage(string message);
		void AddErrorMessage(string message);

		ICredentials AuthenticateByPin(string pin);
		IUser GetUserByCredentials(ICredentials credentials);
		IRestaurant GetHostRestaurant();
		ITerminalsGroup GetHostTerminalsGroup();
		ITerminal GetHostTerminal();

		IReadOnlyList<IOrder> GetOrders(bool includeDeletedOrders = false, bool includeDeliveryOrders = false);
		IOrder GetOrderById(Guid orderId);
		string GetOrderExternalData(IOrder order, string key);
		void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
		void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);

		IReadOnlyList<IProduct> GetAllProducts();
		IReadOnlyList<IProductGroup> GetProductGroups();
		IProduct GetProductById(Guid productId);
		IReadOnlyList<IProductGroupModifier> GetGroupModifiers(IProduct product);

		IReadOnlyList<IPaymentType> GetPaymentTypes();
		string GetPaymentSystemKey(IPaymentType paymentType);
		void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);

		IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
		void DeleteOrderItem(IOrder order, IOrderItem item, ICredentials credentials);
		void DeletePrintedOrderItems(string reason, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items, ICredentials credentials);

		IClient GetClientById(Guid clientId);
		IReadOnlyList<IClient> SearchClients(ICredentials credentials, string searchString, SearchType searchType, ClientFields searchFields);
		IClient CreateClient(Guid id, string displayName, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);
		void ChangeClientName(string name, IClient client, ICredentials credentials);
		void ChangeClientCardNumber(string cardNumber, IClient client, ICredentials credentials);
		void ChangeClientPhones(List<PhoneDto> phones, IClient client, ICredentials credentials);
		void ChangeClientEmails(List<EmailDto> emails, IClient client, ICredentials credentials);
		void AddClientToOrder(ICredentials credentials, IOrder order, IClient client);
		void RemoveOrderClient(ICredentials credentials, IOrder order, IClient client);

		IEditSession CreateEditSession();
		void SubmitChanges(ICredentials credentials, IEditSession editSession);
	}

	public interface IPaymentDataContext
	{
		string GetCustomData();
	}

	public interface IPaymentProcessor
	{
		string PaymentSystemKey { get; }
		void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
	}
}

namespace Resto.Front.Api.Extensions
{
	/// <summary>Forgiving forms of the operation service's look-ups: null instead of an exception.</summary>
	public static class OperationServiceExtensions
	{
		public static IOrder TryGetOrderById(this IOperationService os, Guid orderId) => Try(() => os.GetOrderById(orderId));

		public static IClient TryGetClientById(this IOperationService os, Guid clientId) => Try(() => os.GetClientById(clientId));

		public static IClient TryGetClientByPhone(this IOperationService os, ICredentials credentials, string phone) =>
			string.IsNullOrWhiteSpace(phone) ? null : Try(() => System.Linq.Enumerable.FirstOrDefault(os.SearchClients(credentials, phone, SearchType.Exact, ClientFields.Phone)));

		public static string TryGetOrderExternalDataByKey(this IOperationService os, IOrder order, string key) => Try(() => os.GetOrderExternalData(order, key));

		private static T Try<T>(Func<T> get) where T : class
		{
			try { return get(); }
			catch (Exceptions.EntityNotFoundException) { return null; }
		}
	}
}

namespace Resto.Front.Api.Exceptions
{
	public class EntityNotFoundException : Exception { public EntityNotFoundException(string message) : base(message) { } }
	public class EntityAlreadyInUseException : Exception { public EntityAlreadyInUseException(string message) : base(message) { } }
	public class ConstraintViolationException : Exception { public ConstraintViolationException(string message) : base(message) { } }
	public class PaymentActionFailedException : Exception { public PaymentActionFailedException(string message) : base(message) { } }
}

namespace Resto.Front.Api.OperationContexts
{
	public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.UI
{
	public interface IReceiptPrinter { }

	public interface IViewManager
	{
		bool ShowYesNoPopup(string title, string message);

		/// <summary>Asks for a PIN; null when the cashier cancels.</summary>
		string ShowPinPopup(string title);
	}
}

namespace Resto.Front.Api.Data.Common
{
	public interface IEntity
	{
		Guid Id { get; }
	}
}

namespace Resto.Front.Api.Data
{
	/// <summary>What the entity look-ups of this API return: the entity and its name.</summary>
	public interface INamedEntity : Common.IEntity
	{
		string Name { get; }
	}
}

namespace Resto.Front.Api.Data.Security
{
	public interface ICredentials { }

	public interface IUser : INamedEntity
	{
		bool IsAdmin { get; }
	}
}

namespace Resto.Front.Api.Data.Organization
{
	public interface IPointOfSale : INamedEntity { }
	public interface IRestaurant : INamedEntity { }
	public interface ITerminalsGroup : INamedEntity { }
	public interface ITerminal : INamedEntity { }
}

namespace Resto.Front.Api.Data.Search
{
	public enum SearchType { Exact }

	public enum ClientFields { CardNumber, Phone }
}

namespace Resto.Front.Api.Data.Brd
{
	public interface IPhone
	{
		string Value { get; }
		bool IsMain { get; }
	}

	public interface IEmail
	{
		string Value { get; }
	}

	public interface IClient : INamedEntity
	{
		string CardNumber { get; }
		IReadOnlyList<IPhone> Phones { get; }
		IReadOnlyList<IEmail> Emails { get; }
	}

	public class PhoneDto
	{
		public string PhoneValue { get; set; }
		public bool IsMain { get; set; }
	}

	public class EmailDto
	{
		public string EmailValue { get; set; }
		public bool IsMain { get; set; }
	}
}

namespace Resto.Front.Api.Data.Assortment
{
	public interface IProductGroup : INamedEntity
	{
		string Number { get; }
		IProductGroup Parent { get; }
	}

	public interface IProduct : INamedEntity
	{
		string Number { get; }
		decimal Price { get; }
		bool IsActive { get; }
		IProductGroup Parent { get; }
	}

	/// <summary>A group of modifiers of a product: the products to choose from.</summary>
	public interface IProductGroupModifier : INamedEntity
	{
		IReadOnlyList<IProduct> Items { get; }
	}
}

namespace Resto.Front.Api.Data.Cheques
{
	public class BillCheque
	{
		public XElement BeforeFooter { get; set; }
	}
}

namespace Resto.Front.Api.Data.Payments
{
	public enum PaymentTypeKind { Unknown, Cash, Card, Credit, Writeoff, Voucher, External, SmartSale, Sberbank, TrPos }

	public interface IPaymentType : INamedEntity
	{
		PaymentTypeKind Kind { get; }
	}

	public class PaymentItemAdditionalData { }
	public class ExternalPaymentItemAdditionalData : PaymentItemAdditionalData
	{
		public string CustomData { get; set; }
	}
	public class IikoCard51PaymentItemAdditionalData : PaymentItemAdditionalData { }
	public class WriteoffPaymentItemAdditionalData : PaymentItemAdditionalData { }

	public interface IPaymentItem : Common.IEntity
	{
		IPaymentType Type { get; }
		decimal Sum { get; }
		PaymentItemAdditionalData AdditionalData { get; }
	}
}

namespace Resto.Front.Api.Data.Orders
{
	public enum OrderStatus { New, Bill, Closed, Deleted }

	public enum OrderItemStatus { Added }

	public enum OrderServiceType { DeliveryByCourier }

	public enum WriteoffType { None }

	public interface IOrderType : INamedEntity
	{
		OrderServiceType OrderServiceType { get; }
	}

	public interface IRemovalType : INamedEntity
	{
		WriteoffType WriteoffType { get; }
	}

	public class WriteoffOptions
	{
		public static WriteoffOptions Auto(IRemovalType removalType, IUser user) => new WriteoffOptions();
	}

	public interface IOrderGuestItem : INamedEntity { }

	public interface IOrderItem : Common.IEntity
	{
		OrderItemStatus Status { get; }
		bool Deleted { get; }
		decimal Amount { get; }
		decimal Price { get; }
	}

	public interface IOrderRootItem : IOrderItem { }

	public interface IOrderProductItem : IOrderRootItem, IOrderProductItemStub
	{
		IProduct Product { get; }
	}

	public interface IDiscountItem
	{
		decimal DiscountSum { get; }
	}

	public interface IOrder : Common.IEntity
	{
		int Number { get; }
		OrderStatus Status { get; }
		decimal FullSum { get; }
		decimal ResultSum { get; }
		DateTime OpenTime { get; }
		DateTime? CloseTime { get; }
		IUser Cashier { get; }
		IUser Waiter { get; }
		IReadOnlyList<IOrderRootItem> Items { get; }
		IReadOnlyList<IOrderGuestItem> Guests { get; }
		IReadOnlyList<IPaymentItem> Payments { get; }
		IReadOnlyList<Guid> CustomerIds { get; }
		IReadOnlyList<IDiscountItem> AppliedDiscounts { get; }
	}

	public interface IDeliveryOrder : IOrder
	{
		string OriginName { get; }
		IOrderType OrderType { get; }
	}
}

namespace Resto.Front.Api.Editors.Stubs
{
	/// <summary>An order product item being added in an edit session.</summary>
	public interface IOrderProductItemStub { }
}

namespace Resto.Front.Api.Editors
{
	/// <summary>Changes collected and applied together by IOperationService.SubmitChanges.</summary>
	public interface IEditSession
	{
		IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest);
		void AddOrderProductModifier(decimal amount, IProduct modifier, IOrder order, IOrderProductItemStub item, IProductGroupModifier groupModifier);
		void ChangeOrderItemComment(string comment, IOrder order, IOrderProductItemStub item);
		void AddPaymentItem(decimal sum, PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order);
		void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal sumWithTips, IPaymentItem paymentItem, IOrder order);
	}
}
