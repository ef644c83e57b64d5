using System;
using System.IO;
using Clients.SailPlay;
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;

namespace Plugin.Tests
{
	/// <summary>A fresh host stand-in and SailPlay store with the plugin started in them, as iikoFront starts it.</summary>
	public sealed class PluginHost : IDisposable
	{
		public const string Config = "{\"FirstSailPlayAccount\":{\"Server\":\"https://127.0.0.1:1\",\"PinCode\":\"1111\",\"StoreDepartmentId\":\"1\",\"StoreDepartmentKey\":\"key\"}}";

		public PluginHost(string config = Config)
		{
			SailPlayStore.Reset();
			Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			File.WriteAllText(Path.Combine(Folder, "sailplay_plugin_config.json"), config);
			Host = new FrontHost(Folder) { Output = _ => { } };
			Host.Users.Add(new User { Name = "Плагин", Pin = "USER_PIN" });
			Host.Users.Add(new User { Name = "Админ", Pin = "9999", IsAdmin = true });
			Host.PaymentTypes.Add(new PaymentType { Name = "Наличные", Kind = PaymentTypeKind.Cash });
			Host.PaymentTypes.Add(new PaymentType { Name = "Discount (SailPlay)", Kind = PaymentTypeKind.External, PaymentSystemKey = "sp_discount" });
			Host.PaymentTypes.Add(new PaymentType { Name = "SailPlay", Kind = PaymentTypeKind.External, PaymentSystemKey = "sp_points" });
			Plugin = new SailPlayPlugin();
		}

		public string Folder { get; }

		public FrontHost Host { get; }

		public SailPlayPlugin Plugin { get; }

		public T Resolve<T>() => Autofac.ResolutionExtensions.Resolve<T>(Sdk.Wpf.PluginContext.Container);

		public void Dispose() => Plugin.Dispose();
	}
}
