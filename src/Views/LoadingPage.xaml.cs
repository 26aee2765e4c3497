/*
 * Shows a page bound to its own view model instance, and switches the model's loading flag off
 * whenever the page disappears.
 */
using LectorQRCyvotor.ViewModels;

namespace LectorQRCyvotor.Views;

public partial class LoadingPage : ContentPage
{
    private readonly LoadingPageViewModel viewModel = new();

    public LoadingPage()
    {
		InitializeComponent();
        BindingContext = viewModel;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        viewModel.IsLoading = false;
    }
}
