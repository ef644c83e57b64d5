// The host's part: creates the iikoFront stand-in and the SailPlay store, loads the plugin through its entry class
// and plays the actions read from standard input, one a line, printing what the host shows. The working folder is
// the host's config folder. Actions: see README.md.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Clients.SailPlay;
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;

// FrontHost's constructor puts itself into the API's PluginContext, so it must exist before
// "start" creates the plugin. Its config folder is the working folder, where "config" writes
// sailplay_plugin_config.json by a relative path.
var host = new FrontHost(Environment.CurrentDirectory);
SailPlayPlugin plugin = null;
// The current order, set by "order" or "use". Show and every order action need one to be set.
Order order = null;
string line;

// Nothing in this loop catches exceptions, so a malformed line ends the run. Examples are a
// missing argument, a number that does not parse, or an unknown product or payment type.
while ((line = Console.ReadLine()) != null)
{
	line = line.Trim();
	if (line.Length == 0 || line.StartsWith("#"))
		continue;
	Console.WriteLine($"> {line}");
	// The first word names the action and the remainder holds its arguments, split on single
	// spaces. Opt gives null for a missing word or "-". Tail joins everything from a position on,
	// so names may hold spaces: "user 1234 admin Anna Lee" gives PIN 1234, admin rights and the
	// name "Anna Lee".
	var parts = line.Split(new[] { ' ' }, 2);
	var rest = parts.Length > 1 ? parts[1] : string.Empty;
	var words = rest.Split(' ');
	string Opt(int i) => words.Length > i && words[i] != "-" ? words[i] : null;
	string Tail(int i) => string.Join(" ", words.Skip(i));

	switch (parts[0])
	{
		case "user": host.Users.Add(new User { Pin = words[0], IsAdmin = Opt(1) == "admin", Name = Tail(2) }); break;
		case "payment-type": host.PaymentTypes.Add(new PaymentType { Kind = (PaymentTypeKind)Enum.Parse(typeof(PaymentTypeKind), words[0]), PaymentSystemKey = Opt(1), Name = Tail(2) }); break;
		// A parent is looked up among groups added earlier, so it must come first in the input. An
		// unknown parent, or "-", leaves the group at the top level.
		case "group": host.Groups.Add(new ProductGroup { Number = words[0], Parent = host.Groups.FirstOrDefault(g => g.Number == Opt(1)), Name = Tail(2) }); break;
		case "product":
			// Words 0 to 3 are required. The product is active only when word 3 is "yes".
			host.Products.Add(new Product
			{
				Number = words[0], Price = decimal.Parse(words[1]), Parent = host.Groups.FirstOrDefault(g => g.Number == Opt(2)),
				IsActive = words[3] == "yes", Name = Tail(4)
			});
			break;
		case "sp-user":
			SailPlayStore.Users.Add(new StoreUser
			{
				Phone = Opt(0), OriginUserId = Opt(1), Points = decimal.Parse(words[2]), FirstName = Opt(3),
				Tags = Opt(4)?.Split(',').ToList() ?? new System.Collections.Generic.List<string>(), Email = Opt(5)
			});
			break;
		case "sp-tags": SailPlayStore.TagCategories[words[0]] = words[1].Split(',').ToList(); break;
		// The promocode stays applicable unless its fourth word is exactly "no", so leaving that
		// word out keeps it applicable.
		case "sp-promocode": SailPlayStore.Promocodes.Add(new StorePromocode { Number = words[0], Percent = decimal.Parse(words[1]), Owner = Opt(2), Applicable = Opt(3) != "no" }); break;
		case "sp-offline": SailPlayStore.Offline = words[0] == "yes"; break;
		case "config": File.WriteAllText("sailplay_plugin_config.json", rest); break;
		case "start":
			// Constructing SailPlayPlugin is what loads it. The printed buttons and payment
			// systems are the ones the host collected while the constructor ran.
			plugin = new SailPlayPlugin();
			Console.WriteLine($"  plugins menu: {string.Join(", ", host.PluginMenuButtons)}; order screen: {string.Join(", ", host.OrderScreenButtons)}; payment systems: {string.Join(", ", host.PaymentSystems)}");
			break;
		case "stop": plugin?.Dispose(); plugin = null; break;
		case "order": order = host.CreateOrder(Opt(0) == "delivery", Opt(1)); Show(); break;
		// Orders are numbered from 1 in creation order, so "use 2" picks the second order created.
		case "use": order = host.Orders[int.Parse(words[0]) - 1]; break;
		case "add": host.AddProduct(order, words[0], words.Length > 1 ? decimal.Parse(words[1]) : 1); break;
		// Writes straight into the dictionary, skipping the InUse check that AddOrderExternalData
		// applies to the plugin's own writes.
		case "data": order.ExternalData[words[0]] = Tail(1); break;
		case "lock": order.InUse = words[0] == "yes"; break;
		case "scan": Console.WriteLine($"handled by the plugin: {host.ScanBarcode(order, rest)}"); break;
		case "menu": host.PressPluginButton(rest); break;
		case "button": host.PressOrderButton(order, rest); break;
		case "pay": host.NavigateToPayment(order); break;
		case "bill": host.PrintBill(order); break;
		case "cancel-bill": host.CancelBill(order); break;
		case "pay-by-hand": host.AddPaymentByHand(order, Tail(1), decimal.Parse(words[0])); break;
		case "close": host.CloseOrder(order); break;
		case "storno": host.StornoOrder(order); break;
		case "points":
			// What the cashier does on the loyalty screen, which can't open here: the points to write off.
			Autofac.ResolutionExtensions.Resolve<Plugin.App.Interfaces.ILoyaltySailPlayService>(Plugin.Sdk.Wpf.PluginContext.Container).AddProvisionalPoints(decimal.Parse(rest), order);
			break;
		// Answers are used one per popup, in order.
		case "answer": host.Answers.Enqueue(rest); break;
		case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest))); break;
		case "show": Show(); break;
		case "store": ShowStore(); break;
		default: Console.WriteLine($"unknown action {parts[0]}"); break;
	}
}

