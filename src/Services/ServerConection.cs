/*
 * Tests a SQL Server connection string by opening it and reading the client logo and client name
 * from the Parametros row for a fixed area. On a match it writes the logo to a file in app data
 * and fills a new BaseViewModel with the name and image. It then saves the connection string,
 * client name and area to SecureStorage and returns true. A SqlException is shown to the user in
 * an alert instead of being rethrown.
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
using System.IO;

namespace LectorQRCyvotor.Services
{
    public class ServerConection
    {
        private bool result;
        private string cliente;
        private byte[] logo;
        /// <summary>
        /// This fixed value filters the Parametros query and is also what gets saved under the
        /// "Area" key, so both always agree.
        /// </summary>
        private readonly string area = "Municipal";
        public ServerConection() { }

        public async Task<bool> ServerConectionAsync(string serverDataString)
        {
            try
            {
            
                using (SqlConnection connection = new SqlConnection(serverDataString))
                {
                    await connection.OpenAsync();

                    // The area is passed as a parameter rather than spliced into the SQL text.
                    string query = "SELECT Logo, Municipalidad FROM  Parametros WHERE Area = @Area";

                    using (SqlCommand command = new SqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@Area", area);

                        using (SqlDataReader reader = await command.ExecuteReaderAsync())
                        {
                            // Only the first matching row is used; if there is none, result is
                            // left as it was and no alert is shown.
                            if (reader.Read())
                            {
                                BaseViewModel bvm = new BaseViewModel();

                                // The lambda reads from the open reader, so it has to be awaited
                                // here, before the using blocks dispose the reader and connection.
                                await MainThread.InvokeOnMainThreadAsync(async () =>
                                {
                                    // A NULL or non-binary Logo becomes an empty array, so the
                                    // file write and the stream below still receive an array.
                                    logo = reader["Logo"] as byte[] ?? Array.Empty<byte>();
                                    cliente = reader["Municipalidad"].ToString();

                                    // Guardar el logo en un directorio específico dentro de la carpeta de datos de la aplicación
                                    string logoFileName = "ClientLogo";
                                    // The file name is fixed, so each successful call overwrites
                                    // the logo saved by the previous one.
                                    string logoFilePath = Path.Combine(FileSystem.AppDataDirectory, logoFileName);
                                    File.WriteAllBytes(logoFilePath, logo);

                                    //Modelo del Cliente
                                    bvm.NombreCliente = cliente;
                                    // The factory builds a fresh MemoryStream each time the image
                                    // is loaded, reading whatever the logo field holds at that
                                    // moment.
                                    bvm.LogoCliente = ImageSource.FromStream(() => new MemoryStream(logo));

                                    //Datasring del servidor para almacenar y desencriptar
                                    await SecureStorage.Default.SetAsync("ServerDataString", serverDataString);


                                    //Encriptado y almacenamiento en memoria para las sesiones con el nombre del cliente
                                    await SecureStorage.Default.SetAsync("ClientTitle", cliente);
                                    await SecureStorage.Default.SetAsync("Area", area);

                                });
                                // This runs only after the main-thread work, including every
                                // SecureStorage write, has finished.
                                result = true;
                            }
                        }
                    }
                    }
                }
                catch (SqlException e)
                {
                // Only SqlException is handled here; any other exception type propagates to the
                // caller.
                await Application.Current.MainPage.DisplayAlert("Se ha producido un error", " Error al intentar acceder a la base de datos.\n" + e.Message, "OK");
                }
                return result;
            }
    }
}
