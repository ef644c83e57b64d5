/*
 * Loads a customer's SailPlay tags, looked up by card or else by phone, and lets the user replace
 * the manual ones through an edit dialog. Both commands run their work on a thread-pool task and
 * marshal collection updates back through the view's dispatcher. The tag list keeps non-manual
 * tags first, then manual tags, and ends with a "+" marker entry whenever it is not empty. Opening
 * the editor hides this window through both WindowVisible and the supplied callback until the
 * dialog returns.
 */
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
    public class TagsViewModel : ReactiveObject, IRoutableViewModel, IScreen
    {
        /// <summary>
        /// Holds the subscriptions that log exceptions thrown by either command.
        /// </summary>
        private readonly CompositeDisposable _disposables;
        
        private readonly ILogger _logger;
        
        private readonly IViewService _viewService;
        
        private readonly ISailPlayUserService _sailPlayUserService;
        
        private readonly string _phone;
        
        private readonly string _card;

        /// <summary>
        /// Called with false before the edit dialog opens and with true after it closes.
        /// </summary>
        private readonly Action<bool> _visibilityChange;
        
        [Reactive]
        public string Phone { get; set; }

        [Reactive]
        public string Card { get; set; }

        [Reactive]
        public ObservableCollection<TagModel> Tags { get; set; }

        [Reactive]
        public bool WindowVisible { get; set; }

        /// <summary>
        /// The conditional access yields null when the host screen is not an AppRouterScreen.
        /// </summary>
        public Dispatcher Dispatcher => (HostScreen as AppRouterScreen)?.View.Dispatcher;

        public string UrlPathSegment { get; } = "ActionChoiceView";

        public IScreen HostScreen { get; }
        
        public IViewManager ViewManager { get; }
        
        public ReactiveCommand<Unit, Unit> LoadTagsCommand { get; }

        public ReactiveCommand<Unit, Unit> OpenTagsEditCommand { get; }

        public RoutingState Router { get; }

        public TagsViewModel(ILogger logger, IViewService viewService, IViewManager viewManager,
            ISailPlayUserService sailPlayUserService, string phone, string card, IScreen screen, Action<bool> visibilityChange)
        {
            Router = new RoutingState();

            _logger = logger;
            _viewService = viewService;
            ViewManager = viewManager;
            _sailPlayUserService = sailPlayUserService;
            _phone = phone;
            _card = card;
            HostScreen = screen;
            _visibilityChange = visibilityChange;

            LoadTagsCommand = ReactiveCommand.CreateFromObservable(LoadTagsObservable);
            OpenTagsEditCommand = ReactiveCommand.CreateFromObservable(OpenTagsEditObservable);

            Tags = new ObservableCollection<TagModel>();

            WindowVisible = true;

            // Command failures surface on ThrownExceptions; these subscriptions log them.
            _disposables = new CompositeDisposable
            {
                OpenTagsEditCommand.ThrownExceptions.Subscribe(ex => { _logger.Error(ex, ex.Message); }),
                LoadTagsCommand.ThrownExceptions.Subscribe(ex => { _logger.Error(ex, ex.Message); })
            };
        }

        public void LoadTags()
        {
            try
            {
                List<TagModel> tags;
                // An empty or null card makes the lookup go by phone instead.
                if (string.IsNullOrEmpty(_card))
                {
                    // A null result from the service becomes an empty list.
                    tags = _sailPlayUserService.GetTagsByPhone(_phone)?.ToList() ?? new List<TagModel>();
                }
                else
                {
                    tags = _sailPlayUserService.GetTags(_card)?.ToList() ?? new List<TagModel>();
                }

                if (tags.Any())
                {
                    // OrderBy on a bool puts false first and is stable, so non-manual tags keep
                    // their order ahead of manual ones. For example, [A(manual), B] becomes [B, A,
                    // +]. An empty list gets no "+".
                    tags = tags.OrderBy(tag => tag.TagCategory == TagCategoryName.Manual)
                        .Append(new TagModel {TagValue = "+", TagCategory = TagCategoryName.Unknown}).ToList();
                }

                // The whole collection is replaced on the UI thread, so the reactive property
                // raises one change notification.
                Dispatcher.Invoke(delegate { Tags = new ObservableCollection<TagModel>(tags); });
            }
            catch (Exception ex)
            {
                // On any failure the list is cleared and the error is logged.
                Tags = new ObservableCollection<TagModel>();
                _logger.Error(ex, ex.Message);
            }
        }

        public IObservable<Unit> LoadTagsObservable()
        {
            // LoadTags runs on a thread-pool task; the command's completion is observed on the
            // main-thread scheduler.
            return Observable.StartAsync(() => Task.Factory.StartNew(LoadTags), RxApp.MainThreadScheduler);
        }

        public void OpenTagsEdit()
        {
            try
            {
                var manualTags = new List<TagModel>();
                var userTags = new List<TagModel>();
                // The dialog runs synchronously on the UI thread, so manualTags is assigned before
                // the check below runs.
                Dispatcher.Invoke(delegate
                {
                    WindowVisible = false;
                    _visibilityChange(false);
                    manualTags = _viewService.ShowTagsEditDialog(ViewManager, _phone, _card);
                    _visibilityChange(true);
                    WindowVisible = true;
                });
                // A null result from the dialog leaves the current tags unchanged.
                if (manualTags != null)
                {
                    userTags = Tags.ToList();
                    // Drops the old manual tags and the "+" marker, keeps other categories, then
                    // appends the dialog's tags. Example: [B, A(manual), +] with dialog result [C]
                    // gives [B, C, +].
                    userTags.RemoveAll(x => x.TagCategory == TagCategoryName.Manual || x.TagValue == "+");
                    userTags.AddRange(manualTags);

                    // Re-adds the marker only for a non-empty list, matching LoadTags.
                    if (userTags.Any())
                        userTags.Add(new TagModel {TagValue = "+", TagCategory = TagCategoryName.Unknown});

                    Dispatcher.Invoke(delegate { Tags = new ObservableCollection<TagModel>(userTags); });
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        public IObservable<Unit> OpenTagsEditObservable()
        {
            // Same threading pattern as LoadTagsObservable.
            return Observable.StartAsync(() => Task.Factory.StartNew(OpenTagsEdit), RxApp.MainThreadScheduler);
        }
    }
}
