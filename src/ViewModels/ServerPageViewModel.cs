using CommunityToolkit.Mvvm.ComponentModel;
using LectorQRCyvotor.Models;
using LectorQRCyvotor.Services;

namespace LectorQRCyvotor.ViewModels
{
    public partial class ServerPageViewModel : BaseViewModel
    {
        [ObservableProperty]
        private ServerModel _serverModel;

        private readonly ServerConection serverConection;
        private string _serverDataString;
        public ServerPageViewModel()
        {
            ServerModel = new ServerModel();
            serverConection = new ServerConection();
        }

        public async Task<bool> AttemptServerConnectionAsync()
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Modificar la cadena de conexión
                string modifiedConnectionString = $"Server={ServerModel.ServerIP};Database=" +
                    $"Sist_Inventario_{ServerModel.ClientName}.NET;User Id={ServerModel.SqlUser};" +
                    $"Password={ServerModel.SqlPassword};Encrypt=False;TrustServerCertificate=True";


                _serverDataString = modifiedConnectionString;
            });
            
            if (await serverConection.ServerConectionAsync(_serverDataString))
            {
                await CargarLogoCliente();
                await CargarAreaAsync();

                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
