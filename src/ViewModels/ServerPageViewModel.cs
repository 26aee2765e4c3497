/*
 * Builds a SQL Server connection string from the fields of ServerModel and tests it through
 * ServerConection. Only when that test succeeds does it load the client logo and then the area.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LectorQRCyvotor.Models;
using LectorQRCyvotor.Services;
using Microsoft.Data.SqlClient;

namespace LectorQRCyvotor.ViewModels
{
    public partial class ServerPageViewModel : BaseViewModel
    {
        [ObservableProperty]
        private ServerModel _serverModel;

        private readonly ServerConection serverConection;
        /// <summary>
        /// This holds the most recently built connection string. It is assigned on the main thread
        /// before the connection test reads it.
        /// </summary>
        private string _serverDataString;
        public ServerPageViewModel()
        {
            ServerModel = new ServerModel();
            serverConection = new ServerConection();
        }

        public async Task<bool> AttemptServerConnectionAsync()
        {
            // The database name is derived from the client name, so ClientName "Norte" targets
            // "Sist_Inventario_Norte.NET". The builder escapes each value, so a password
            // containing ';' cannot split the string.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                // Modificar la cadena de conexión: cada valor va escapado y la conexión cifrada,
                // con el certificado del servidor verificado
                _serverDataString = new SqlConnectionStringBuilder
                {
                    DataSource = ServerModel.ServerIP,
                    InitialCatalog = $"Sist_Inventario_{ServerModel.ClientName}.NET",
                    UserID = ServerModel.SqlUser,
                    Password = ServerModel.SqlPassword,
                    Encrypt = true,
                    TrustServerCertificate = false
                }.ConnectionString;
            });
            
            // The logo and area loads run in this order, and only after a successful test; a
            // failed test returns false without loading either.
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
