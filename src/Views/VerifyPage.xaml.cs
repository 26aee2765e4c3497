using Microsoft.Data.SqlClient;
using System.Text.RegularExpressions;
using Camera.MAUI;
using Camera.MAUI.ZXingHelper;
using LectorQRCyvotor.Models;
using LectorQRCyvotor.Services;
using LectorQRCyvotor.ViewModels;
using Microsoft.Identity.Client;

namespace LectorQRCyvotor.Views;

public partial class VerifyPage : ContentPage
{

    private string area;
    private string direccion;
    private string departamento;
    private string seccion;
    private List<ListaBienesModel> bienes;
    private readonly VerifyPageViewModel viewModel = new();
    private bool isScanning;
    public VerifyPage()
	{
			
        InitializeComponent();
        BindingContext = viewModel;
        barcodeReader.BarCodeOptions = new BarcodeDecodeOptions
        {
            ReadMultipleCodes = true,
            TryHarder = false,
            PureBarcode = false,
            PossibleFormats = new[] { ZXing.BarcodeFormat.QR_CODE }
        };

        // Attach event handlers
        MainThread.InvokeOnMainThreadAsync(() =>
        {
            
            DireccionesPicker.SelectedIndexChanged += DireccionesPicker_SelectedIndexChanged;
            DepartamentosPicker.SelectedIndexChanged += DepartamentosPicker_SelectedIndexChanged;
            SeccionesPicker.SelectedIndexChanged += SeccionesPicker_SelectedIndexChanged;
        });

        
    }

    

