/*
 * Lets the user choose an area from a picker, then stores it and swaps the app's main page for a
 * new AppShell. When an item is picked, the handler hides the picker and frame, sets the area on
 * the view model, writes its name to secure storage under "Area", and awaits a BaseViewModel load
 * before switching pages. The view model is initialized when the page appears and asked to load
 * data when it disappears.
 */
using LectorQRCyvotor.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using LectorQRCyvotor.Models;
using Microsoft.Maui.Storage;
using System.Diagnostics.CodeAnalysis;
using System;

namespace LectorQRCyvotor.Views
{
    public partial class AreaPage : ContentPage
    {
        /// <summary>
        /// One view model instance serves as the binding context and is used by every handler
        /// below.
        /// </summary>
        private readonly AreaPageViewModel viewModel = new();
        public AreaPage()
        {
            InitializeComponent();

            BindingContext = viewModel;

            AreasPicker.IsVisible = true;

            // The subscription is dispatched and not awaited, so it can run after the constructor
            // returns.
            MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Añadir un manejo de eventos para el cambio de selección en el Picker
                AreasPicker.SelectedIndexChanged += AreasPicker_SelectedIndexChanged;

           
            });

        }
        protected override bool OnBackButtonPressed()
        {
            MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var result = await DisplayAlert("Atención", "¿Quieres salir de la aplicación?", "Sí", "No");
                if (result)
                {
                    LogoutPage logoutPage = new(new LogoutPageViewModel(LogoutPageViewModel.ActionToPerform.Logout));
                    await Navigation.PushModalAsync(logoutPage);
                }
            });
            // Returning true cancels the default back navigation; leaving happens only through the
            // confirmation alert.
            return true;
        }
        private async void AreasPicker_SelectedIndexChanged(object sender, EventArgs e)
        {

            // SelectedIndex is -1 when nothing is selected, so that case is ignored.
            if (AreasPicker.SelectedIndex >= 0)
            {
                viewModel.IsLoading = true;

                if (AreasPicker.SelectedItem is PickersModel areaItem)
                {
                    AppShell appShell = new();
                    AreasPicker.IsVisible = false;
                    AreasFrame.IsVisible = false;
                    var area = areaItem.AreaNombre;
                    viewModel.Area = area;

                    // Errors from removal are swallowed so that the new value is still written.
                    try
                    {
                        SecureStorage.Default.Remove("Area");
                    }
                    catch (Exception) { }
                    await SecureStorage.Default.SetAsync("Area", area);

                    // This load starts only after the new area has been stored.
                    BaseViewModel baseViewModel = new();
                    await baseViewModel.CargarAreaAsync();

                    Microsoft.Maui.Controls.Application.Current.MainPage = appShell;

                }

            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await viewModel.InitializeAsync();

            });

        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await viewModel.CargarDatosAsync();

            });
        }
    }
}
