using Camera.MAUI;
using Camera.MAUI.ZXingHelper;
using LectorQRCyvotor.Models;
using LectorQRCyvotor.Services;
using LectorQRCyvotor.ViewModels;
using LectorQRCyvotor.Views;
using ZXing;

namespace LectorQRCyvotor
{
    public partial class MainPage : ContentPage
    {
        private readonly MainPageViewModel viewModel = new();
        private BienModel bien;
        private bool isScanning = false;

        public MainPage()
        {
            InitializeComponent();
            // This replaces the view model created in XAML with this instance, so the bindings and
            // this code share the same one.
            BindingContext = viewModel;
            // Only QR codes are decoded, and other symbologies are ignored.
            barcodeReader.BarCodeOptions = new BarcodeDecodeOptions
            {
                ReadMultipleCodes = true,
                TryHarder = false,
                PureBarcode = false,
                PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.IsLoading = false;
                                         ////Obtenemos los datos del cliente de la API y los asignamos al cargar la app porque serán necesarios en varios lugares.           
            _ = Task.Run(async () =>
            {
                await viewModel.CargarLogoCliente();
            });

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                backButtonFrame.IsVisible = false;
                // The shutter plays muted for 300 ms before the scan button is shown, and is then
                // stopped.
                Shutter.Volume = 0;
                Shutter.Play();
                await Task.Delay(300);
                scanButtonFrame.IsVisible = true;
                Shutter.Stop();
                await Task.Delay(300);
            });

        }
        protected override bool OnBackButtonPressed()
        {
            MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (await DisplayAlert("Atención", "¿Quieres salir de la aplicación?", "Sí", "No")) //Se cierra la App.
                {

                    var logoutPage = new LogoutPage(new LogoutPageViewModel(LogoutPageViewModel.ActionToPerform.Logout));
                    await Shell.Current.Navigation.PushModalAsync(logoutPage); // Mostar página de logout

                }
            });

            // Returning true cancels the default back action. The app closes only if the user
            // confirms in the dialog.
            return true;
        }

        private void BarcodeReader_CamerasLoaded(object sender, EventArgs e)
        {
            // A camera is chosen only when at least one exists. Otherwise the reader keeps no
            // camera selected.
            if (barcodeReader.Cameras.Count > 0)
            {
                barcodeReader.Camera = barcodeReader.Cameras.First();
                barcodeReader.ForceAutoFocus();
                barcodeReader.BarCodeDetectionFrameRate = 33;
            }

        }

        private async void ScanButton_Clicked(object sender, EventArgs e) // Mostrar botón cancelar
        {
            // The scan button stays disabled while the camera starts, so a second tap cannot start
            // it twice. It is re-enabled only after the viewer and cancel button are shown.
            scanButton.IsEnabled = false;
            await MainThread.InvokeOnMainThreadAsync(async () => //Activamos el modo escanear
            {
                await barcodeReader.StartCameraAsync(); //Iniciamos la cámara
                await Task.Delay(Constants.MyDelay); //Dejamos que la cámara se estabilice antes de escanear
                scanButtonFrame.IsVisible = false;
                barcodeFrame.IsVisible = true; //Mostramos el visor de la cámara y la hacemos activa
                barcodeReader.BarCodeDetectionEnabled = true; //Activamos el reconocimiento de códigos QR
                backButtonFrame.IsVisible = true; //Mostramos el botón de cancelar
                backButton.IsEnabled = true;
                scanButton.IsEnabled = true;
            });

        }

        private async void BarcodeReader_BarcodeDetected(object sender, BarcodeEventArgs args)
        {
            // BarcodeDetected can fire again for later frames while one code is being handled.
            // This flag drops those calls until the current code has finished, and every path
            // clears it again.
            if (isScanning)
            {
                return;
            }
            isScanning = true;

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                backButton.IsEnabled = false;
                barcodeReader.BarCodeDetectionEnabled = false; //Desactivamos el reconocimiento de códigos QR para que no lea más de uno a la vez
                // Hiding the viewer for 100 ms while the shutter sounds gives a visible flash as
                // feedback for the capture.
                barcodeReader.IsVisible = false;
                Shutter.Volume = 1;
                Shutter.Play();
                await Task.Delay(100);
                barcodeReader.IsVisible = true;
                await Task.Delay(900);
                Shutter.Stop();
                barcodeFrame.IsVisible = false; //OCULTAMOS EL VISOR DE LA CÁMARA

            });

            // ReadMultipleCodes is on, so several codes may come back from one frame. Only the
            // first one is used.
            string barcodeValue = args.Result[0].Text;
            // This waits for about as long as the 100 ms plus 900 ms shutter sequence above, so
            // the viewer is hidden before the loading indicator shows.
            await Task.Delay(1000);
            viewModel.IsLoading = true;


            if (EtiquetaInventarioRegex().IsMatch(barcodeValue)) // Chequear el código leído
            {
                // The server data string is read from secure storage on every scan, so a change to
                // it takes effect at the next lookup.
                bien = await new ConsultaBienes(await SecureStorage.Default.GetAsync("ServerDataString")).ConsultarBienPorCodigoBarras(barcodeValue);
                if (bien == null)
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await DisplayAlert("Error", "No se encuentran datos para esa etiqueta.", "Volver");
                        viewModel.IsLoading = false;
                        barcodeFrame.IsVisible = true; //Mostramos el visor de la cámara y la hacemos activa
                        backButton.IsEnabled = true;
                        barcodeReader.BarCodeDetectionEnabled = true; //Activamos el reconocimiento de códigos QR
                        isScanning = false;

                    });

                }
                else
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await barcodeReader.StopCameraAsync();
                        // The camera is stopped before the asset page opens. isScanning is cleared
                        // only at the end of this method, after the push.
                        await Shell.Current.Navigation.PushModalAsync(new AssetPage(bien));

                    });

                }
            }
            else // No es una etiqueta de inventario
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {


                    await Shell.Current.DisplayAlert("Error", "No es una etiqueta de inventario válida", "Cerrar");
                    viewModel.IsLoading = false;
                    barcodeFrame.IsVisible = true; //Mostramos el visor de la cámara y la hacemos activa
                    backButton.IsEnabled = true;
                    barcodeReader.BarCodeDetectionEnabled = true; //Activamos el reconocimiento de códigos QR
                    isScanning = false;
                });
            }

            // This runs after every branch, including the ones that already cleared the flag on
            // the main thread.
            isScanning = false;

        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            backButton.IsEnabled = false;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                backButtonFrame.IsVisible = false; //Ocultamos este botón hasta el próxim escaneo.
                scanButtonFrame.IsVisible = true; // Ponemos el botón de START a visible
                barcodeReader.StopCameraAsync();
                barcodeFrame.IsVisible = false; //Ocultamos el visor de la cámara y la hacemos inactiva
                barcodeReader.BarCodeDetectionEnabled = false; //Desactivamos el reconocimiento de códigos QR
                backButton.IsEnabled = true; // Reactivamos el botón 

            });

        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                await barcodeReader.StopCameraAsync(); //Desactivamos la cámara
                barcodeFrame.IsVisible = false; //Ocultamos el visor de la cámara
                barcodeReader.BarCodeDetectionEnabled = false; //Desactivamos el reconocimiento de códigos QR


            });
        }

        /// <summary>
        /// Inventory codes are four groups of digits sized 3-3-3-4 joined by hyphens, for example
        /// "123-456-789-0123". Anything else, including surrounding spaces, is rejected before any
        /// server call.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("^\\d{3}-\\d{3}-\\d{3}-\\d{4}$")]
        private static partial System.Text.RegularExpressions.Regex EtiquetaInventarioRegex();
    }
}
