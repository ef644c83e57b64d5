using System.Collections.Generic;
using Plugin.App.Models;
using Plugin.App.Models.SailPlay;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces
{
	/// <summary>
	/// Окна и экраны плагина
	/// </summary>
	public interface IViewService
	{
		/// <summary>
		/// Выбор действия: гость по телефону или карте, либо промокод
		/// </summary>
		void ShowActionChoiceDialog(IViewManager viewManager, IOperationService operationService, IOrder order);

		/// <summary>
		/// Экран лояльности гостя заказа: в роутере экрана, либо в новом окне, если экрана нет
		/// </summary>
		void ShowOrNavigateToLoyalty(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions windowOptions);

		/// <summary>
		/// Экран промокодов заказа без гостя
		/// </summary>
		void ShowOrNavigateToAnonymousPromocode(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions windowOptions);

		/// <summary>
		/// Редактирование ручных тегов гостя
		/// </summary>
		/// <returns>Ручные теги гостя после сохранения; null при отмене</returns>
		List<TagModel> ShowTagsEditDialog(IViewManager viewManager, string phone, string card);

		/// <summary>
		/// Выбор модификаторов блюда перед добавлением в заказ
		/// </summary>
		void NavigateToModifyChangeDialog(IScreen screen, AddProductItem product, IReadOnlyList<IProductGroupModifier> modifiers);

		/// <summary>
		/// Конфигуратор плагина
		/// </summary>
		void ShowSailPlayConfigurator(IViewManager viewManager);
	}
}
