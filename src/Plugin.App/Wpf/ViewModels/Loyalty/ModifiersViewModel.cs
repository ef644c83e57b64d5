/*
 * Lets the user tick modifiers for a product and then adds the product with them to an order. The
 * constructor turns every modifier group into one flat list of SelectableModifier rows for the
 * view to bind to. AddProductCommand runs AddProduct, which looks up the product and order by id
 * through the item's operation service. It then adds one unit of the product for the order's first
 * guest and attaches each ticked modifier, all in one edit session, before submitting and
 * navigating back. Exceptions from the command are logged.
 */
using Plugin.App.Models.SailPlay;
using ReactiveUI;
using Serilog;
using Resto.Front.Api.Data.Assortment;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
	/// <summary>
	/// Выбор модификаторов блюда перед добавлением в заказ
	/// </summary>
	public class ModifiersViewModel : ReactiveObject, IRoutableViewModel
	{
		/// <summary>
		/// Модификатор из группы и выбран ли он
		/// </summary>
		public class SelectableModifier
		{
			/// <summary>
			/// Passed as the group argument when this modifier is added to the order item.
			/// </summary>
			public IProductGroupModifier Group { get; set; }

			public IProduct Modifier { get; set; }

			public bool IsChecked { get; set; }
		}

		private readonly ILogger _logger;
		private readonly AddProductItem _product;

		public List<SelectableModifier> Modifiers { get; }

		public string ProductName => _product.Name;

		public string UrlPathSegment { get; } = "ModifiersView";

		public IScreen HostScreen { get; }

		public ReactiveCommand<Unit, Unit> AddProductCommand { get; }

		public ModifiersViewModel(ILogger logger, AddProductItem product, IReadOnlyList<IProductGroupModifier> modifiers, IScreen screen)
		{
			_logger = logger;
			_product = product;
			HostScreen = screen;
			// One row per item of each group, in group order, and every row starts unticked. An
			// item listed in two groups gives two rows, each with its own group.
			Modifiers = modifiers.SelectMany(group => group.Items.Select(item => new SelectableModifier { Group = group, Modifier = item })).ToList();
			AddProductCommand = ReactiveCommand.Create(AddProduct);
			AddProductCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
		}

		/// <summary>
		/// Добавляет блюдо с выбранными модификаторами в заказ и возвращает на экран лояльности
		/// </summary>
		public void AddProduct()
		{
			var operationService = _product.OperationService;
			var product = operationService.GetProductById(_product.Id);
			var order = operationService.GetOrderById(_product.Order.Id);
			var editSession = operationService.CreateEditSession();
			// Quantity 1. The returned item is the parent that each ticked modifier below is
			// attached to.
			var item = editSession.AddOrderProductItem(1, product, order, order.Guests.FirstOrDefault());

			foreach (var modifier in Modifiers.Where(modifier => modifier.IsChecked))
			{
				editSession.AddOrderProductModifier(1, modifier.Modifier, order, item, modifier.Group);
			}

			// Nothing reaches the order before this submit. If it throws, the notification and
			// navigation below do not run, and the command logs the exception.
			operationService.SubmitChanges(_product.Credentials, editSession);
			operationService.AddNotificationMessage($"Блюдо '{product.Name}' было добавлено.");
			// Execute returns an observable; the Subscribe is what makes the navigation run.
			HostScreen.Router.NavigateBack.Execute().Subscribe();
		}
	}
}
