/*
 * A button that adds a recommended product to its order. The view creates its view model with the
 * product item. The command runs AddProductToOrder on a task, which moves back to the screen's
 * dispatcher. A product with group modifiers opens the modifier dialog instead; otherwise one unit
 * is added for the first guest through an edit session and a notification is shown, and any
 * failure shows an error message.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Autofac;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Wpf;
using Plugin.Sdk.Wpf.ViewModels;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;

namespace Plugin.App.Wpf.Controls
{
    public class AddProductButtonViewModel : ReactiveObject, IDisposable
    {
        /// <summary>
        /// Holds the ThrownExceptions subscription, which Dispose releases.
        /// </summary>
        private readonly CompositeDisposable _disposables;
        private readonly AddProductButton _view;

        private AddProductItem _product;

        public AddProductButtonViewModel(AddProductButton view)
        {
            _view = view;

            // A command built with CreateFromObservable cannot execute again until its observable
            // completes, so repeated clicks during an add are ignored.
            AddProductCommand = ReactiveCommand.CreateFromObservable(AddProduct);
            _disposables = new CompositeDisposable();

            // Subscribing to ThrownExceptions keeps ReactiveUI from routing command errors to its
            // default handler, which rethrows; with an empty body such errors are dropped.
            _disposables.Add(AddProductCommand.ThrownExceptions.Subscribe(ex =>
            {
            }));
        }

        [Reactive]
        public AddProductItem Product
        {
            get => _product;
            set => this.RaiseAndSetIfChanged(ref _product, value);
        }

        public ReactiveCommand<Unit, Unit> AddProductCommand { get; }

        private IObservable<Unit> AddProduct()
        {
            // The task runs on the thread pool, and its completion is observed on the main thread
            // scheduler.
            return Observable.StartAsync(() => Task.Factory.StartNew(AddProductToOrder), RxApp.MainThreadScheduler);
        }

        public void Dispose()
        {
            _disposables?.Dispose();
        }

        private void AddProductToOrder()
        {
            (Product.Screen as AppRouterScreen)?.View.Dispatcher.Invoke(() =>
            {
                try
                {
                    // Without an order or an operation service the click silently does nothing.
                    if (Product.Order is null) return;
                    if (Product.OperationService is null) return;
                    var productById = Product.OperationService.GetProductById(Product.Id);
                    // Takes the first guest of the order, or null when the order has no guests.
                    var guest = Product.Order.Guests.AsEnumerable().FirstOrDefault();
                    var modifiers = Product.OperationService.GetGroupModifiers(productById);

                    // product with modifiers 
                    if (modifiers.Any())
                    {
                        // With modifiers, the product is not added here; the dialog receives the
                        // product and its modifiers.
                        Product.ViewService.NavigateToModifyChangeDialog(Product.Screen, Product, modifiers);
                        return;
                    }

                    var editSession = Product.OperationService.CreateEditSession();
                    // The edit session uses the order as it is now, fetched by id, rather than the
                    // instance held in Product.
                    var order = Product.OperationService.GetOrderById(Product.Order.Id);
                    // Always adds exactly one unit.
                    editSession.AddOrderProductItem(1, productById, order, guest);
                    Product.OperationService.SubmitChanges(Product.Credentials, editSession);
                    Product.OperationService.AddNotificationMessage($"Блюдо '{productById?.Name}' было добавлено.");
                }
                catch (EntityNotFoundException)
                {
                    Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
                }
                catch (ConstraintViolationException)
                {
                    Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
                }
                catch (Exception)
                {
                    Product.OperationService.AddErrorMessage("Не удалось добавить позицию.");
                }
            });
        }
    }

    /// <summary>
    /// Кнопка добавления рекомендованного блюда в заказ
    /// </summary>
    public partial class AddProductButton : System.Windows.Controls.UserControl
    {
        public AddProductButton(AddProductItem product)
        {
            InitializeComponent();
            // Each button gets its own view model, with the product set through the property so
            // that a change notification is raised.
            DataContext = new AddProductButtonViewModel(this) { Product = product };
        }
    }
}
