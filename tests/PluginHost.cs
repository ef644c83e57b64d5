/*
 * Fixtures shared by all test classes: a router screen for ReactiveUI view models, and PluginHost.
 * PluginHost resets the static SailPlayStore, writes a config into a new temp folder, fills
 * FrontHost with users, payment types and products, and then creates SailPlayPlugin. The store and
 * the plugin container are both static, so the tests keep one PluginHost alive at a time. Each
 * test disposes its host, which restores the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autofac;
using Autofac.Core;
using ReactiveUI;
using Resto.Front.Api.Data.Orders;
using Clients.SailPlay;
using Plugin.App;
using Resto.Front.Api;
using Order = Resto.Front.Api.Order;
using Resto.Front.Api.Data.Payments;

namespace Plugin.Tests
{
	public sealed class Screen : IScreen
	{
		public RoutingState Router { get; } = new RoutingState();
	}

	/// <summary>A fresh host stand-in and SailPlay store with the plugin started in them, as iikoFront starts it.</summary>
	public sealed class PluginHost : IDisposable
	{
		/// <summary>
		/// The default config points at port 1 on the loopback address, which the diagnostics test
		/// replaces with a live port. Other tests add settings by cutting off the closing brace and
		/// appending fields.
		/// </summary>
		public const string Config = "{\"FirstSailPlayAccount\":{\"Server\":\"https://127.0.0.1:1\",\"PinCode\":\"1111\",\"StoreDepartmentId\":\"1\",\"StoreDepartmentKey\":\"key\"},\"IsBonusesUse\":true}";

		/// <summary>
		/// Holds the console writer in place at construction, which Dispose puts back.
		/// </summary>
		private readonly TextWriter _console = Console.Out;

		public PluginHost(string config = Config)
		{
			// Output is redirected first, so lines written during setup and during plugin start
			// also land in Log.
			Console.SetOut(Log);
			// The store is static and shared by every test, so it is reset before this test's data
			// is added.
			SailPlayStore.Reset();
			Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			File.WriteAllText(Path.Combine(Folder, "sailplay_plugin_config.json"), config);
			Host = new FrontHost(Folder);
			// The USER_PIN user is the one the plugin-user diagnostic looks for. The admin with
			// pin 9999 is the one the nomenclature test enters.
			Host.Users.Add(new User { Name = "Плагин", Pin = "USER_PIN" });
			Host.Users.Add(new User { Name = "Админ", Pin = "9999", IsAdmin = true });
			Host.PaymentTypes.Add(new PaymentType { Name = "Наличные", Kind = PaymentTypeKind.Cash });
			// The discount and points payments in the tests appear under these two external types.
			Host.PaymentTypes.Add(new PaymentType { Name = "Discount (SailPlay)", Kind = PaymentTypeKind.External, PaymentSystemKey = "sp_discount" });
			Host.PaymentTypes.Add(new PaymentType { Name = "SailPlay", Kind = PaymentTypeKind.External, PaymentSystemKey = "sp_points" });
			Host.Products.Add(new Product { Name = "Бургер", Number = "1001", Price = 350 });
			// The pre-bill test expects the plugin to remove this product's number from hall
			// orders.
			Host.Products.Add(new Product { Name = "Комментарий гостя", Number = "13579024680135790123" });
			SailPlayStore.TagCategories["Visible"] = new List<string> { "vip" };
			SailPlayStore.TagCategories["Manual"] = new List<string> { "birthday" };
			// OriginUserId equals the card number of the client that Order adds, which ties the
			// order's customer to this store guest.
			SailPlayStore.Users.Add(new StoreUser { Phone = "79001234567", OriginUserId = "1234567890", FirstName = "Иван", Points = 500, Tags = new List<string> { "vip" } });
			SailPlayStore.Promocodes.Add(new StorePromocode { Number = "SALE10", Percent = 10 });
			// The plugin is created last, after the config file, the host data and the store data
			// exist.
			Plugin = new SailPlayPlugin();
		}

		/// <summary>What the plugin logged and the host printed.</summary>
		public StringWriter Log { get; } = new StringWriter();

		public string Folder { get; }

		public FrontHost Host { get; }

		public SailPlayPlugin Plugin { get; }

		/// <summary>A new order of two burgers, with the SailPlay guest's iiko client when withGuest.</summary>
		public Order Order(bool withGuest = true, bool delivery = false)
		{
			var order = Host.CreateOrder(delivery);
			Host.AddProduct(order, "1001", 2);
			if (withGuest)
			{
				// The card number matches the store user's OriginUserId, which links the order to
				// the SailPlay guest with 500 points.
				var client = new Client { Name = "Иван", CardNumber = "1234567890" };
				Host.Clients.Add(client);
				order.CustomerIds.Add(client.Id);
			}
			return order;
		}

		/// <summary>A view model as the plugin's windows get it, on a router screen of its own.</summary>
		public T ViewModel<T>(IOrder order, params Parameter[] parameters) => Sdk.Wpf.PluginContext.Container.Resolve<T>(parameters.Concat(new Parameter[]
		{
			new TypedParameter(typeof(IOrder), order), new NamedParameter("viewManager", Host), new NamedParameter("operationService", Host),
			new TypedParameter(typeof(IScreen), Screen)
		}));

		public RoutingState Router => Screen.Router;

		public Screen Screen { get; } = new Screen();

		/// <summary>
		/// Resolves from the same static container as ViewModel, with no extra parameters.
		/// </summary>
		public T Resolve<T>() => Sdk.Wpf.PluginContext.Container.Resolve<T>();

		public void Dispose()
		{
			// The plugin is disposed before the console is restored, so its shutdown output still
			// goes to Log.
			Plugin.Dispose();
			Console.SetOut(_console);
		}
	}
}
