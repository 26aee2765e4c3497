/*
 * Shows one BienModel by binding the page's XAML view to an AssetPageViewModel built from it.
 */
using LectorQRCyvotor.Models;
using LectorQRCyvotor.ViewModels;

namespace LectorQRCyvotor.Views;

public partial class AssetPage : ContentPage
{
	public AssetPage(BienModel bien)
	{
		InitializeComponent();
		BindingContext = new AssetPageViewModel(bien);
	}
}
