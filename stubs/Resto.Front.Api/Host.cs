// Stand-in for the iikoFront host program: an in-memory cash desk that implements the API services the plugin
// uses, offers the host's actions as methods and raises the notifications the plugin subscribes to.
// Popups are answered from Answers and everything the host shows is printed and kept in Shown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Resto.Front.Api.Data;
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
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
	public class Entity : INamedEntity, IOrderGuestItem, IRestaurant, ITerminalsGroup, ITerminal, IPointOfSale
	{
		public Guid Id { get; set; } = Guid.NewGuid();
		public string Name { get; set; }
	}

	public class OrderType : Entity, IOrderType
	{
		public OrderServiceType OrderServiceType { get; set; }
	}

	public class RemovalType : Entity, IRemovalType
	{
		public WriteoffType WriteoffType { get; set; }
	}

	public class Discount : Entity, IDiscountItem
	{
		public decimal DiscountSum { get; set; }
	}

	public class User : Entity, IUser, ICredentials
	{
		public string Pin { get; set; }
		public bool IsAdmin { get; set; }
	}

	public class ProductGroup : Entity, IProductGroup
	{
		public string Number { get; set; }
		public IProductGroup Parent { get; set; }
	}

	public class Product : Entity, IProduct
	{
		public string Number { get; set; }
		public IProductGroup Parent { get; set; }
		public decimal Price { get; set; }
		public bool IsActive { get; set; } = true;
	}

	public class GroupModifier : Entity, IProductGroupModifier
	{
		public List<IProduct> Items { get; } = new List<IProduct>();
		IReadOnlyList<IProduct> IProductGroupModifier.Items => Items;
	}

	public class PaymentType : Entity, IPaymentType
	{
		public PaymentTypeKind Kind { get; set; }
		public string PaymentSystemKey { get; set; }
	}

	public class PaymentItem : Entity, IPaymentItem
	{
		public IPaymentType Type { get; set; }
		public decimal Sum { get; set; }
		public PaymentItemAdditionalData AdditionalData { get; set; }
		public override string ToString() => $"{Type.Name} {Sum}";
	}

	public class Phone : IPhone, IEmail
	{
		public string Value { get; set; }
		public bool IsMain { get; set; }
	}

	public class Client : Entity, IClient
	{
		public string CardNumber { get; set; }
		public List<Phone> Phones { get; set; } = new List<Phone>();
		public List<Phone> Emails { get; set; } = new List<Phone>();
		IReadOnlyList<IPhone> IClient.Phones => Phones;
		IReadOnlyList<IEmail> IClient.Emails => Emails;
	}

	public class OrderProductItem : Entity, IOrderProductItem
	{
		public IProduct Product { get; set; }
		public OrderItemStatus Status { get; set; }
		public bool Deleted { get; set; }
		public decimal Amount { get; set; }
		public decimal Price { get; set; }
		public decimal ResultSum => Price * Amount + Modifiers.Sum(m => m.ResultSum);
		public string Comment { get; set; }
		public List<OrderProductItem> Modifiers { get; } = new List<OrderProductItem>();
		public override string ToString() =>
			$"{Product.Name} x{Amount} = {ResultSum}" + string.Concat(Modifiers.Select(m => $" +{m.Product.Name}")) + (Comment == null ? "" : $" «{Comment}»");
	}

	public class Order : Entity, IOrder
	{
		public int Number { get; set; }
		public OrderStatus Status { get; set; }
		public DateTime OpenTime { get; set; } = DateTime.Now;
		public DateTime? CloseTime { get; set; }
		public IUser Cashier { get; set; }
		public IUser Waiter { get; set; }
		public List<OrderProductItem> Items { get; } = new List<OrderProductItem>();
		public List<Entity> Guests { get; } = new List<Entity>();
		public List<PaymentItem> Payments { get; } = new List<PaymentItem>();
		public List<Guid> CustomerIds { get; } = new List<Guid>();
		public List<Discount> AppliedDiscounts { get; } = new List<Discount>();
		public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
		/// <summary>While true, the order is being edited elsewhere: changing its external data fails.</summary>
		public bool InUse { get; set; }
		public decimal FullSum => Items.Where(i => !i.Deleted).Sum(i => i.ResultSum);
		public decimal ResultSum => FullSum - AppliedDiscounts.Sum(d => d.DiscountSum);
		IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
		IReadOnlyList<IOrderGuestItem> IOrder.Guests => Guests;
		IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
		IReadOnlyList<Guid> IOrder.CustomerIds => CustomerIds;
		IReadOnlyList<IDiscountItem> IOrder.AppliedDiscounts => AppliedDiscounts;
	}

	/// <summary>A delivery order: an order with a delivery type and, maybe, the source it came from.</summary>
	public class DeliveryOrder : Order, IDeliveryOrder
	{
		public string OriginName { get; set; }
		public IOrderType OrderType { get; set; }
	}

	/// <summary>The in-memory iikoFront.</summary>
	public sealed class FrontHost : IOperationService, INotificationService, IViewManager, IReceiptPrinter, IIntegrationService
	{
		private sealed class ResultNotification<TArg, TResult> : IResultNotification<TArg, TResult>
		{
			private readonly List<Func<TArg, TResult>> _handlers = new List<Func<TArg, TResult>>();

			public IDisposable Subscribe(Func<TArg, TResult> handler)
			{
				_handlers.Add(handler);
				return Disposable.Create(() => _handlers.Remove(handler));
			}

			public List<TResult> Raise(TArg arg) => _handlers.ToList().Select(h => h(arg)).ToList();
		}

		private sealed class EditSession : IEditSession
		{
			public readonly List<Action<ICredentials>> Changes = new List<Action<ICredentials>>();
			public FrontHost Host;

			public IOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuestItem guest)
			{
				var item = new OrderProductItem { Product = product, Amount = amount, Price = product.Price };
				Changes.Add(_ => Host.Find(order).Items.Add(item));
				return item;
			}

			public void AddOrderProductModifier(decimal amount, IProduct modifier, IOrder order, IOrderProductItemStub item, IProductGroupModifier groupModifier) =>
				Changes.Add(_ => ((OrderProductItem)item).Modifiers.Add(new OrderProductItem { Product = modifier, Amount = amount, Price = modifier.Price }));

			public void ChangeOrderItemComment(string comment, IOrder order, IOrderProductItemStub item) =>
				Changes.Add(_ => ((OrderProductItem)item).Comment = comment);

			public void AddPaymentItem(decimal sum, PaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrder order) =>
				Changes.Add(c => Host.AddPayment(Host.Find(order), (PaymentType)paymentType, sum, (additionalData as ExternalPaymentItemAdditionalData)?.CustomData, c));

			public void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal sumWithTips, IPaymentItem paymentItem, IOrder order) =>
				Changes.Add(_ => Host.Find(order).Payments.Single(p => p.Id == paymentItem.Id).Sum = sum);
		}

		private sealed class PaymentDataContext : IPaymentDataContext
		{
			public string CustomData;
			public string GetCustomData() => CustomData;
		}

		private readonly Dictionary<string, Action<(IViewManager, IReceiptPrinter)>> _pluginButtons = new Dictionary<string, Action<(IViewManager, IReceiptPrinter)>>();
		private readonly Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> _orderButtons = new Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>>();
		private readonly Dictionary<string, IPaymentProcessor> _processors = new Dictionary<string, IPaymentProcessor>();
		private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigatingToPaymentScreen = new();
		private readonly Subject<(IOrder, Guid, IUser)> _orderStorned = new();
		private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> _beforeOrderBill = new();
		private readonly ResultNotification<Guid, BillCheque> _billChequePrinting = new();
		private readonly Subject<(IOrder, IUser)> _orderBillCancelled = new();
		private readonly Subject<(IOrder, IOperationService, IViewManager)> _beforeDoCheque = new();
		private readonly ResultNotification<(string, IOrder, IOperationService, IViewManager), bool> _barcodeScanned = new();

		/// <summary>
		/// In iikoFront, the host fills PluginContext itself before creating a plugin. Here the
		/// constructor does it, so this object must be built before the plugin.
		/// </summary>
		public FrontHost(string configFolder)
		{
			ConfigFolder = configFolder;
			PluginContext.Operations = this;
			PluginContext.Notifications = this;
			PluginContext.Integration = this;
		}

		public string ConfigFolder { get; set; }
		public Entity Restaurant { get; } = new Entity { Name = "Ресторан" };
		public Entity TerminalsGroup { get; } = new Entity { Name = "Группа терминалов" };
		public Entity Terminal { get; } = new Entity { Name = "Касса 1" };
		public List<User> Users { get; } = new List<User>();
		public List<ProductGroup> Groups { get; } = new List<ProductGroup>();
		public List<Product> Products { get; } = new List<Product>();
		public Dictionary<Guid, List<GroupModifier>> Modifiers { get; } = new Dictionary<Guid, List<GroupModifier>>();
		public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
		public List<Client> Clients { get; } = new List<Client>();
		public List<Order> Orders { get; } = new List<Order>();
		public List<RemovalType> RemovalTypes { get; } = new List<RemovalType> { new RemovalType { Name = "Без списания", WriteoffType = WriteoffType.None } };
		/// <summary>Answers to the next popups: "yes"/"no" for a question, the PIN for a PIN request.</summary>
		public Queue<string> Answers { get; } = new Queue<string>();
		/// <summary>Everything the host has shown: messages, popups, printed lines.</summary>
		public List<string> Shown { get; } = new List<string>();
		public IReadOnlyCollection<string> PluginMenuButtons => _pluginButtons.Keys;
		public IReadOnlyCollection<string> OrderScreenButtons => _orderButtons.Keys;
		public IReadOnlyCollection<string> PaymentSystems => _processors.Keys;
		public User CurrentUser => Users.FirstOrDefault();

		public void Show(string line)
		{
			lock (Shown)
				Shown.Add(line);
			Console.WriteLine(line);
		}

		#region the host's actions

		public Order CreateOrder(bool delivery = false, string originName = null)
		{
			var order = delivery
				? new DeliveryOrder { OriginName = originName, OrderType = new OrderType { Name = "Доставка", OrderServiceType = OrderServiceType.DeliveryByCourier } }
				: new Order();
			order.Number = Orders.Count + 1;
			order.Cashier = order.Waiter = CurrentUser;
			order.Guests.Add(new Entity { Name = "Гость 1" });
			Orders.Add(order);
			return order;
		}

		public OrderProductItem AddProduct(IOrder order, string article, decimal amount = 1)
		{
			var product = Products.Single(p => p.Number == article);
			var item = new OrderProductItem { Product = product, Amount = amount, Price = product.Price };
			Find(order).Items.Add(item);
			return item;
		}

		public bool ScanBarcode(IOrder order, string barcode) =>
			Raise(() => _barcodeScanned.Raise((barcode, order, this, this)).Any(handled => handled));

		public void PressPluginButton(string caption) => Raise(() => _pluginButtons[caption]((this, this)));

		public void PressOrderButton(IOrder order, string caption) => Raise(() => _orderButtons[caption]((order, this, this)));

		public void NavigateToPayment(IOrder order) =>
			Raise(() => _navigatingToPaymentScreen.OnNext((order, (IPointOfSale)Terminal, this, this, null)));

		/// <summary>Pre-bill: the plugin's BeforeOrderBill, then the bill cheque with the plugin's lines printed.</summary>
		public void PrintBill(IOrder order)
		{
			Raise(() => _beforeOrderBill.OnNext((order, CurrentUser, this, this)));
			Find(order).Status = OrderStatus.Bill;
			Show($"[cheque] bill of order {order.Number}: {order.ResultSum}");
			foreach (var cheque in _billChequePrinting.Raise(order.Id))
				foreach (var pair in cheque?.BeforeFooter?.Elements("pair") ?? Enumerable.Empty<XElement>())
					Show($"[cheque] {pair.Attribute("left")?.Value} {pair.Attribute("right")?.Value}");
		}

		public void CancelBill(IOrder order)
		{
			Find(order).Status = OrderStatus.New;
			Raise(() => _orderBillCancelled.OnNext((order, CurrentUser)));
		}

		/// <summary>The cashier adds a payment of the named type on the payment screen.</summary>
		public void AddPaymentByHand(IOrder order, string paymentTypeName, decimal sum) =>
			Raise(() => AddPayment(Find(order), PaymentTypes.Single(t => t.Name == paymentTypeName), sum, null, CurrentUser));

		public void CloseOrder(IOrder order)
		{
			Raise(() => _beforeDoCheque.OnNext((order, this, this)));
			Find(order).Status = OrderStatus.Closed;
			Find(order).CloseTime = DateTime.Now;
			Show($"[host] order {order.Number} closed");
		}

		public void StornoOrder(IOrder order)
		{
			Find(order).Status = OrderStatus.Deleted;
			Show($"[host] order {order.Number} storned");
			Raise(() => _orderStorned.OnNext((order, Terminal.Id, CurrentUser)));
		}

		private T Raise<T>(Func<T> raise)
		{
			try
			{
				return raise();
			}
			catch (Exception e)
			{
				Show(e is PaymentActionFailedException ? $"[error] {e.Message}" : $"[host] plugin error: {e.GetType().Name}: {e.Message}");
				return default;
			}
		}

		private void Raise(Action raise) => Raise(() => { raise(); return true; });

		private void AddPayment(Order order, PaymentType type, decimal sum, string customData, ICredentials credentials)
		{
			if (type.PaymentSystemKey != null && _processors.TryGetValue(type.PaymentSystemKey, out var processor))
				processor.CollectData(order.Id, type.Id, (IUser)credentials, this, this, new PaymentDataContext { CustomData = customData });
			order.Payments.Add(new PaymentItem { Type = type, Sum = sum, AdditionalData = new ExternalPaymentItemAdditionalData { CustomData = customData } });
		}

		private Order Find(IOrder order) => (Order)GetOrderById(order.Id);

		#endregion

		#region IOperationService

		public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
		{
			_pluginButtons.Add(caption, a => callback(a));
			return Disposable.Create(() => _pluginButtons.Remove(caption));
		}

		public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)
		{
			_orderButtons.Add(caption, a => callback(a));
			return Disposable.Create(() => _orderButtons.Remove(caption));
		}

		public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
		{
			_processors.Add(paymentProcessor.PaymentSystemKey, paymentProcessor);
			return Disposable.Create(() => _processors.Remove(paymentProcessor.PaymentSystemKey));
		}

		public void AddNotificationMessage(string message) => Show($"[notification] {message}");

		public void AddWarningMessage(string message) => Show($"[warning] {message}");

		public void AddErrorMessage(string message) => Show($"[error] {message}");

		public ICredentials AuthenticateByPin(string pin) =>
			Users.FirstOrDefault(u => u.Pin == pin) ?? throw new EntityNotFoundException("No user with this PIN");

		public IUser GetUserByCredentials(ICredentials credentials) => (User)credentials;

		public IRestaurant GetHostRestaurant() => Restaurant;

		public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

		public ITerminal GetHostTerminal() => Terminal;

		public IReadOnlyList<IOrder> GetOrders(bool includeDeletedOrders = false, bool includeDeliveryOrders = false) =>
			Orders.Where(o => includeDeletedOrders || o.Status != OrderStatus.Deleted)
				.Where(o => includeDeliveryOrders || !(o is DeliveryOrder)).ToList();

		public IOrder GetOrderById(Guid orderId) =>
			Orders.FirstOrDefault(o => o.Id == orderId) ?? throw new EntityNotFoundException($"Order {orderId} not found");

		public string GetOrderExternalData(IOrder order, string key) =>
			Find(order).ExternalData.TryGetValue(key, out var value) ? value : null;

		public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials)
		{
			if (Find(order).InUse)
				throw new EntityAlreadyInUseException($"Order {order.Number} is in use");
			Find(order).ExternalData[key] = value;
		}

		public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials) => Find(order).ExternalData.Remove(key);

		public IReadOnlyList<IProduct> GetAllProducts() => Products;

		public IReadOnlyList<IProductGroup> GetProductGroups() => Groups;

		public IProduct GetProductById(Guid productId) =>
			Products.FirstOrDefault(p => p.Id == productId) ?? throw new EntityNotFoundException($"Product {productId} not found");

		public IReadOnlyList<IProductGroupModifier> GetGroupModifiers(IProduct product) =>
			Modifiers.TryGetValue(product.Id, out var modifiers) ? modifiers : new List<GroupModifier>();

		public IReadOnlyList<IPaymentType> GetPaymentTypes() => PaymentTypes;

		public string GetPaymentSystemKey(IPaymentType paymentType) => ((PaymentType)paymentType).PaymentSystemKey;

		public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
			Find(order).Payments.RemoveAll(p => p.Id == paymentItem.Id);

		public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => RemovalTypes;

		public void DeleteOrderItem(IOrder order, IOrderItem item, ICredentials credentials) =>
			Find(order).Items.RemoveAll(i => i.Id == item.Id);

		public void DeletePrintedOrderItems(string reason, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items, ICredentials credentials)
		{
			foreach (var item in items)
				((OrderProductItem)item).Deleted = true;
		}

		public IClient GetClientById(Guid clientId) =>
			Clients.FirstOrDefault(c => c.Id == clientId) ?? throw new EntityNotFoundException($"Client {clientId} not found");

		public IReadOnlyList<IClient> SearchClients(ICredentials credentials, string searchString, SearchType searchType, ClientFields searchFields) =>
			Clients.Where(c => searchFields == ClientFields.CardNumber ? c.CardNumber == searchString
				: c.Phones.Any(p => p.Value == searchString)).ToList();

		public IClient CreateClient(Guid id, string displayName, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
		{
			var client = new Client { Id = id, Name = displayName, CardNumber = cardNumber };
			ChangeClientPhones(phones, client, credentials);
			Clients.Add(client);
			return client;
		}

		public void ChangeClientName(string name, IClient client, ICredentials credentials) => ((Client)client).Name = name;

		public void ChangeClientCardNumber(string cardNumber, IClient client, ICredentials credentials) => ((Client)client).CardNumber = cardNumber;

		public void ChangeClientPhones(List<PhoneDto> phones, IClient client, ICredentials credentials) =>
			((Client)client).Phones = (phones ?? new List<PhoneDto>()).Select(p => new Phone { Value = p.PhoneValue, IsMain = p.IsMain }).ToList();

		public void ChangeClientEmails(List<EmailDto> emails, IClient client, ICredentials credentials) =>
			((Client)client).Emails = emails.Select(e => new Phone { Value = e.EmailValue, IsMain = e.IsMain }).ToList();

		public void AddClientToOrder(ICredentials credentials, IOrder order, IClient client)
		{
			if (!Find(order).CustomerIds.Contains(client.Id))
				Find(order).CustomerIds.Add(client.Id);
		}

		public void RemoveOrderClient(ICredentials credentials, IOrder order, IClient client) => Find(order).CustomerIds.Remove(client.Id);

		public IEditSession CreateEditSession() => new EditSession { Host = this };

		public void SubmitChanges(ICredentials credentials, IEditSession editSession)
		{
			foreach (var change in ((EditSession)editSession).Changes)
				change(credentials);
		}

		#endregion

		#region INotificationService

		public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;
		public IObservable<(IOrder order, Guid pointOfSaleId, IUser user)> OrderStorned => _orderStorned;
		public IObservable<(IOrder order, IUser user, IOperationService os, IViewManager vm)> BeforeOrderBill => _beforeOrderBill;
		public IResultNotification<Guid, BillCheque> BillChequePrinting => _billChequePrinting;
		public IObservable<(IOrder order, IUser user)> OrderBillCancelled => _orderBillCancelled;
		public IObservable<(IOrder order, IOperationService os, IViewManager vm)> BeforeDoCheque => _beforeDoCheque;
		public IResultNotification<(string Barcode, IOrder Order, IOperationService OperationService, IViewManager ViewManager), bool> OrderEditBarcodeScanned => _barcodeScanned;

		#endregion

		#region IViewManager, IIntegrationService

		/// <summary>
		/// iikoFront asks the cashier. This stub takes the next entry from Answers instead, and
		/// with none queued the popup counts as "no".
		/// </summary>
		public bool ShowYesNoPopup(string title, string message)
		{
			var answer = Answers.Count > 0 ? Answers.Dequeue() : "no";
			Show($"[popup] {title}: {message} -> {answer}");
			return answer == "yes";
		}

		/// <summary>
		/// iikoFront asks the cashier for a PIN. This stub returns the next queued answer, or null,
		/// as if cancelled, when none is queued.
		/// </summary>
		public string ShowPinPopup(string title)
		{
			var answer = Answers.Count > 0 ? Answers.Dequeue() : null;
			Show($"[popup] {title} -> {(answer == null ? "cancelled" : new string('*', answer.Length))}");
			return answer;
		}

		/// <summary>
		/// Returns just the folder given to the constructor, not a folder chosen by iikoFront.
		/// </summary>
		public string GetConfigsDirectoryPath() => ConfigFolder;

		#endregion
	}
}
