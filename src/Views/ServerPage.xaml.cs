
/*
 * Collects a client name, server address, SQL user and SQL password. Each text change is copied
 * into the view model's server model and written to secure storage. The connect click disables the
 * button and shows the loading indicator, then rejects empty fields with an alert. Otherwise it
 * hands off to VerifyConnectionAsync, which either switches to the login page or restores the
 * button and indicator. The back button asks for confirmation before opening a logout page
 * modally.
 */
using LectorQRCyvotor.ViewModels;

namespace LectorQRCyvotor.Views;

public partial class ServerPage : ContentPage
{
    /// <summary>
    /// This instance, not the one declared in XAML, is what the code-behind reads and writes; the
    /// constructor replaces the XAML BindingContext so the loading indicator follows it.
    /// </summary>
    private readonly ServerPageViewModel viewModel =
        new ServerPageViewModel();

    public ServerPage()
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Clearing a field that held text raises its TextChanged handler, so that field's stored
        // value is overwritten with an empty string each time the page appears.
        ClientNameEntry.Text = "";
        ServerIPEntry.Text = "";
        SqlUserEntry.Text = "";
        SqlPasswordEntry.Text = "";
    }
    protected override bool OnBackButtonPressed()
    {
        // The dialog runs in a task that is not awaited, so this override returns true at once and
        // the platform's default back navigation is suppressed.
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            bool answer = await DisplayAlert("Atención", "¿Quieres salir de la aplicación?", "Sí", "No");

            if (answer)
            {
                LogoutPage logoutPage = new LogoutPage(new LogoutPageViewModel(LogoutPageViewModel.ActionToPerform.Logout));
                await Navigation.PushModalAsync(logoutPage);
            }
        });
        return true;
    }

    private async void NavigateToLoginPage()
    {
        await Task.Delay(Constants.MyDelay);
        // Replacing the root page rather than pushing onto the stack leaves no way to navigate
        // back here.
        Application.Current.MainPage = new LoginPage();
        ConnectButton.IsEnabled = true;

        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            viewModel.IsLoading = false;
        });
    }

    private void ImageButton_Pressed(object sender, EventArgs e)
    {
        // The password stays visible only while the image is held, and releasing it masks the
        // field again.
        SqlPasswordEntry.IsPassword = false;
        showPassword.Source = "unsee.png";
    }

    private void ImageButton_Released(object sender, EventArgs e)
    {
        SqlPasswordEntry.IsPassword = true;
        showPassword.Source = "see.png";
    }

    private void ClientNameEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        viewModel.ServerModel.ClientName = e.NewTextValue;
        // Each field is saved under its own key, and the write is not awaited so typing is not
        // blocked.
        Task.Run(async () => await SecureStorage.Default.SetAsync("MyClientNameString", viewModel.ServerModel.ClientName));
    }

    private void ServerIPEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        viewModel.ServerModel.ServerIP = e.NewTextValue;
        Task.Run(async () => await SecureStorage.Default.SetAsync("MyServerIPString", viewModel.ServerModel.ServerIP));
    }

    private void SqlUserEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        viewModel.ServerModel.SqlUser = e.NewTextValue;
        Task.Run(async () => await SecureStorage.Default.SetAsync("MySqlUserString", viewModel.ServerModel.SqlUser));
    }

    private void SqlPasswordEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        viewModel.ServerModel.SqlPassword = e.NewTextValue;
        Task.Run(async () => await SecureStorage.Default.SetAsync("MySqlPasswordString", viewModel.ServerModel.SqlPassword));
    }

    private async void ConnectButton_Clicked(object sender, EventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            ConnectButton.IsEnabled = false;
            viewModel.IsLoading = true;
        });

        // Validation reads the Entry controls directly, not the view model's server model.
        if (string.IsNullOrEmpty(ClientNameEntry.Text) ||
            string.IsNullOrEmpty(ServerIPEntry.Text) ||
            string.IsNullOrEmpty(SqlUserEntry.Text) ||
            string.IsNullOrEmpty(SqlPasswordEntry.Text))
        {
            await MainThread.InvokeOnMainThreadAsync
                (async () =>
                {
                    await Application.Current.MainPage.DisplayAlert(
                    "Para continuar",
                    "Se requiere completar todos los campos.",
                    "OK");

                    ConnectButton.IsEnabled = true;
                    viewModel.IsLoading = false;
                });
            return;
        }
       
        // This call is not awaited, so the click handler finishes while verification continues,
        // and the callee resets the button and indicator itself.
        VerifyConnectionAsync();
    }

    public async void VerifyConnectionAsync()
    {
        if (await viewModel.AttemptServerConnectionAsync())
        {
            // On success the loading indicator is cleared by NavigateToLoginPage after its delay,
            // not here.
            NavigateToLoginPage();
        }
        else
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                viewModel.IsLoading = false;
                ConnectButton.IsEnabled = true;
            });
        }
    }
}
