/*
 * Loads its markup; an assigned OrderSendParametersViewModel becomes the DataContext.
 */
using Plugin.App.Wpf.ViewModels;

namespace Plugin.App.Wpf.Views
{
	public partial class OrderSendParametersView : ReactiveView<OrderSendParametersViewModel>
	{
		public OrderSendParametersView() => InitializeComponent();
	}
}
