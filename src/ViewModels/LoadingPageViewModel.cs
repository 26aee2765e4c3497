using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using System.Threading.Tasks;

namespace LectorQRCyvotor.ViewModels
{
    //Esta pantalla es para simplemente verificar que se tenga la configuración de
    //conexión al servidor, si no es así, llevar a la ServerPage y si si lo tiene, se
    //verifica que la conexión a la base de datos funciona
    public partial class LoadingPageViewModel : BaseViewModel
    {
        private readonly string messageDos = " Verificando credenciales... ";
        private readonly string messageTres = "Iniciando...";

        [ObservableProperty]
        string loadingText;

        public LoadingPageViewModel()
        {

            IsLoading = true; //Se inicializa que siempre se esta en modo loading al estar en esta pantalla
            LoadingText = "Comencemos...";
        }

        /// <summary>
        /// The command returns at once and the work runs on a thread-pool thread, so every UI
        /// change below is sent back to the main thread.
        /// </summary>
        [RelayCommand]
        void Verificar() => Task.Run(async () =>
        {
            await Task.Delay(2000); // Retrasar 2 segundos
            await VerificarCredencialesAsync(); // Continuar con la verificación de credenciales después del retraso
        });

        private async Task VerificarCredencialesAsync()
        {
            // LoadingText is bound to the view, so it is only changed on the main thread.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                LoadingText = messageDos;          
            });
            await Task.Delay(Constants.MyDelay);
            // A missing key gives an empty result, which sends the user to server setup without
            // trying a connection.
            var serverConnectionString = await SecureStorage.Default.GetAsync("ServerDataString");

            //Si existe una cadena con datos, quiere decir que es posible que haya un error ya que nunca se borra,
            //cuando se borran los datos de alamacenamiento seguro debe ser por
            //cerrar sesión en el dispositivo, verificar la conexion a la base de datos
            if (!string.IsNullOrEmpty(serverConnectionString) && VerifyConnection(serverConnectionString)) //Este comprueba que hay conexion a la base de datos, con los datos almacenados en el dispositivo
            {
                // Login path waits 2000 + 800 + 800 = 3600 ms before loading; server setup path
                // adds another 800 ms, 4400 ms in total.
                await MainThread.InvokeOnMainThreadAsync( async () =>
                {
                    LoadingText = messageTres;
                    await Task.Delay(Constants.MyDelay);
                    await IrAVistaDeConexionUsuarioAsync();
                });
                
            }
            else //Entonces, si no existen los valores, envía al usuario a la pestaaña para colocar los datos de conexion al servidor
            {
                await MainThread.InvokeOnMainThreadAsync( async () =>
                {
                    LoadingText = messageTres;
                    await Task.Delay(Constants.MyDelay);
                    await IrAVistaDeConexionAlServidorAsync();
                });
                             
            }

        }

        private async Task IrAVistaDeConexionAlServidorAsync()
        {
            await Task.Delay(Constants.MyDelay);
            // Replacing MainPage drops the loading page entirely; this runs inside a main-thread
            // call.
            Application.Current.MainPage = new Views.ServerPage();
        }

        private async Task IrAVistaDeConexionUsuarioAsync()
        {
            //Este método se usa para redirigirse a la vista de conexión del usuario una vez que 
            //Todo lo relacionado al servidor esta bien
            //Se va a la pestaña con el logo del cliente

            await CargarLogoCliente();
            // Logo and name are both awaited before LoginPage is created.
            await CargarNombreClienteAsync();
            Application.Current.MainPage = new Views.LoginPage();
        }



        /// <summary>
        /// Returns true only if Open succeeds; the connection is disposed right after. Only
        /// SqlException is caught here.
        /// </summary>
        private static bool VerifyConnection(string serverConnectionString)
        {
            try
            {
                using ( SqlConnection conexion = new(serverConnectionString) )
                {
                    conexion.Open();
                    return true;
                }
            }
            catch (SqlException e)
            {
                // The alert is queued without awaiting, so false is returned before it appears.
                MainThread.InvokeOnMainThreadAsync(() =>
                {

                    Application.Current.MainPage.DisplayAlert("Se ha producido un error", $" Error al intentar acceder a la base de datos.\n{e.Message}\n  Por favor, verifique su conexión a internet o inténtelo de nuevo más tarde.", "OK");
                });
                return false;
            }
        }

  
    }
}
