/*
 * Edits the rules that decide which orders are sent to SailPlay: hall orders, delivery orders,
 * deliveries without a source, and a list of delivery sources. The constructor copies the stored
 * rule into bindable properties, joining the sources into one comma-separated string. SaveCommand
 * writes the properties back into the configuration returned by Load, saves it and closes the
 * window. CloseCommand closes the window without saving. Exceptions from SaveCommand are logged.
 */
using Plugin.App.Models.Configs;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Linq;
using System.Reactive;

namespace Plugin.App.Wpf.ViewModels
{
	/// <summary>
	/// Правила отправки заказов в SailPlay
	/// </summary>
	public class OrderSendParametersViewModel : ReactiveObject, IRoutableViewModel
	{
		private readonly ILogger _logger;
		private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

		[Reactive]
		public bool SendingHallOrders { get; set; }

		[Reactive]
		public bool SendingDeliveryOrders { get; set; }

		[Reactive]
		public bool SendingDeliveryWithoutSource { get; set; }

		/// <summary>
		/// Источники заказов доставки через запятую
		/// </summary>
		[Reactive]
		public string SourcesForSendig { get; set; }

		public string UrlPathSegment { get; } = "OrderSendParametersView";

		public IScreen HostScreen { get; }

		public IViewManager ViewManager { get; }

		public ReactiveCommand<Unit, Unit> SaveCommand { get; }

		public ReactiveCommand<Unit, Unit> CloseCommand { get; }

		public OrderSendParametersViewModel(ILogger logger, RemoteConfigurationService<SailPlayPluginConfig> configurationService, IViewManager viewManager, IScreen screen)
		{
			_logger = logger;
			_configurationService = configurationService;
			ViewManager = viewManager;
			HostScreen = screen;

			var rule = _configurationService.Get().OrderHandlingRule;
			SendingHallOrders = rule.SendingHallOrders;
			SendingDeliveryOrders = rule.SendingDeliveryOrders;
			SendingDeliveryWithoutSource = rule.SendingDeliveryWithoutSource;
			// Joined with a bare comma, so ["a", "b"] shows as "a,b". Save reverses this by
			// splitting on commas.
			SourcesForSendig = string.Join(",", rule.SourcesForSendig);

			SaveCommand = ReactiveCommand.Create(() =>
			{
				Save();
				CloseWindow();
			});
			CloseCommand = ReactiveCommand.Create(CloseWindow);
			SaveCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
		}

		/// <summary>
		/// Сохраняет правила в конфигурацию плагина
		/// </summary>
		public void Save()
		{
			var config = _configurationService.Load();
			config.OrderHandlingRule.SendingHallOrders = SendingHallOrders;
			config.OrderHandlingRule.SendingDeliveryOrders = SendingDeliveryOrders;
			config.OrderHandlingRule.SendingDeliveryWithoutSource = SendingDeliveryWithoutSource;
			// Null counts as an empty list. Example: "a, b,,c" gives a, b and c, because the empty
			// piece between the two commas is dropped and the others are trimmed.
			config.OrderHandlingRule.SourcesForSendig = (SourcesForSendig ?? string.Empty)
				.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(source => source.Trim()).ToList();
			// Only the four rule values are changed; the rest of the loaded configuration is saved
			// as it was loaded.
			_configurationService.Save(config);
		}

		/// <summary>
		/// Requires HostScreen to be an AppRouterScreen. Any other host makes the cast give null,
		/// and this throws.
		/// </summary>
		private void CloseWindow()
		{
			(HostScreen as AppRouterScreen).View.Close();
		}
	}
}
