/*
 * Loads its markup; an assigned TagsEditViewModel becomes the DataContext.
 */
using Plugin.App.Wpf.ViewModels.Loyalty;

namespace Plugin.App.Wpf.Views
{
	public partial class TagsEditView : ReactiveView<TagsEditViewModel>
	{
		public TagsEditView() => InitializeComponent();
	}
}
