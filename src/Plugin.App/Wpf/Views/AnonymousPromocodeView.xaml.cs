/*
 * Loads its markup; an assigned AnonymousPromocodeViewModel becomes the DataContext.
 */
using Plugin.App.Wpf.ViewModels.Loyalty;

namespace Plugin.App.Wpf.Views
{
	public partial class AnonymousPromocodeView : ReactiveView<AnonymousPromocodeViewModel>
	{
		public AnonymousPromocodeView() => InitializeComponent();
	}
}
