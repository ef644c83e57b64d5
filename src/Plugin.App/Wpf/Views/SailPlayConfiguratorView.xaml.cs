/*
 * Loads its markup; an assigned SailPlayConfiguratorViewModel becomes the DataContext.
 */
using Plugin.App.Wpf.ViewModels;

namespace Plugin.App.Wpf.Views
{
	public partial class SailPlayConfiguratorView : ReactiveView<SailPlayConfiguratorViewModel>
	{
		public SailPlayConfiguratorView() => InitializeComponent();
	}
}