// At the end of input, a plugin still running is disposed, releasing its container and payment
// system registrations.
plugin?.Dispose();

void Show()
{
	Console.WriteLine($"  order {order.Number} [{order.Status}]{(order is DeliveryOrder d ? $" delivery from {d.OriginName ?? "no source"}" : "")}, sum {order.ResultSum}");
	foreach (var item in order.Items.Where(i => !i.Deleted))
		Console.WriteLine($"    item: {item}");
	foreach (var payment in order.Payments)
		Console.WriteLine($"    payment: {payment}");
	// Guests are looked up by id in host.Clients. First throws if the order holds an id that no
	// client has.
	foreach (var client in order.CustomerIds.Select(id => host.Clients.First(c => c.Id == id)))
		Console.WriteLine($"    guest: {client.Name}, card {client.CardNumber}, phone {client.Phones.FirstOrDefault()?.Value}, e-mail {client.Emails.FirstOrDefault()?.Value}");
	foreach (var data in order.ExternalData)
		Console.WriteLine($"    data: {data.Key} = {System.Text.RegularExpressions.Regex.Replace(data.Value, @"\s+", " ")}");
}

void ShowStore()
{
	// Reads the store under SailPlayStore.Sync, so code that changes the store under the same lock
	// cannot do so mid-listing.
	lock (SailPlayStore.Sync)
	{
		foreach (var user in SailPlayStore.Users)
			Console.WriteLine($"  SailPlay user {user.Phone} {user.OriginUserId}: {user.Points} points, tags {string.Join(",", user.Tags)}, checked in {user.CheckedIn}");
		foreach (var purchase in SailPlayStore.Purchases)
			Console.WriteLine($"  SailPlay purchase {purchase.OrderNum}: {purchase.Price}, points +{purchase.PointsAccrued} -{purchase.PointsSpent}");
		foreach (var item in SailPlayStore.Categories.Concat(SailPlayStore.Products))
			Console.WriteLine($"  SailPlay basket {item.Sku} {item.Name} in {item.ParentSku}");
	}
}
