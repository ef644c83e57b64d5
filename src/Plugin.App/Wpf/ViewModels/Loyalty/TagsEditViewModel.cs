/*
 * Edits a guest's manual tags in SailPlay. The constructor builds the choices from SailPlay's
 * Manual category plus the tags in the plugin configuration. It reads which of those the guest
 * already has, looking the guest up by phone or else by card, and ticks them. SaveCommand sends
 * only the differences to SailPlay, passes the ticked tags to the onSaved callback and closes the
 * window. CancelCommand only closes it. Exceptions from either command are logged.
 */
using Plugin.App.Enums;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Models.SailPlay;
using Plugin.Sdk.Services;
using ReactiveUI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Windows;

namespace Plugin.App.Wpf.ViewModels.Loyalty
{
	/// <summary>
	/// Ручные теги гостя: из категории Manual SailPlay и из конфигурации
	/// </summary>
	public class TagsEditViewModel : ReactiveObject, IRoutableViewModel
	{
		/// <summary>
		/// Тег и отмечен ли он у гостя
		/// </summary>
		public class SelectableTag
		{
			public TagModel Tag { get; set; }

			public bool IsChecked { get; set; }
		}

		private readonly ILogger _logger;
		private readonly ISailPlayUserService _sailPlayUserService;
		private readonly string _phone;
		private readonly string _card;
		/// <summary>
		/// Receives every ticked tag after a successful save, each marked as category Manual,
		/// including tags that came from the configuration.
		/// </summary>
		private readonly Action<List<TagModel>> _onSaved;
		/// <summary>
		/// Values of the guest's tags as read in the constructor. Save compares the rows against
		/// this list and does not change it.
		/// </summary>
		private readonly List<string> _userTags;

		public List<SelectableTag> Tags { get; }

		public string UrlPathSegment { get; } = "TagsEditView";

		public IScreen HostScreen { get; }

		public ReactiveCommand<Unit, Unit> SaveCommand { get; }

		public ReactiveCommand<Unit, Unit> CancelCommand { get; }

		public TagsEditViewModel(ILogger logger, ISailPlayUserService sailPlayUserService, RemoteConfigurationService<SailPlayPluginConfig> configurationService,
			string phone, string card, Action<List<TagModel>> onSaved, IScreen screen)
		{
			_logger = logger;
			_sailPlayUserService = sailPlayUserService;
			_phone = phone;
			_card = card;
			_onSaved = onSaved;
			HostScreen = screen;

			// A null category answer counts as no tags. Configuration tags are marked
			// FromLocalConfig, so a value present in both sources gives two rows.
			var manualTags = (sailPlayUserService.GetCategoryTags(TagCategoryName.Manual) ?? new List<TagModel>())
				.Concat(configurationService.Get().TagList.Select(tag => new TagModel { TagValue = tag, TagCategory = TagCategoryName.FromLocalConfig }))
				.ToList();
			// A null or empty phone selects the lookup by card. Only tag values are kept, so
			// ticking compares by value alone: if the guest has "vip", both a Manual "vip" row and
			// a configured "vip" row start ticked.
			_userTags = ((string.IsNullOrEmpty(phone) ? sailPlayUserService.GetTags(card, manualTags) : sailPlayUserService.GetTagsByPhone(phone, manualTags))
				?? new List<TagModel>()).Select(tag => tag.TagValue).ToList();
			Tags = manualTags.Select(tag => new SelectableTag { Tag = tag, IsChecked = _userTags.Contains(tag.TagValue) }).ToList();

			// Save runs before CloseWindow, so a failed save leaves the window open.
			SaveCommand = ReactiveCommand.Create(() =>
			{
				Save();
				CloseWindow();
			});
			CancelCommand = ReactiveCommand.Create(CloseWindow);
			SaveCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
			CancelCommand.ThrownExceptions.Subscribe(ex => _logger.Error(ex, ex.Message));
		}

		/// <summary>
		/// Добавляет гостю отмеченные теги и снимает неотмеченные, затем отдаёт его ручные теги
		/// </summary>
		public void Save()
		{
			// A tag is added when it is ticked now but was not held before, and removed when it
			// was held before but is now unticked. Unchanged rows send nothing. Example: held {a,
			// b} and ticked {b, c} give added [c] and removed [a].
			var added = Tags.Where(tag => tag.IsChecked && !_userTags.Contains(tag.Tag.TagValue)).Select(tag => tag.Tag.TagValue).ToList();
			var removed = Tags.Where(tag => !tag.IsChecked && _userTags.Contains(tag.Tag.TagValue)).Select(tag => tag.Tag.TagValue).ToList();

			// Each request is sent only when its list is not empty. A failed add throws before any
			// removal is attempted, and either throw skips _onSaved.
			if (added.Any() && !_sailPlayUserService.TryAddTagsToUser(added, _phone, _card))
				throw new InvalidOperationException($"SailPlay did not add the guest's tags {string.Join(", ", added)}");
			if (removed.Any() && !_sailPlayUserService.TryRemoveTagsFromUser(removed, _phone, _card))
				throw new InvalidOperationException($"SailPlay did not remove the guest's tags {string.Join(", ", removed)}");

			_onSaved(Tags.Where(tag => tag.IsChecked).Select(tag => new TagModel { TagValue = tag.Tag.TagValue, TagCategory = TagCategoryName.Manual }).ToList());
		}

		/// <summary>
		/// Requires HostScreen to be an AppRouterScreen whose View is a WPF Window; with any other
		/// host this throws.
		/// </summary>
		private void CloseWindow()
		{
			((Window)(HostScreen as Plugin.Sdk.Wpf.ViewModels.AppRouterScreen).View).Close();
		}
	}
}
