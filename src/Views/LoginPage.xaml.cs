/*
 * Code-behind for a login screen that copies the typed username and password into the view model
 * and saves each change to secure storage. It checks that both fields are filled, asks the view
 * model to try the connection, and on success replaces the app's main page with AreaPage. The
 * login button's enabled state and the view model's IsLoading flag are switched together: off
 * during an attempt, and back on after empty input or failure. Both are reset each time the page
 * appears.
 */
using System;
using System.Threading.Tasks;
using LectorQRCyvotor.ViewModels;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;

namespace LectorQRCyvotor.Views;

public partial class LoginPage : ContentPage
{
    public LoginPage()
    {
        InitializeComponent();
        // The viewModel field initializer runs before this constructor body, so the binding
        // context is never null here.
        BindingContext = viewModel;
    }

    private readonly LoginPageViewModel viewModel = new LoginPageViewModel();

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // If the entries held text, clearing them fires the TextChanged handlers, which also
        // overwrite both stored values with empty strings.
        UserNameEntry.Text = "";
        PasswordEntry.Text = "";
        LoginButton.IsEnabled = true;
        viewModel.IsLoading = false;
    }

    protected override bool OnBackButtonPressed()
    {
        // The confirmation runs asynchronously. The method returns true at once, which consumes
        // the back press so the page is not closed.
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if(await this.DisplayAlert("Atención", "¿Quieres salir de la aplicación?", "Sí", "No"))
            {
                LogoutPage logoutPage = new LogoutPage(new LogoutPageViewModel(LogoutPageViewModel.ActionToPerform.Logout));
                await Navigation.PushModalAsync(logoutPage);
            }
        });

        return true;
    }

    /// <summary>
    /// The password is shown only while the eye button is held down.
    /// </summary>
    private void ImageButton_Pressed(object sender, EventArgs e)
    {
        PasswordEntry.IsPassword = false;
        showPassword.Source = "unsee.png";
    }

    private void ImageButton_Released(object sender, EventArgs e)
    {
        PasswordEntry.IsPassword = true;
        showPassword.Source = "see.png";
    }

    private void NavigateToAreaPage()
    {
        // Replacing MainPage discards this page, so the user cannot go back to it.
        Application.Current.MainPage = new AreaPage();
    }

    private void UserName_TextChanged(object sender, TextChangedEventArgs e)
    {
        viewModel.UserModel.UserName = e.NewTextValue;

        // The write is not awaited, so it runs in the background and happens once per keystroke.
        Task.Run(async () => await SecureStorage.SetAsync("MyUserNameString", viewModel.UserModel.UserName));
    }
    private void UserPassword_TextChanged(object sender, TextChangedEventArgs e)
    {
        viewModel.UserModel.Password = e.NewTextValue;

        Task.Run(async () => await SecureStorage.SetAsync("MyUserPasswordString", viewModel.UserModel.Password));
    }

    private async void LoginButton_Clicked(object sender, EventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            LoginButton.IsEnabled = false;
            viewModel.IsLoading = true;
        });

        if (string.IsNullOrEmpty(UserNameEntry.Text) || string.IsNullOrEmpty(PasswordEntry.Text))
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await Application.Current.MainPage.DisplayAlert("Para continuar", "Necesitas completar todos los campos.", "OK");
                LoginButton.IsEnabled = true;
                viewModel.IsLoading = false;

            });
        }
        else
        {
            // This call is not awaited. The button stays disabled until the result re-enables it
            // or the page is replaced.
            VerifyConnectionAsync();
        }
    }

    public async void VerifyConnectionAsync()
    {
        bool success = await viewModel.AttemptUserConnectionAsync(UserNameEntry.Text, PasswordEntry.Text);

        if (success)
        {
            NavigateToAreaPage();
        }
        else
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                viewModel.IsLoading = false;
                LoginButton.IsEnabled = true;
            });
        }
    }
}
