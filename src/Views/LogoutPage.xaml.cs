using LectorQRCyvotor.ViewModels;

namespace LectorQRCyvotor.Views;

public partial class LogoutPage : ContentPage
{
    readonly LogoutPageViewModel viewModel;

    public LogoutPage(LogoutPageViewModel viewModel)
    {
        InitializeComponent();
        this.viewModel = viewModel;
        // The injected instance is the binding context, so OnAppearing reads the same action that
        // bindings see.
        BindingContext = viewModel;
    }
    /// <summary>
    /// async void: an exception thrown by ChangeServer is not observed by any caller. Only Logout
    /// and ChangeServer act; any other action value leaves this page showing.
    /// </summary>
    protected async override void OnAppearing()
    {
        base.OnAppearing();
        switch (viewModel.action)
        {
            case LogoutPageViewModel.ActionToPerform.Logout:
                LogoutPageViewModel.Logout();
                break;
            case LogoutPageViewModel.ActionToPerform.ChangeServer:
                await viewModel.ChangeServer();
                break;
        }
    }
}
