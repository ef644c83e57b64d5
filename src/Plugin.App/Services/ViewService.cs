/*
 * Opens the plugin's WPF screens. The constructor maps each view model to its view in Splat's
 * locator. Each Show method then builds Autofac parameters for the view model's constructor. The
 * view model opens in a dialog through the dialog service, or, when a ReactiveUI screen is given,
 * is resolved from the plugin container and pushed onto that screen's router.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Core;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.SailPlay;
using Plugin.App.Wpf.ViewModels;
using Plugin.App.Wpf.ViewModels.Loyalty;
using Plugin.App.Wpf.Views;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Splat;

namespace Plugin.App.Services
{
    /// <inheritdoc cref="IViewService" />
    public sealed class ViewService : IViewService
    {
        private readonly IDialogService _dialogService;

        /// <summary>
        /// ViewService is a single instance, so these mappings are made once, when it is first
        /// resolved. Each mapping returns a new view per lookup, and views for these view models
        /// cannot be found before then.
        /// </summary>
        public ViewService(IDialogService dialogService)
        {
            _dialogService = dialogService;

            Locator.CurrentMutable.Register(() => new SailPlayConfiguratorView(), typeof(IViewFor<SailPlayConfiguratorViewModel>));
            Locator.CurrentMutable.Register(() => new OrderSendParametersView(), typeof(IViewFor<OrderSendParametersViewModel>));
            Locator.CurrentMutable.Register(() => new ActionChoiceView(), typeof(IViewFor<ActionChoiceViewModel>));
            Locator.CurrentMutable.Register(() => new LoyaltyView(), typeof(IViewFor<LoyaltyViewModel>));
            Locator.CurrentMutable.Register(() => new AnonymousPromocodeView(), typeof(IViewFor<AnonymousPromocodeViewModel>));
            Locator.CurrentMutable.Register(() => new TagsEditView(), typeof(IViewFor<TagsEditViewModel>));
            Locator.CurrentMutable.Register(() => new ModifiersView(), typeof(IViewFor<ModifiersViewModel>));
        }

        /// <inheritdoc />
        public void ShowSailPlayConfigurator(IViewManager viewManager)
        {
            // The named parameter fills the view model's constructor argument called viewManager.
            _dialogService.ShowDialog<SailPlayConfiguratorViewModel>(ProcessAttachingType.AsynchronousWithClosingLogic, "Конфигурация SailPlay",
                new NamedParameter("viewManager", viewManager));
        }

        /// <inheritdoc />
        public void ShowActionChoiceDialog(IViewManager viewManager, IOperationService operationService, IOrder order)
        {
            _dialogService.ShowDialog<ActionChoiceViewModel>(ProcessAttachingType.AsynchronousWithClosingLogic, "Лояльность SailPlay",
                OrderParameters(order, viewManager, operationService));
        }

        /// <inheritdoc />
        public void ShowOrNavigateToLoyalty(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions windowOptions)
        {
            // The loyalty screen alone also receives the window options, appended to the shared
            // order parameters.
            ShowOrNavigate<LoyaltyViewModel>(screen, "Лояльность SailPlay",
                OrderParameters(order, viewManager, operationService).Append(new TypedParameter(typeof(WindowOptions), windowOptions)).ToArray());
        }

        /// <inheritdoc />
        public void ShowOrNavigateToAnonymousPromocode(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions windowOptions)
        {
            ShowOrNavigate<AnonymousPromocodeViewModel>(screen, "Промокоды SailPlay", OrderParameters(order, viewManager, operationService));
        }

        /// <inheritdoc />
        public List<TagModel> ShowTagsEditDialog(IViewManager viewManager, string phone, string card)
        {
            // The callback stores the tags the dialog reports. The method returns whatever was
            // stored by the time ShowDialog returns, or null if the callback never ran.
            List<TagModel> manualTags = null;
            _dialogService.ShowDialog<TagsEditViewModel>(ProcessAttachingType.AsynchronousWithClosingLogic, "Теги гостя",
                new NamedParameter("phone", phone), new NamedParameter("card", card),
                new TypedParameter(typeof(Action<List<TagModel>>), (Action<List<TagModel>>)(tags => manualTags = tags)));
            return manualTags;
        }

        /// <inheritdoc />
        public void NavigateToModifyChangeDialog(IScreen screen, AddProductItem product, IReadOnlyList<IProductGroupModifier> modifiers)
        {
            ShowOrNavigate<ModifiersViewModel>(screen, "Модификаторы",
                new TypedParameter(typeof(AddProductItem), product), new TypedParameter(typeof(IReadOnlyList<IProductGroupModifier>), modifiers));
        }

        /// <summary>
        /// The parameters every order screen shares: the order matched by type, and viewManager and
        /// operationService matched by name.
        /// </summary>
        private static Parameter[] OrderParameters(IOrder order, IViewManager viewManager, IOperationService operationService)
        {
            return new Parameter[]
            {
                new TypedParameter(typeof(IOrder), order), new NamedParameter("viewManager", viewManager), new NamedParameter("operationService", operationService)
            };
        }

        /// <summary>
        /// Переходит к экрану в роутере screen, либо открывает его в новом окне, если экрана нет
        /// </summary>
        private void ShowOrNavigate<TViewModel>(IScreen screen, string title, params Parameter[] parameters) where TViewModel : IRoutableViewModel
        {
            // Without a router, the screen opens in its own dialog window instead.
            if (screen is null)
            {
                _dialogService.ShowDialog<TViewModel>(ProcessAttachingType.AsynchronousWithClosingLogic, title, parameters);
                return;
            }

            // Adds the screen as a typed parameter so the view model can navigate back. Execute
            // returns a cold observable, and Subscribe is what actually runs the navigation.
            var viewModel = Plugin.Sdk.Wpf.PluginContext.Container.Resolve<TViewModel>(parameters.Append(new TypedParameter(typeof(IScreen), screen)));
            screen.Router.Navigate.Execute(viewModel).Subscribe();
        }
    }
}