    protected override void OnAppearing()
    {
        base.OnAppearing();
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // The clip is played silently once when the page appears, so the audible shutter after
            // a scan starts without a first-play delay.
            Shutter.Volume = 0;
            Shutter.Play();
            await Task.Delay(300);
            Shutter.Stop();
        });
        viewModel.IsLoading = false;
        // The logo, the stored area and the view model's data load off the UI thread; a manual
        // entry tapped before area is set reads it itself.
        Task.Run(async () =>
        {
            await viewModel.CargarLogoCliente();
            area = await SecureStorage.GetAsync("Area");
            await viewModel.InitializeAsync();
        });
        
        backButtonFrame.IsVisible = false;
        VolverButtonFrame.IsVisible = false;
        ManualButton.IsEnabled = true;
        ManualButton.IsVisible = true;
        scanButtonFrame.IsVisible = true;
        scanButton.IsEnabled = true;
    }






    /// <summary>
    /// Returning true always blocks the default back navigation; leaving the app goes only through
    /// the confirmation and the modal LogoutPage.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        // Desplegar el diálogo de confirmación
        MainThread.InvokeOnMainThreadAsync(async () =>
        {
            bool answer = await DisplayAlert("Atención", "¿Quieres salir de la aplicación?", "Sí", "No");
            if (answer)
            {
                // Si el usuario hace clic en "Sí", abre la página de cierre de sesión
                await Shell.Current.Navigation.PushModalAsync(new LogoutPage(new LogoutPageViewModel(LogoutPageViewModel.ActionToPerform.Logout)));
            }
        });

        // Indica que hemos manejado el evento y que no se debe propagar
        return true;
    }
    

        private void BarcodeReader_CamerasLoaded(object sender, EventArgs e)
    {
        if (barcodeReader.Cameras.Count > 0)
        {
            barcodeReader.Camera = barcodeReader.Cameras.First();
            barcodeReader.ForceAutoFocus(); // Enfocará automáticamente
            // This is a lower detection rate used while the scanner is idle; ScanButton_Clicked
            // raises it to 100 once scanning starts.
            barcodeReader.BarCodeDetectionFrameRate = 33;
        }
    }
    
    private async void ScanButton_Clicked(object sender, EventArgs e)
    {
        scanButton.IsEnabled = false;
        ManualButton.IsEnabled = false;
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await barcodeReader.StartCameraAsync();
            // The pause lets the camera start before the frame is shown and detection is switched
            // on.
            await Task.Delay(Constants.MyDelay); // Adjust the delay duration as needed
            // Preparacion para escanear el codigo
            scanButtonFrame.IsVisible = false;
            barcodeReader.BarCodeDetectionFrameRate = 100;
            barcodeFrame.IsVisible = true;
            barcodeReader.BarCodeDetectionEnabled = true;
            backButtonFrame.IsVisible = true;
            scanButton.IsEnabled = true;
            backButton.IsEnabled = true;
        });
        
        

    }


    private async void BarcodeReader_BarcodeDetected(object sender, BarcodeEventArgs args)
    {

        // The camera fires BarcodeDetected for many frames of the same label, so this flag drops
        // every detection while one is being handled and shows the alert or navigates only once.
        if (isScanning)
        {
            return;
        }
        isScanning = true;
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Mientras se esta consultando la info no se puede clickear nada
            backButton.IsEnabled = false;


            
                // Detection is turned off first so no further frames arrive while the label is
                // being checked; every failure branch below turns it back on.
                barcodeReader.BarCodeDetectionEnabled = false;
                // The preview is hidden for 100 ms and then shown again, together with the shutter
                // sound, to mark the moment the capture is taken.
                barcodeReader.IsVisible = false;
                Shutter.Volume = 1;
                Shutter.Play();
                await Task.Delay(100); // Adjust the delay duration as needed
                barcodeReader.IsVisible = true;
                await Task.Delay(900); // Adjust the delay duration as needed
                Shutter.Stop();
                barcodeFrame.IsVisible = false;
            
            
        });
        

        // Only the first decoded QR is used even though ReadMultipleCodes is on; Result is assumed
        // to hold at least one entry.
        string barcodeValue = args.Result[0].Text; // Obtiene el valor del primer código de barras detectado

        // The one-second wait comes after the shutter effect and before the busy indicator is
        // shown and the query runs.
        await Task.Delay(1000);
        viewModel.IsLoading = true;

        // Asi ver si la expresion coincide con la ubicacion [area],[direccion],[departamento],[seccion] ">= 1 letra y \n ","
        if (EtiquetaDependenciaRegex().IsMatch(barcodeValue))
        {
            // Ahora puedo consultar a la db la dependencia
            bienes =
                await new ConsultaDependencia(await SecureStorage.Default.GetAsync("ServerDataString"))
                    .ConsultarDependenciaPorCodigoBarras(barcodeValue);

            // Esta forma se puede usar como conexion rapida para verificar si le estoy proporcionando una conexion y no es !null
            if (bienes == null)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    viewModel.IsLoading = false;
                    await DisplayAlert("Error", "Esta no parece ser una etiqueta de dependencia válida..", "Volver");
                    barcodeFrame.IsVisible = true;
                    backButton.IsEnabled = true;
                    barcodeReader.BarCodeDetectionEnabled = true;
                    isScanning = false;
                    
                });
                return;
            }

            // Si la conexion es validad pero no hay bienes devuelve un error
            if (bienes.Count == 0)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    viewModel.IsLoading = false;
                    await DisplayAlert("Error", "No se encuentran bienes en esta dependencia.", "Volver");
                    barcodeFrame.IsVisible = true;
                    backButton.IsEnabled = true;
                    barcodeReader.BarCodeDetectionEnabled = true;
                    isScanning = false;
                });
                
                return;
            }
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // The camera is stopped before the modal page is pushed so it does not keep
                // running behind it.
                await barcodeReader.StopCameraAsync();
                // Todo bien pasar a la siguiente pagina verificacion de bienes
                var bienesPage = new DependencyPage(bienes);
                await Shell.Current.Navigation.PushModalAsync(bienesPage);
            });
        }
        else
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await DisplayAlert("Error", "No es una etiqueta de Dependencia válida", "Cerrar");
                viewModel.IsLoading = false;
                barcodeFrame.IsVisible = true;
                backButton.IsEnabled = true;
                barcodeReader.BarCodeDetectionEnabled = true;
                isScanning = false;
            });
        }
            // Cleared again on every exit path, including after navigating to DependencyPage, so
            // detection can resume when this page is shown again.
            isScanning = false;
    }

    private async void BackButton_Clicked(object sender, EventArgs e)
    {
        backButton.IsEnabled = false;
        ManualButton.IsEnabled = true;
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            
            backButtonFrame.IsVisible = false;
            scanButtonFrame.IsVisible = true;
            barcodeReader.StopCameraAsync();
            barcodeFrame.IsVisible = false;
            barcodeReader.BarCodeDetectionEnabled = false;
            backButton.IsEnabled = true;
        });
    }

    private async void ManualButton_Clicked(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ManualButton.IsEnabled = false;
            ManualButtonFrame.IsVisible = false;
            VolverButtonFrame.IsVisible = true;
            scanButtonFrame.IsVisible = false;
            ComenzarButtonFrame.IsVisible = true;
            SelectorFrame.IsVisible = true;
            viewModel.IsLoading = true;

        });
        // The pickers cascade in order: direcciones for the area, then departamentos for the
        // chosen dirección, then secciones for the chosen departamento. Each later picker's frame
        // stays hidden until the one before has a selection. The area is read here too, since the
        // load started in OnAppearing may not have set it yet.
        area = await SecureStorage.GetAsync("Area");
        await viewModel.SelectDireccionAsync(area);

        VolverButton.IsEnabled = true;

    }

    private async void DireccionesPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // SelectedIndex falls to -1 when the bound list is cleared or replaced; the check keeps
        // that change from starting a query.
        if (DireccionesPicker.SelectedIndex >= 0)
        {
            if (DireccionesPicker.SelectedItem is PickersModel selectedDireccionModel)
            {
                direccion = selectedDireccionModel.DireccionNombre;
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    viewModel.IsLoading = true;
                    // A new dirección voids the departamento and sección chosen before it.
                    ComenzarButton.IsEnabled = false;
                    SeccionesFrame.IsVisible = false;
                    // The departamentos query needs the dirección stored in the line above, so
                    // direccion has to be set before this call.
                    await viewModel.SelectDepartamentoAsync(area, direccion);
                    DepartamentosFrame.IsVisible = true;
                });
                
            }
 
        }
    }
    private async void DepartamentosPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (DepartamentosPicker.SelectedIndex >= 0)
        {
            if (DepartamentosPicker.SelectedItem is PickersModel selectedDepartamentoModel)
            {
                departamento = selectedDepartamentoModel.DepartamentoNombre;
                
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    viewModel.IsLoading = true;
                    ComenzarButton.IsEnabled = false;
                    await viewModel.SelectSeccionAsync(area, direccion, departamento);
                });
                SeccionesFrame.IsVisible = true;
            }
        }
    }

    private void SeccionesPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (SeccionesPicker.SelectedIndex >= 0)
        {
            if (SeccionesPicker.SelectedItem is PickersModel selectedSeccionModel)
            {
                seccion = selectedSeccionModel.SeccionNombre;
                // COMENZAR is enabled only once all three pickers have a value, and a new
                // dirección or departamento disables it again, so the search string never carries
                // a missing or earlier field from this path.
                ComenzarButton.IsEnabled = true;
            }

        }
    }

    private void VolverButton_Clicked(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            viewModel.IsLoading = false;
            ManualButtonFrame.IsVisible = true;
            ManualButton.IsEnabled = true;
            ManualButton.IsVisible = true;
            ComenzarButtonFrame.IsVisible = false;
            scanButtonFrame.IsVisible = true;
            scanButtonFrame.IsEnabled = true;
            backButtonFrame.IsVisible = false;
            SelectorFrame.IsVisible = false;
            VolverButtonFrame.IsVisible = false;
            viewModel.IsPickerEnabled = false;
            DepartamentosFrame.IsVisible = false;
            SeccionesFrame.IsVisible = false;
            // Clearing Direcciones empties the first picker; the next ManualButton_Clicked reloads
            // it through SelectDireccionAsync.
            viewModel.Direcciones.Clear();
        });
        
        
    }

    private async void ComenzarButton_Clicked(object sender, EventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
          
            VolverButton.IsEnabled = false;
            viewModel.IsLoading = true;
            ComenzarButton.IsEnabled = false;

        });
        string serverData = await SecureStorage.Default.GetAsync("ServerDataString");
        // Generar la cadena de búsqueda
        string busqueda = $"{area},{direccion},{departamento},{seccion}";
        var consultaDependencia = new ConsultaDependencia(serverData);
        bienes = await consultaDependencia.ConsultarDependenciaPorCodigoBarras(busqueda);

        // Para verificar que la conexion es valida. !null
        if (bienes == null)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                viewModel.IsLoading = false;
                await DisplayAlert("Error", "No se encuentran datos para esta dependencia.", "Volver");
                VolverButton.IsEnabled = true;
            });
            return;
        }

        // Que no devuelva error pero que no haya datos de la consulta
        if (bienes.Count==0)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                viewModel.IsLoading = false;
                await DisplayAlert("Error", "No se encuentran bienes en esta dependencia.", "Volver");
                VolverButton.IsEnabled = true;
                ComenzarButton.IsEnabled = false;
                viewModel.IsPickerEnabled = false;
                DepartamentosFrame.IsVisible = false;
                SeccionesFrame.IsVisible = false;
                viewModel.Direcciones.Clear();
                // The list of direcciones is reloaded for the stored area so a new choice can
                // start from the first picker after the cascade has been cleared.
                await viewModel.SelectDireccionAsync(area);
            });
        }
        else
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                
                SelectorFrame.IsVisible = false;
                VolverButtonFrame.IsVisible = false;
                ManualButtonFrame.IsVisible = true;
                ComenzarButtonFrame.IsVisible = false;
                scanButtonFrame.IsVisible = true;
                // The scan button is disabled here; OnAppearing enables it again when the user
                // comes back from DependencyPage.
                scanButton.IsEnabled = false;
                viewModel.IsPickerEnabled = false;
                DepartamentosFrame.IsVisible = false;
                SeccionesFrame.IsVisible = false;
                viewModel.Direcciones.Clear();
            });
            await Shell.Current.Navigation.PushModalAsync(new DependencyPage(bienes));
        }
    }

    /// <summary>
    /// The camera is stopped and the selector is folded back when the page is left, so returning
    /// with OnAppearing starts from the scan-or-manual choice.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await barcodeReader.StopCameraAsync();
            barcodeFrame.IsVisible = false;
            ComenzarButtonFrame.IsVisible = false;
            barcodeReader.BarCodeDetectionEnabled = false;
            VolverButtonFrame.IsVisible = false;
            viewModel.IsPickerEnabled = false;
            DepartamentosFrame.IsVisible = false;
            SeccionesFrame.IsVisible = false;
            viewModel.Direcciones.Clear();
            ManualButtonFrame.IsVisible = true;
        });
        
    }

    /// <summary>
    /// The label text must be exactly four comma-separated fields with no spaces around the commas:
    /// the first field is letters, accented vowels and spaces only, and the other three also allow
    /// digits. For example "Salud,Dir 1,Depto 2,Seccion A" matches; "Salud,Dir 1,Depto 2" and a
    /// value with ñ do not.
    /// </summary>
    [GeneratedRegex("^[A-Za-záéíóúÁÉÍÓÚ ]+,[A-Za-záéíóúÁÉÍÓÚ0-9 ]+,[A-Za-záéíóúÁÉÍÓÚ0-9 ]+,[A-Za-záéíóúÁÉÍÓÚ0-9 ]+$")]
    private static partial Regex EtiquetaDependenciaRegex();
}
