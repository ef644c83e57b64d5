/*
 * Loads its markup; an assigned TagsViewModel becomes the DataContext.
 */
using Plugin.App.Wpf.ViewModels.Loyalty;

namespace Plugin.App.Wpf.Views
{
	public partial class TagsView : ReactiveView<TagsViewModel>
	{
		public TagsView() => InitializeComponent();
	}
}
