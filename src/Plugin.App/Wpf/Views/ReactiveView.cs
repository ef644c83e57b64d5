using System.Windows.Controls;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
	/// <summary>
	/// Представление модели: модель служит контекстом данных привязок
	/// </summary>
	public class ReactiveView<TViewModel> : UserControl, IViewFor<TViewModel> where TViewModel : class
	{
		public TViewModel ViewModel
		{
			// Null when DataContext holds another type; the IViewFor setter instead throws on one.
			get => DataContext as TViewModel;
			set => DataContext = value;
		}

		object IViewFor.ViewModel
		{
			get => ViewModel;
			set => ViewModel = (TViewModel)value;
		}
	}
}
