/*
 * Loads its markup and, on each data context change, rebuilds the recommended-product buttons and
 * starts tag loading.
 */
using System;
using Plugin.App.Wpf.Controls;
using Plugin.App.Wpf.ViewModels.Loyalty;

namespace Plugin.App.Wpf.Views
{
	public partial class LoyaltyView : ReactiveView<LoyaltyViewModel>
	{
		public LoyaltyView()
		{
			InitializeComponent();
			DataContextChanged += (sender, e) =>
			{
				// Old buttons are cleared first, so a null model leaves the panel empty.
				RecommendedProducts.Children.Clear();
				if (ViewModel == null)
					return;
				foreach (var product in ViewModel.RecommendedProducts)
					RecommendedProducts.Children.Add(new AddProductButton(product));
				ViewModel.Tags.LoadTagsCommand.Execute().Subscribe();
			};
		}
	}
}
