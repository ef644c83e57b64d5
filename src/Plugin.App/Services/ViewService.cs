using System;
using System.Collections.Generic;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.SailPlay;
using Plugin.App.Wpf.ViewModels;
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

        public ViewService(IDialogService dialogService)
        {
            _dialogService = dialogService;

            Locator.CurrentMutable.Register(() => new SailPlayConfiguratorView(), typeof(IViewFor<SailPlayConfiguratorViewModel>));
            Locator.CurrentMutable.Register(() => new OrderSendParametersView(), typeof(IViewFor<OrderSendParametersViewModel>));
        }

        /// <inheritdoc />
        public void ShowSailPlayConfigurator(IViewManager viewManager)
        {
            _dialogService.ShowDialog<SailPlayConfiguratorViewModel>(ProcessAttachingType.AsynchronousWithClosingLogic, "Конфигурация SailPlay",
                new NamedParameter("viewManager", viewManager));
        }

        // The loyalty screens are not written yet.
        public void ShowActionChoiceDialog(IViewManager viewManager, IOperationService operationService, IOrder order) => throw new NotImplementedException();

        public void ShowOrNavigateToLoyalty(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions windowOptions) => throw new NotImplementedException();

        public void ShowOrNavigateToAnonymousPromocode(IScreen screen, IOrder order, IViewManager viewManager, IOperationService operationService, WindowOptions windowOptions) => throw new NotImplementedException();

        public List<TagModel> ShowTagsEditDialog(IViewManager viewManager, string phone, string card) => throw new NotImplementedException();

        public void NavigateToModifyChangeDialog(IScreen screen, AddProductItem product, IReadOnlyList<IProductGroupModifier> modifiers) => throw new NotImplementedException();
    }
}
