/*
 * Loads its markup; an assigned ModifiersViewModel becomes the DataContext.
 */
using Plugin.App.Wpf.ViewModels.Loyalty;

namespace Plugin.App.Wpf.Views
{
	public partial class ModifiersView : ReactiveView<ModifiersViewModel>
	{
		public ModifiersView() => InitializeComponent();
	}
}
