/*
 * Loads its markup; an assigned ActionChoiceViewModel becomes the DataContext.
 */
using Plugin.App.Wpf.ViewModels.Loyalty;

namespace Plugin.App.Wpf.Views
{
	public partial class ActionChoiceView : ReactiveView<ActionChoiceViewModel>
	{
		public ActionChoiceView() => InitializeComponent();
	}
}
