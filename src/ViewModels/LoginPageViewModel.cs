/*
 * Handles a login attempt. It reads the stored server connection string, rewrites its database
 * name prefix, and checks the user's credentials through UserConection. Only a successful check
 * loads data and returns true.
 */
using LectorQRCyvotor.Models;
using LectorQRCyvotor.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.Threading.Tasks;


namespace LectorQRCyvotor.ViewModels
{
    public class LoginPageViewModel : BaseViewModel
    {

        ServerModel? _userModel;

        public ServerModel UserModel
        {
            get => _userModel;
            set => SetProperty(ref _userModel, value);
        }

        private UserConection? userConection;
        string? serverDataString;

        public LoginPageViewModel()
        {
            UserModel = new ServerModel();
        }

        public async Task<bool> AttemptUserConnectionAsync(string userName, string password)
        {


            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                serverDataString = await SecureStorage.Default.GetAsync("ServerDataString");
                // Replaces every occurrence of the prefix, so "Sist_Inventario_X" becomes
                // "Administracion_X" and the login runs against that database instead.
                serverDataString = serverDataString.Replace("Sist_Inventario_", "Administracion_");
            });
            userConection = new UserConection(serverDataString);

            if (await userConection.UserConectionAsync(userName, password))
            {
                // Data is loaded before returning true, so callers see loaded data once this
                // method succeeds.
                await CargarDatosAsync();
                return true;
            }

            return false;
        }


    }
}
