/*
 * Edits the plugin's SailPlay settings. It reads a config object from the remote configuration
 * service and mirrors its fields into bindable properties, then writes a new object built from
 * those properties. The constructor starts the load at once. Saving checks the card-number length
 * setting against a pattern and requires admin permission, then stores the config, shows a
 * notification and closes the view. Order-handling rules are edited in a separate dialog and
 * copied into the cached config, so the next save carries them along.
 */
using Autofac;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.Validators;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Plugin.App.Wpf.ViewModels
{
    public class SailPlayConfiguratorViewModel : ReactiveObject, IRoutableViewModel
    {
        private readonly CompositeDisposable _disposables;
        /// <summary>
        /// Its token is passed to the initial load run started in the constructor.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource = new CancellationTokenSource();
        private readonly ILogger _logger;
        private readonly IDialogService _dialogService;
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;
        /// <summary>
        /// The most recently loaded config. It is null until LoadConfig runs, and it carries
        /// OrderHandlingRule from load through the order-handling dialog to save.
        /// </summary>
        private SailPlayPluginConfig _config;

        [Reactive]
        public string Server { get; set; }

        [Reactive]
        public string PinCode { get; set; }

        [Reactive]
        public string StoreDepartmentId { get; set; }

        [Reactive]
        public string StoreDepartmentKey { get; set; }

        [Reactive]
        public bool IsBonusesUse { get; set; }

        [Reactive]
        public bool PrintAdditionalInformation { get; set; }

        [Reactive]
        public bool AutoShowLoyalty { get; set; }

        [Reactive]
        public bool RegistrationEnabled { get; set; }

        [Reactive]
        public string RangeCountCharCardNumber { get; set; }

        [Reactive]
        public string TagsList { get; set; }

        [Reactive]
        public bool DarkMode { get; set; }

        [Reactive]
        public bool IsAcceptManualCheckIn { get; set; }

        [Reactive]
        public bool HideLoyaltyButton { get; set; }

        /// <summary>
        /// Requires HostScreen to be an AppRouterScreen; otherwise this access throws
        /// NullReferenceException.
        /// </summary>
        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen).View.Dispatcher;

        public string UrlPathSegment { get; } = "SailPlayConfiguratorView";

        public IScreen HostScreen { get; }

        public IViewManager ViewManager { get; }

        public ReactiveCommand<Unit, Unit> OpenOrderHandlingSettingsCommand { get; }

        public ReactiveCommand<Unit, Unit> LoadConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> SaveConfigCommand { get; }

        public ReactiveCommand<Unit, Unit> CloseCommand
        {
            get
            {
                // Each read of the property creates a new command that closes the host view.
                return ReactiveCommand.Create((HostScreen as AppRouterScreen).View.Close);
            }
        }

        public IObservable<Unit> OpenOrderHandlingSettings()
        {
            return Observable.Start(delegate
            {
                // The dialog runs on the UI thread. After it returns, the config is re-read with
                // Get, and only the four order-handling fields are copied into _config. The other
                // form fields keep their unsaved edits. _config must already be loaded.
                Dispatcher.Invoke(delegate
                {
                    _dialogService.ShowDialog<OrderSendParametersViewModel>(Plugin.Sdk.Wpf.Enums.ProcessAttachingType.AsynchronousWithClosingLogic, null, new NamedParameter("viewManager", ViewManager));
                    var sailPlayPluginConfig = _configurationService.Get();
                    _config.OrderHandlingRule.SendingHallOrders = sailPlayPluginConfig.OrderHandlingRule.SendingHallOrders;
                    _config.OrderHandlingRule.SendingDeliveryOrders = sailPlayPluginConfig.OrderHandlingRule.SendingDeliveryOrders;
                    _config.OrderHandlingRule.SendingDeliveryWithoutSource = sailPlayPluginConfig.OrderHandlingRule.SendingDeliveryWithoutSource;
                    _config.OrderHandlingRule.SourcesForSendig = sailPlayPluginConfig.OrderHandlingRule.SourcesForSendig;
                });
            }, RxApp.MainThreadScheduler);
        }

        public IObservable<Unit> LoadConfig()
        {
            return Observable.Start(delegate
            {
                // Each field of the loaded config is copied into its bound property; the account
                // fields come from the first account only.
                _config = _configurationService.Load();
                Server = _config.FirstSailPlayAccount.Server;
                PinCode = _config.FirstSailPlayAccount.PinCode;
                StoreDepartmentId = _config.FirstSailPlayAccount.StoreDepartmentId;
                StoreDepartmentKey = _config.FirstSailPlayAccount.StoreDepartmentKey;
                // A tag list of ["vip","new"] shows as "vip,new"; a null list shows as an empty
                // string.
                TagsList = string.Join(",", _config.TagList ?? Enumerable.Empty<string>());
                RangeCountCharCardNumber = _config.RangeCountCharCardNumber;
                IsBonusesUse = _config.IsBonusesUse;
                PrintAdditionalInformation = _config.PrintAdditionalInformation;
                AutoShowLoyalty = _config.AutoShowLoyalty;
                RegistrationEnabled = _config.RegistrationEnabled;
                DarkMode = _config.DarkMode;
                IsAcceptManualCheckIn = _config.IsAcceptManualCheckIn;
                HideLoyaltyButton = _config.HideLoyaltyButton;
            }, RxApp.MainThreadScheduler);
        }

        public void SaveConfig()
        {
            try
            {
                // The pattern accepts only digits, or two digit runs joined by a single hyphen:
                // "16" and "8-16" match, "8a" does not. An empty value also matches.
                if (new RangeCountCharValidator("^[\\d]*$|^[\\d]*-[\\d]*$").Validate(RangeCountCharCardNumber).IsValid)
                {
                    // The admin check comes after validation and before anything is written.
                    if (ViewManager.CheckAdminPermission())
                    {
                        try
                        {
                            // A fresh config is built from the form. The second account is saved
                            // with no values set, and the order-handling rule is taken from
                            // _config. Tags are split on commas with empty entries removed but
                            // without trimming, so "vip,,new" gives ["vip","new"] and "vip, new"
                            // gives ["vip"," new"].
                            _configurationService.Save(new SailPlayPluginConfig
                            {
                                FirstSailPlayAccount = new Clients.SailPlay.Models.SailPlayConfig
                                {
                                    Server = Server,
                                    PinCode = PinCode,
                                    StoreDepartmentId = StoreDepartmentId,
                                    StoreDepartmentKey = StoreDepartmentKey
                                },
                                SecondSailPlayAccount = new Clients.SailPlay.Models.SailPlayConfig
                                {
                                },
                                RangeCountCharCardNumber = RangeCountCharCardNumber,
                                TagList = TagsList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                                IsBonusesUse = IsBonusesUse,
                                PrintAdditionalInformation = PrintAdditionalInformation,
                                AutoShowLoyalty = AutoShowLoyalty,
                                RegistrationEnabled = RegistrationEnabled,
                                DarkMode = DarkMode,
                                IsAcceptManualCheckIn = IsAcceptManualCheckIn,
                                HideLoyaltyButton = HideLoyaltyButton,
                                OrderHandlingRule = _config.OrderHandlingRule
                            });
                            // The view is closed only after a successful save and the
                            // notification.
                            _dialogService.ShowNotification("Настройка завершена успешно".ToUpper(), "Теперь вы можете использовать возможности системы лояльности SailPlay на iiko", "хорошо".ToUpper());
                            Dispatcher.Invoke(delegate
                            {
                                (HostScreen as AppRouterScreen).View.Close();
                            });
                        }
                        catch (Exception ex)
                        {
                            // Save errors are logged and shown, and the view stays open for
                            // another attempt.
                            _logger.Error(ex, ex.Message);
                            _dialogService.ShowNotification("Ошибка", "Не удалось сохранить настройки: " + ex.Message, "Назад");
                        }
                    }
                    else
                    {
                        // Without admin permission nothing is saved.
                        Dispatcher.Invoke(delegate
                        {
                            _dialogService.ShowNotification("Ошибка", "Для сохранения данных необходимо использовать пин код пользователя с правами администратора.", "Назад");
                        });
                    }
                }
                else
                {
                    // The message includes the rejected value as entered.
                    _dialogService.ShowNotification("Ошибка", "Не корректно указана настройка количества символов для номера карты " + RangeCountCharCardNumber + ", допустимы только цифры, диапозон указываеться через '-'", "Назад");
                }
            }
            catch (Exception ex)
            {
                // Logs anything else thrown, such as failures from validation or the permission
                // check.
                _logger.Error(ex, ex.Message);
            }
        }

        public IObservable<Unit> SaveConfigObservable()
        {
            // SaveConfig runs on a thread-pool task, so its dialogs and closing go through
            // Dispatcher or the dialog service.
            return Observable.StartAsync(() => Task.Factory.StartNew(SaveConfig), RxApp.MainThreadScheduler);
        }

        public SailPlayConfiguratorViewModel(ILogger logger, IDialogService dialogService, RemoteConfigurationService<SailPlayPluginConfig> configurationService, IViewManager viewManager, IScreen screen)
        {
            HostScreen = screen;
            _configurationService = configurationService;
            ViewManager = viewManager;
            _logger = logger;
            _dialogService = dialogService;
            // Load and order-handling commands are built from observables that start on the
            // main-thread scheduler.
            LoadConfigCommand = ReactiveCommand.CreateFromObservable(LoadConfig);
            SaveConfigCommand = ReactiveCommand.CreateFromObservable(SaveConfigObservable);
            OpenOrderHandlingSettingsCommand = ReactiveCommand.CreateFromObservable(OpenOrderHandlingSettings);
            // Only load and save failures are logged through these subscriptions.
            _disposables = new CompositeDisposable
            {
                LoadConfigCommand.ThrownExceptions.Subscribe(delegate(Exception ex)
                {
                    _logger.Error(ex, ex.Message);
                }),
                SaveConfigCommand.ThrownExceptions.Subscribe(delegate(Exception ex)
                {
                    _logger.Error(ex, ex.Message);
                })
            };
            // The initial load runs as soon as the view model is built. Running it through the
            // command routes any failure to the logging subscription above.
            Observable.RunAsync(LoadConfigCommand.Execute(), _tokenSource.Token);
        }
    }
}
