/*
 * Code-behind for a page that checks a dependency's list of assets by scanning QR inventory labels
 * with the camera. The constructor wraps the given list in a DependencyPageViewModel. The scan
 * button starts the camera and detection. Each detected code is either marked as scanned in the
 * view model's Bienes, reported as already scanned, or looked up through ConsultaBienes and added
 * to BienesMal. Selecting a list item fetches that asset and opens AssetPage modally. The save
 * button runs a set of confirmations before swapping to a comment panel, and the finish button
 * calls GuardarInventario and returns to MainPage. Two boolean flags stop the detection and
 * selection handlers from overlapping with themselves.
 */
using Camera.MAUI;
using System.Text.RegularExpressions;
using LectorQRCyvotor.ViewModels;
using LectorQRCyvotor.Models;
using LectorQRCyvotor.Services;

namespace LectorQRCyvotor.Views;

public partial class DependencyPage : ContentPage
{
    /// <summary>
    /// Last asset returned by ConsultarBienPorCodigoBarras; the detection and selection handlers
    /// both overwrite it before reading it.
    /// </summary>
    private BienModel bien;
    /// <summary>
    /// True while one detected code is being handled; detection events that arrive meanwhile are
    /// dropped, not queued.
    /// </summary>
    private bool isScanning = false;
    /// <summary>
    /// True while a selection lookup and navigation are in progress; further selection events
    /// return at once.
    /// </summary>
    private bool isProcessingSelection = false;
    /// <summary>
    /// Loads no XAML controls and sets no BindingContext, unlike the constructor below, which every
    /// handler here depends on.
    /// </summary>
    public DependencyPage()
    {
    }

    /// <summary>
    /// Loads the XAML, wraps the incoming list in the view model, and limits decoding to QR codes.
    /// </summary>
    public DependencyPage(List<ListaBienesModel> bienes)
    {
        InitializeComponent();
        BindingContext = new DependencyPageViewModel(bienes);
        // ReadMultipleCodes can yield several results per frame, but the detection handler reads
        // only the first one; TryHarder off keeps ZXing on its faster, less exhaustive decode.
        barcodeReader.BarCodeOptions = new Camera.MAUI.ZXingHelper.BarcodeDecodeOptions
        {
            ReadMultipleCodes = true,
            TryHarder = false,
            PureBarcode = false,
            PossibleFormats = { ZXing.BarcodeFormat.QR_CODE }
        };
    }

    /// <summary>
    /// On every appearance the Shutter element is played silently for 300 ms and stopped; later
    /// scan feedback plays the same element at volume 1.
    /// </summary>
    protected override void OnAppearing()
	{
        base.OnAppearing();

        MainThread.BeginInvokeOnMainThread(async () => {

			Shutter.Volume = 0;
			Shutter.Play();

			await Task.Delay(300);

			Shutter.Stop();
		});
    }

    private void BarcodeReader_CamerasLoaded(object sender, EventArgs e)
    {
        // With no cameras found nothing is selected and the page keeps no camera; otherwise the
        // first entry is used.
        if (barcodeReader.Cameras.Count > 0)
        {
            barcodeReader.Camera = barcodeReader.Cameras.First();
            barcodeReader.ForceAutoFocus();
            // Detection rate starts at 33 here and is raised to 100 when scanning begins.
            barcodeReader.BarCodeDetectionFrameRate = 33;
        }
    }

