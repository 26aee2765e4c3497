/*
 * Loads the areas a user may choose from a SQL Server database and stores the chosen area in
 * SecureStorage. InitializeAsync reads the connection and user credentials from SecureStorage,
 * queries the user's distinct area names, and adds each one to Areas on the main thread. A finally
 * block then ends loading and shows the picker whatever the query's outcome. The constructor
 * subscribes the view model to its own PropertyChanged, so each change of SelectedArea is written
 * under the "Area" key.
 */
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.SqlClient;
using LectorQRCyvotor.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace LectorQRCyvotor.ViewModels
{
	public partial class AreaPageViewModel : BaseViewModel
	{
		[ObservableProperty]
		ObservableCollection<PickersModel> areas;
		[ObservableProperty]
		PickersModel selectedArea;
		[ObservableProperty]
		string pickerTitle;

		[ObservableProperty]
		bool isAreasFrameVisible;

		/// <summary>
		/// Starts in a loading state with the picker hidden and Areas empty; InitializeAsync must
		/// be called afterwards to fill the list and reveal the frame.
		/// </summary>
		public AreaPageViewModel()
		{
			IsAreasFrameVisible = false;
			IsLoading = true;
			Areas = new ObservableCollection<PickersModel>();
			PickerTitle = "";
			PropertyChanged += AreaPageViewModel_PropertyChanged;
		}

		/// <summary>
		/// Fires for every property change, including IsLoading and PickerTitle, but only a
		/// SelectedArea change saves anything.
		/// </summary>
		private async void AreaPageViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Asegúrate de que el cambio está relacionado con SelectedArea
			if (e.PropertyName == nameof(SelectedArea))
			{
				// Llama al método que guarda el área en SecureStorage
				await SaveSelectedAreaAsync();
			}
		}
		public async Task InitializeAsync()
		{
			await SelectAreaAsync();
		}

		private async Task SelectAreaAsync()
		{
			// Obtener credenciales de SecureStorage
			string _serverIP = await SecureStorage.Default.GetAsync("MyServerIPString");
			string _client = await SecureStorage.Default.GetAsync("MyClientNameString");
			string _dbUser = await SecureStorage.Default.GetAsync("MySqlUserString");
			string _dbPassword = await SecureStorage.Default.GetAsync("MySqlPasswordString");
			string _username = await SecureStorage.Default.GetAsync("MyUserNameString");
			string _password = await SecureStorage.Default.GetAsync("MyUserPasswordString");

			// Only SqlException is handled here; the finally block runs either way.
			try
			{
				// The database name is built from the stored client name, so each client reads its
				// own Administracion_ database. Each value is escaped by the builder.
				string serverConnectionString = new SqlConnectionStringBuilder
				{
					DataSource = _serverIP,
					InitialCatalog = $"Administracion_{_client}.NET",
					UserID = _dbUser,
					Password = _dbPassword,
					Encrypt = true
				}.ConnectionString;

				// Consulta SQL con transformación de valores en AreaNombre
				string userDataString = @"
            SELECT DISTINCT
                CASE Codigo_Area 
                    WHEN '1' THEN 'Municipal'
                    WHEN '2' THEN 'Salud'
                    WHEN '3' THEN 'Educación'
                    ELSE Codigo_Area
                END AS AreaNombre 
            FROM Usuario_Areas 
            WHERE ID_Usuario = @username";

				using (SqlConnection serverConnection = new SqlConnection(serverConnectionString))
				{
					await serverConnection.OpenAsync();

					using (SqlCommand command = new SqlCommand(userDataString, serverConnection))
					{
						command.Parameters.AddWithValue("@username", _username);
						command.Parameters.AddWithValue("@password", _password);

						using (SqlDataReader reader = await command.ExecuteReaderAsync())
						{
							// Each row becomes one PickersModel. Because of DISTINCT, two
							// assignment rows with code '1' yield a single "Municipal" entry. Adds
							// go through the main thread because Areas is a bindable collection.
							while (await reader.ReadAsync())
							{
								// Leer valor transformado de la consulta
								string areaNombre = reader.GetString(0);

								var area = new PickersModel() { AreaNombre = areaNombre };

								await MainThread.InvokeOnMainThreadAsync(() =>
								{
									Areas.Add(area);
								});
							}
						}
					}
				}
			}
			catch (SqlException ex)
			{
				Console.WriteLine("Error: " + ex.Message);
			}
			finally
			{
				// Because this runs after a failure too, the picker appears with whatever entries
				// were added, possibly none.
				IsLoading = false;
				IsAreasFrameVisible = true;
				PickerTitle = "SELECCIONAR ÁREA";
			}
		}


		public async Task SaveSelectedAreaAsync()
		{
			// A cleared selection stores nothing, so the previously saved "Area" value stays in
			// place.
			if (SelectedArea != null)
			{
				await SecureStorage.Default.SetAsync("Area", SelectedArea.AreaNombre);
			}
		}
	}
}
