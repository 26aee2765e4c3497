/*
 * Checks a user name and password against the Usuarios table, using the connection string supplied
 * at construction. The password is encrypted first and then matched by a COUNT query. On a match
 * it stores the query text, the user name and the encrypted password in SecureStorage, then looks
 * up the user's display name and stores it too. It waits Constants.MyDelay and returns true. A
 * mismatch shows an alert on the main thread; a SqlException shows an error alert.
 */
using CommunityToolkit.Mvvm.Messaging;
using Eramake;
using LectorQRCyvotor.ViewModels;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using LectorQRCyvotor.Views;
using LectorQRCyvotor.Models;
using ZXing;

namespace LectorQRCyvotor.Services
{
    public class UserConection
    {
        private string _serverDataString;
        private string _userName;
        private string _password;
        private bool result;

        /// <summary>
        /// The string is only stored here; it is not checked until OpenAsync runs.
        /// </summary>
        public UserConection(string serverDataString)
        {
            _serverDataString = serverDataString;
        }

        public async Task<bool> UserConectionAsync(string userName, string password)
        {
            // Guardar las credenciales en el objeto 
            _userName = userName;
            _password = password;

            try
            {
                //Consulta mediante textField a la BD para validar usuario y los parámetros de inicio
                string userDataString = "SELECT COUNT(*) FROM Usuarios WHERE ID_Usuario=@username AND Password=@password";
                string userNameQuery = "SELECT Nombre FROM Usuarios WHERE ID_Usuario=@username";

                // The comparison is made against the encrypted form, so the Password column has to
                // hold the output of this same Encrypt call for the login to match.
                string passwordEncrypted = eCryptography.Encrypt(_password);

                using (SqlConnection serverConnection = new SqlConnection(_serverDataString))
                {
                    await serverConnection.OpenAsync();

                    using (SqlCommand command = new SqlCommand(userDataString, serverConnection))
                    {
                        command.Parameters.AddWithValue("@username", userName);
                        command.Parameters.AddWithValue("@password", passwordEncrypted);

                        // COUNT(*) comes back as an int, so the cast holds. Two or more matching
                        // rows count as a success just like one.
                        int count = (int)await command.ExecuteScalarAsync();

                        if (count > 0)
                        {

                            //Encriptados y almacenamiento en memoria para las sesiones
                            await SecureStorage.Default.SetAsync("UserDataString", userDataString);
                            await SecureStorage.Default.SetAsync("UserNameString", _userName);
                            await SecureStorage.Default.SetAsync("PasswordString", passwordEncrypted);


                            //Se obtiene el nombre a ver del usuario ingresando a la session
                            using (SqlCommand nameCommand = new SqlCommand(userNameQuery, serverConnection))
                            {
                                nameCommand.Parameters.AddWithValue("@username", _userName);

                                // A row is known to exist here because the count above matched.
                                string userNameToSee = (string)await nameCommand.ExecuteScalarAsync();

                                await SecureStorage.SetAsync("UserNameToSee", userNameToSee);

                                // The pause runs before result is set, so the caller receives true
                                // only after it ends.
                                await Task.Delay(Constants.MyDelay);
                                result = true;
                            }

               

                        }
                        else
                        {
                        // The alert is marshalled to the main thread, and result is set to false
                        // inside that lambda.
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await Application.Current.MainPage.DisplayAlert("Error", "Usuario o contraseña incorrecta", "Cerrar");
                            result = false;
                        });

                        }

                    }
                }
            }
            catch (SqlException e)
            {
                // Unlike the mismatch alert above, this alert is called directly on the current
                // thread.
                await Application.Current.MainPage.DisplayAlert("Se ha producido un error", " Error al intentar acceder a la base de datos.\n" + e.Message, "OK");
            }
            return result;
        }
    }
}