    /// <summary>
    /// The scan button stays disabled until OffCameraButton_Clicked re-enables it; the camera is
    /// started and Constants.MyDelay awaited before the panels switch to the camera view and
    /// detection is switched on.
    /// </summary>
    private async void ScanButton_Clicked(object sender, EventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            scanButton.IsEnabled = false;
            await barcodeReader.StartCameraAsync();
            await Task.Delay(Constants.MyDelay);
            logoCliente.IsVisible = false;
            titleFrame.IsVisible = false;
            locationFrame.IsVisible = false;
            cameraFrame.IsVisible = true;
            backButtonFrame.IsVisible = false;
            barcodeReader.BarCodeDetectionFrameRate = 100;
            barcodeReader.IsVisible = true;
            barcodeReader.BarCodeDetectionEnabled = true;
            offCameraButtonFrame.IsVisible = true;
            // Saving becomes possible only once scanning has started.
            guardarButton.IsEnabled = true;
        });
    }

    /// <summary>
    /// Reverses the scan view: detection is disabled before the camera is stopped, and the back
    /// button reappears only after the stop completes.
    /// </summary>
    private async void OffCameraButton_Clicked(object sender, EventArgs e)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            cameraFrame.IsVisible = false;
            logoCliente.IsVisible = true;
            titleFrame.IsVisible = true;
            locationFrame.IsVisible = true;
            offCameraButtonFrame.IsVisible = false;
            scanButton.IsEnabled = true;
            barcodeReader.BarCodeDetectionEnabled = false;
            await barcodeReader.StopCameraAsync();
            backButtonFrame.IsVisible = true;
        });
    }

    /// <summary>
    /// Accepts only four hyphen-separated digit groups of lengths 3, 3, 3 and 4, e.g.
    /// "123-456-789-0123"; extra characters or spaces fail the match.
    /// </summary>
    [GeneratedRegex(@"^\d{3}-\d{3}-\d{3}-\d{4}$")]
    private static partial Regex EtiquetaInventarioRegex();

    /// <summary>
    /// Because every branch below is awaited inside the try, isScanning stays set for the whole
    /// feedback cycle. For a new matching label that is MyDelay + 100 + 900 + 2000 ms, so no other
    /// code is processed during that time.
    /// </summary>
    public async void BarcodeReader_BarcodeDetected(object sender, Camera.MAUI.ZXingHelper.BarcodeEventArgs args)
    {
        if (isScanning)
        {
            return;
        }

        try
        {
            // Set inside the try so the finally always clears it, even if an exception ends the
            // handler.
            isScanning = true;
            var viewModel = (DependencyPageViewModel)BindingContext;

            var codigoEscaneado = args.Result.FirstOrDefault()?.Text;

            // The raw code is shown in LectorResult only after MyDelay, whether or not it proves
            // valid.
            await Task.Delay(Constants.MyDelay);

            viewModel.LectorResult = codigoEscaneado;

            // Valid labels get audible and visual feedback and then a lookup; anything else only
            // triggers an error alert.
            if (EtiquetaInventarioRegex().IsMatch(codigoEscaneado))
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Hides the camera view for 100 ms as a flash while the shutter plays audibly,
                    // then stops the sound about one second after it started.
                    barcodeReader.IsVisible = false;
                    Shutter.Volume = 1;
                    Shutter.Play();

                    await Task.Delay(100);
                    barcodeReader.IsVisible = true;

                    await Task.Delay(900);
                    Shutter.Stop();

                    // Matching is an exact string comparison between CodigoFormatted and the
                    // scanned text.
                    var bienEscaneado = viewModel.Bienes.FirstOrDefault(b => b.CodigoFormatted == codigoEscaneado);

                    if (bienEscaneado != null)
                    {
                        // A first scan flags the item and clears the message after 2 s; a repeat
                        // scan of the same item shows the already-scanned notice instead.
                        if (!bienEscaneado.IsScanned)
                        {
                            bienEscaneado.IsScanned = true;
                            await Task.Delay(2000);
                            viewModel.LectorResult = "";
                        }
                        else
                        {
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                            {
                                viewModel.LectorResult = "Esa etiqueta ya fue \nescaneada";
                                await Task.Delay(2000);
                                viewModel.LectorResult = "";
                            });
                        }
                    }
                    else if (!viewModel.BienesMal.Any(bm => bm.CodigoFormatted == codigoEscaneado))
                    {
                        // Only codes absent from both Bienes and BienesMal reach the server; a new
                        // service is built each time from the connection string stored under
                        // "ServerDataString".
                        var servicio = new ConsultaBienes(await SecureStorage.Default.GetAsync("ServerDataString"));

                        bien = await servicio.ConsultarBienPorCodigoBarras(codigoEscaneado);

                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            if (bien != null)
                            {
                                // Stored with IsScanned true, so scanning the same foreign code
                                // again falls to the already-scanned branch through the BienesMal
                                // check.
                                viewModel.BienesMal.Add(new ListaBienesModel
                                {
                                    CodigoFormatted = codigoEscaneado,
                                    Descripcion = bien.Descripcion,
                                    Direccion = bien.Direccion,
                                    Departamento = bien.Departamento,
                                    Seccion = bien.Seccion,
                                    IsScanned = true
                                });

                                viewModel.LectorResult = "Bien no pertenece \na esta dependencia";
                                await Task.Delay(2000);
                                viewModel.LectorResult = "";
                            }
                            else
                            {
                                // A null result from the lookup means the server had no asset for
                                // this label.
                                await MainThread.InvokeOnMainThreadAsync(async () =>
                                {
                                    viewModel.LectorResult = "No hay datos para \nesa etiqueta";
                                    await Task.Delay(2000);
                                    viewModel.LectorResult = "";
                                });
                            }
                        });

                    }
                    else
                    {
                        // Reached when the code is already in BienesMal, i.e. a foreign asset
                        // scanned earlier.
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            viewModel.LectorResult = "Esa etiqueta ya fue \nescaneada";
                            await Task.Delay(2000);
                            viewModel.LectorResult = "";
                        });
                    }
                });
            }
            else
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // The alert is awaited, so isScanning stays set until the user closes it.
                    await Shell.Current.DisplayAlert("Error", "No es una etiqueta de inventario válida", "Cerrar");

                    viewModel.LectorResult = "";
                });
            }

        }
        finally
        {
            isScanning = false;
        }
    }

    /// <summary>
    /// Each selection triggers a server lookup followed by a modal AssetPage; the flag drops events
    /// raised while that is still running.
    /// </summary>
    private async void CollectionView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isProcessingSelection)
        {
            return;
        }

        try
        {
            isProcessingSelection = true;
            activityIndicator.IsRunning = true;
            activityIndicator.IsVisible = true;

            // An empty selection, such as when the selection is cleared, skips the lookup, but the
            // indicator still shows briefly.
            if (e.CurrentSelection.Any())
            {
                if (e.CurrentSelection.FirstOrDefault() is ListaBienesModel seleccion)
                {
                    var barcodeValue = seleccion.CodigoFormatted;

                    // Fetches the asset by code rather than passing the selected item, so
                    // AssetPage receives whatever the server returns for that code, which may be
                    // null.
                    var servicio = new ConsultaBienes(await SecureStorage.Default.GetAsync("ServerDataString"));
                    bien = await servicio.ConsultarBienPorCodigoBarras(barcodeValue);

                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Shell.Current.Navigation.PushModalAsync(new AssetPage(bien));
                    });
                }
            }
        }
        finally
        {
            // Cleared in the finally so the indicator and guard reset even if the lookup or
            // navigation throws.
            activityIndicator.IsRunning = false;
            activityIndicator.IsVisible = false;
            isProcessingSelection = false;
        }   
    }

    /// <summary>
    /// The save button is disabled at once and re-enabled here only when the user chooses "Volver".
    /// Every other path swaps panels and leaves it disabled until ScanButton_Clicked enables it
    /// again.
    /// </summary>
    private async void GuardarButton_Clicked(object sender, EventArgs e)
    {
        guardarButton.IsEnabled = false;

        DependencyPageViewModel viewModel = (DependencyPageViewModel)BindingContext;

        // First asks about unscanned items, then about foreign items in BienesMal; each answer
        // leads either to the comment panel or to a review of the foreign list.
        if (viewModel.Bienes.Any(bien => !bien.IsScanned))
        {
            if (await DisplayAlert("Mensaje", "Existen bienes aún sin escanear.\n ¿Desea continuar o volver?", "Continuar", "Volver"))
            {
                if (viewModel.BienesMal.Count > 0)
                {
                    // In this prompt the accept button is "Continuar", so true goes to the comment
                    // panel; the prompt at 337 puts "Ver Bienes" first, so there true shows the
                    // list.
                    if (await DisplayAlert("Mensaje", "Existen bienes que no pertenecen a esta dependencia.\n ¿Desea verlos o continuar?", "Continuar", "Ver Bienes"))
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            listFrame.IsVisible = false;
                            comentaryFrame.IsVisible = true;
                            guardarButtonFrame.IsVisible = false;
                            cameraFrame.IsVisible = false;
                            barcodeReader.BarCodeDetectionEnabled = false;
                            await barcodeReader.StopCameraAsync();
                            scanButtonFrame.IsVisible = false;
                            logoCliente.IsVisible = true;
                            titleFrame.IsVisible = true;
                            locationFrame.IsVisible = true;
                            backButtonFrame.IsVisible = true;
                            logoCliente.IsVisible = true;
                            titleFrame.IsVisible = true;
                            locationFrame.IsVisible = true;
                            offCameraButtonFrame.IsVisible = false;
                            continuarButtonFrame.IsVisible = false;
                            finishButtonFrame.IsVisible = true;
                        });
                    }
                    else
                    {
                        // Shows the foreign items by pointing collectionView at BienesMal.
                        // continuarButtonFrame then leads to Continuar_Button_Clicked and on to
                        // the comment panel.
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            activityIndicator.IsRunning = true;
                            activityIndicator.IsVisible = true;
                            cameraFrame.IsVisible = false;
                            barcodeReader.BarCodeDetectionEnabled = false;
                            await barcodeReader.StopCameraAsync();
                            // Replaces the list source directly rather than through the view
                            // model, so the original Bienes list is no longer shown.
                            collectionView.ItemsSource = viewModel.BienesMal;
                            scanButtonFrame.IsVisible = false;
                            continuarButtonFrame.IsVisible = true;
                            cameraFrame.IsVisible = false;
                            logoCliente.IsVisible = true;
                            titleFrame.IsVisible = true;
                            locationFrame.IsVisible = true;
                            offCameraButtonFrame.IsVisible = false;
                            backButtonFrame.IsVisible = true;
                            activityIndicator.IsVisible = false;
                        });
                    }
                }
                else
                {
                    // No foreign items: goes straight to the comment panel after stopping the
                    // camera.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        listFrame.IsVisible = false;
                        comentaryFrame.IsVisible = true;
                        guardarButtonFrame.IsVisible = false;
                        cameraFrame.IsVisible = false;
                        barcodeReader.BarCodeDetectionEnabled = false;
                        await barcodeReader.StopCameraAsync();
                        scanButtonFrame.IsVisible = false;
                        backButtonFrame.IsVisible = true;
                        logoCliente.IsVisible = true;
                        titleFrame.IsVisible = true;
                        locationFrame.IsVisible = true;
                        offCameraButtonFrame.IsVisible = false;
                        continuarButtonFrame.IsVisible = false;
                        finishButtonFrame.IsVisible = true;
                    });
                }
            }
            else
            {
                // Choosing "Volver" keeps the current view and lets the user press save again.
                guardarButton.IsEnabled = true;
            }

        }
        else
        {
            if (viewModel.BienesMal.Count > 0)
            {
                // Here accept means "Ver Bienes", the reverse of the prompt at 261.
                if (await DisplayAlert("Mensaje", "Existen bienes que no pertenecen a esta dependencia.\n ¿Desea verlos o continuar?", "Ver Bienes", "Continuar"))
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        activityIndicator.IsRunning = true;
                        activityIndicator.IsVisible = true;
                        cameraFrame.IsVisible = false;
                        barcodeReader.BarCodeDetectionEnabled = false;
                        await barcodeReader.StopCameraAsync();
                        collectionView.ItemsSource = viewModel.BienesMal;
                        scanButtonFrame.IsVisible = false;
                        continuarButtonFrame.IsVisible = true;
                        cameraFrame.IsVisible = false;
                        logoCliente.IsVisible = true;
                        titleFrame.IsVisible = true;
                        locationFrame.IsVisible = true;
                        offCameraButtonFrame.IsVisible = false;
                        backButtonFrame.IsVisible = true;
                        activityIndicator.IsVisible = false;
                    });
                }
                else
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        listFrame.IsVisible = false;
                        comentaryFrame.IsVisible = true;
                        guardarButtonFrame.IsVisible = false;
                        cameraFrame.IsVisible = false;
                        barcodeReader.BarCodeDetectionEnabled = false;
                        await barcodeReader.StopCameraAsync(); 
                        scanButtonFrame.IsVisible = false;
                        backButtonFrame.IsVisible = true;
                        logoCliente.IsVisible = true;
                        titleFrame.IsVisible = true;
                        locationFrame.IsVisible = true;
                        offCameraButtonFrame.IsVisible = false;
                        continuarButtonFrame.IsVisible = false;
                        finishButtonFrame.IsVisible = true;
                    });
                }
            }
            else
            {
                // Every item scanned and none foreign: no prompt, straight to the comment panel.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    listFrame.IsVisible = false;
                    comentaryFrame.IsVisible = true;
                    guardarButtonFrame.IsVisible = false;
                    cameraFrame.IsVisible = false;
                    barcodeReader.BarCodeDetectionEnabled = false;
                    await barcodeReader.StopCameraAsync(); 
                    scanButtonFrame.IsVisible = false;
                    backButtonFrame.IsVisible = true;
                    logoCliente.IsVisible = true;
                    titleFrame.IsVisible = true;
                    locationFrame.IsVisible = true;
                    offCameraButtonFrame.IsVisible = false;
                    continuarButtonFrame.IsVisible = false;
                    finishButtonFrame.IsVisible = true;
                });
            }
        }
    }

    /// <summary>
    /// Each keystroke overwrites the view model's Observacion with the whole current text.
    /// </summary>
    private void ObservacionesEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        ((DependencyPageViewModel)BindingContext).Observacion = e.NewTextValue;
    }

    /// <summary>
    /// Moves from the foreign-item review to the comment panel; the camera was already stopped on
    /// the path that showed this button.
    /// </summary>
    private void Continuar_Button_Clicked(object sender, EventArgs e)
    {
        listFrame.IsVisible = false;
        comentaryFrame.IsVisible = true;
        continuarButtonFrame.IsVisible = false;
        finishButtonFrame.IsVisible = true;
    }

    /// <summary>
    /// Navigates to the absolute route "//MainPage" only when GuardarInventario returns true. On
    /// false the page stays put and IsLoading is not reset here.
    /// </summary>
    private async void FinishButton_Clicked(object sender, EventArgs e)
    {
        var viewModel = (DependencyPageViewModel)BindingContext;
        if (await viewModel.GuardarInventario())
        {
            viewModel.IsLoading = false;
            await Shell.Current.GoToAsync("//MainPage");
        }
    }
}
