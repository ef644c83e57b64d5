// Stand-in for the maker's plugin SDK (Plugin.Sdk): the attribute, interfaces, configuration services and
// helpers this plugin calls. The configuration services read and write their files in the host's config folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Xml.Serialization;
using LazyCache;
using Newtonsoft.Json;
using Plugin.Sdk.Models;
using Resto.Front.Api.Data.Assortment;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace Plugin.Sdk.Attributes
{
	/// <summary>The plugin's start creates an instance of each class marked with it.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class PrecreationAttribute : Attribute { }
}

namespace Plugin.Sdk.Interfaces
{
	/// <summary>A class that subscribes to the host's notifications for the plugin's lifetime.</summary>
	public interface IEventsHandler : IDisposable { }

	public interface IGeneralConstantsService
	{
		string IikoUserPin { get; }
		string ComponentKey { get; }
	}
}

namespace Plugin.Sdk.Models
{
	/// <summary>Facts about the terminal the plugin runs on.</summary>
	public class GeneralTerminalInfo
	{
		public string ConfigsDirectory { get; } = Resto.Front.Api.PluginContext.Integration.GetConfigsDirectoryPath();
	}
}

namespace Plugin.Sdk.Services
{
	/// <summary>A configuration kept as an XML file in the terminal's config folder.</summary>
	public abstract class ConfigurationService<T> where T : class
	{
		private readonly GeneralTerminalInfo _terminalInfo;
		private T _config;

		protected ConfigurationService(GeneralTerminalInfo terminalInfo, IAppCache appCache, ILogger logger)
		{
			_terminalInfo = terminalInfo;
			Logger = logger;
		}

		protected ILogger Logger { get; }

		/// <summary>The file the configuration starts from while its own file does not exist.</summary>
		protected abstract string BaseConfigFileName { get; }

		protected abstract string ConfigFileName { get; }

		protected abstract T GetDefaultConfig();

		/// <summary>The configuration last loaded or saved; loaded on first use.</summary>
		public T Get()
		{
			lock (this)
				return _config ?? Load();
		}

		/// <summary>Reads the configuration file, else the base one, else takes the defaults.</summary>
		public virtual T Load()
		{
			var config = Read(ConfigFileName) ?? Read(BaseConfigFileName) ?? GetDefaultConfig();
			lock (this)
				_config = config;
			return config;
		}

		public virtual void Save(T config)
		{
			Directory.CreateDirectory(_terminalInfo.ConfigsDirectory);
			using (var writer = new StreamWriter(Path.Combine(_terminalInfo.ConfigsDirectory, ConfigFileName)))
				Serialize(writer, config);
			lock (this)
				_config = config;
			Logger.Information("Configuration {File} saved", ConfigFileName);
		}

		protected virtual void Serialize(TextWriter writer, T config) => new XmlSerializer(typeof(T)).Serialize(writer, config);

		protected virtual T Deserialize(TextReader reader) => (T)new XmlSerializer(typeof(T)).Deserialize(reader);

		private T Read(string fileName)
		{
			var path = Path.Combine(_terminalInfo.ConfigsDirectory, fileName);
			if (!File.Exists(path))
				return null;
			try
			{
				using (var reader = new StreamReader(path))
					return Deserialize(reader);
			}
			catch (Exception e)
			{
				Logger.Error(e, "Failed to read configuration {File}", path);
				return null;
			}
		}
	}

	/// <summary>A configuration the terminal service hands out, kept as a JSON file in the config folder; Changed tells each save.</summary>
	public abstract class RemoteConfigurationService<T> : ConfigurationService<T> where T : class
	{
		private readonly Subject<T> _changed = new Subject<T>();

		protected RemoteConfigurationService(ITerminalService terminalService, GeneralTerminalInfo terminalInfo, IAppCache appCache, ILogger logger)
			: base(terminalInfo, appCache, logger)
		{
		}

		public IObservable<T> Changed => _changed;

		public override void Save(T config)
		{
			base.Save(config);
			_changed.OnNext(config);
		}

		protected override void Serialize(TextWriter writer, T config) => writer.Write(JsonConvert.SerializeObject(config, Formatting.Indented));

		protected override T Deserialize(TextReader reader) => JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
	}
}

namespace Plugin.Sdk.Extensions
{
	public static class JsonExtensions
	{
		public static string ToJson(this object value, Formatting formatting = Formatting.None) => JsonConvert.SerializeObject(value, formatting);

		public static T GetObjectFromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
	}
}

namespace Plugin.Sdk.Utils
{
	/// <summary>The menu's tree: a product's or group's parent group and a group's children, null where there are none.</summary>
	public static class AssortmentExtensions
	{
		public static IProductGroup TryGetParent(this IProduct product) => product?.Parent;

		public static IProductGroup TryGetParent(this IProductGroup group) => group?.Parent;

		public static IEnumerable<IProduct> TryGetChildProducts(this IProductGroup group) =>
			Resto.Front.Api.PluginContext.Operations.GetAllProducts().Where(p => p.Parent?.Id == group.Id).ToList();

		public static IEnumerable<IProductGroup> TryGetChildGroups(this IProductGroup group) =>
			Resto.Front.Api.PluginContext.Operations.GetProductGroups().Where(g => g.Parent?.Id == group.Id).ToList();
	}
}
