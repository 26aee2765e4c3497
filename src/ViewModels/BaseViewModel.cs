/*
 * Shared view-model base that holds the header data shown across pages: client name and logo, user
 * name, area, version text and a loading flag. The constructor sets defaults and then starts
 * CargarDatosAsync in the background without awaiting it, so these properties fill in after
 * construction. That method runs the four loaders one after another, each reading SecureStorage or
 * the app data folder inside a main-thread callback so the property change notifications are
 * raised on the UI thread. Relay commands open a URL, push the logout page for a logout or a
 * server change, and push the area page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LectorQRCyvotor.Views;

namespace LectorQRCyvotor.ViewModels
{
    public partial class BaseViewModel : ObservableObject
    {
        /// <summary>
        /// Set true while the change-server and change-area commands run.
        /// </summary>
        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]        
        private string nombreCliente;

        [ObservableProperty]
        private ImageSource logoCliente;

        [ObservableProperty]
        private string nombreUsuario;

        [ObservableProperty]        
        private string area;

        /// <summary>
        /// Stored area value, or its fallback, before it is formatted into Area.
        /// </summary>
        [ObservableProperty]
        private string areaRaw;

        [ObservableProperty]
        private string versionString;



        public BaseViewModel()
        {
            this.IsLoading = false;
            string version = AppInfo.VersionString;
            string year = DateTime.Now.Year.ToString();

            this.LogoCliente = null;
            this.VersionString = $"Versión {version} \n Copyright © 2006-{year} Cyvotor Group\nAll Rights Reserved.";
            
            // The task is discarded, so the constructor returns before loading finishes, and bound
            // views pick up each value through its change notification.
            _ = Task.Run(async () => 
            {
                await CargarDatosAsync();                
            });

        }

        public async Task CargarDatosAsync()
        {
            await this.CargarLogoCliente();
            await this.CargarAreaAsync();
            await this.CargarNombreClienteAsync();
            await this.CargarNombreUsuarioAsync();
            
        }

        public async Task CargarAreaAsync()
        {
            
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                AreaRaw = await SecureStorage.Default.GetAsync("Area");

                // A missing key returns null, and the fallback keeps the ToUpper call below from
                // receiving null. For example, a stored "norte" yields Area "AREA NORTE\n".
                AreaRaw ??= "Municipal";

                Area = "AREA " + AreaRaw.ToUpper() + "\n";

            });
            
        }

        public async Task CargarLogoCliente()
        {            
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                string logoClientePath= Path.Combine(FileSystem.AppDataDirectory, "ClientLogo");

                // With no logo file, LogoCliente keeps the null set in the constructor.
                if(File.Exists(logoClientePath))
                {
                    // The bytes are read once, and the factory wraps a new MemoryStream around the
                    // same array each time the image asks for a stream.
                    byte[] logoByteArray = File.ReadAllBytes(logoClientePath);
                    this.LogoCliente = ImageSource.FromStream(() => new MemoryStream(logoByteArray));
                }
            });
        }
        public async Task CargarNombreClienteAsync()
        {            
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var title = await SecureStorage.Default.GetAsync("ClientTitle");                
                // A missing title gives "I. Municipalidad".
                this.NombreCliente = "I. " + (title ?? "Municipalidad");
            });
        }
        public async Task CargarNombreUsuarioAsync()
        {            
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {                
                var usuarioName = await SecureStorage.Default.GetAsync("UserNameToSee");                
                // A missing key falls back to "Usuario", giving "\n- Usuario -\n".
                this.NombreUsuario = "\n- " + (usuarioName ?? "Usuario") + " -\n";
            });

        }


        [RelayCommand]
        async Task OpenWeb(string url)
        {
            try
            {
                // Building the Uri is inside the try, so a null or malformed url reaches the same
                // catch as a launcher failure.
                await Launcher.OpenAsync(new Uri(url));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error al abrir el navegador: " + ex.Message);
                var aviso = "No es posible abrir el navegador web.\n " + ex.Message;
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await Shell.Current.DisplayAlert("Error", aviso, "OK");
                });
            }
        }

        [RelayCommand]
        public async Task ToLogout()
        {
            // Logout and server change share LogoutPage and differ only in the action passed to
            // its view-model.
            var page = new LogoutPage(new LogoutPageViewModel(LogoutPageViewModel.ActionToPerform.Logout));
            await Shell.Current.Navigation.PushModalAsync(page);
        }

        [RelayCommand]
        public async Task ToChangeServer()
        {            
            this.IsLoading = true;
            await MainThread.InvokeOnMainThreadAsync(async () => 
            {
                // DisplayAlert returns true only for "Continuar". Cancelling skips navigation.
                var answer = await Shell.Current.DisplayAlert("ATENCIÓN", "Esta acción implica la eliminación de datos de conexión, lo que puede requerir la asistencia de servicio técnico. \nPor favor, confirme que desea continuar.", "Continuar", "Cancelar");
                if(answer)
                {
                    var page = new LogoutPage(new LogoutPageViewModel(LogoutPageViewModel.ActionToPerform.ChangeServer));
                    await Shell.Current.Navigation.PushModalAsync(page);
                    
                }
            });
            // Reached after the dialog and any push finish, whichever button was chosen.
            this.IsLoading = false;
        }


        [RelayCommand]
        async Task ChangeArea()
        {            
            this.IsLoading = true;
            var page = new AreaPage();            
            // PushModalAsync completes once the page is shown, so IsLoading is cleared while the
            // area page is still open.
            await Shell.Current.Navigation.PushModalAsync(page);
            this.IsLoading = false;
        }


    }
}
