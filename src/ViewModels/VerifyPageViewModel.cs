/*
 * Fills three cascading pickers (direcciones, departamentos, secciones) with the distinct values
 * in Bienes that match the choices made above them. All three loads go through CargarPickerAsync,
 * which reads the connection string from SecureStorage under "ServerDataString" on each call.
 * Every change to the bound lists and flags is made on the main thread. The caller sets the titles
 * with InitializeAsync and then loads each level with the values chosen for the levels above it;
 * nothing in this class enforces that order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using LectorQRCyvotor.Models;
using Microsoft.Data.SqlClient;

namespace LectorQRCyvotor.ViewModels
{
	public partial class VerifyPageViewModel : BaseViewModel
	{
		/// <summary>
		/// The CommunityToolkit.Mvvm generator turns each of these fields into a public property,
		/// such as Direcciones, that raises change notifications for the view.
		/// </summary>
		[ObservableProperty]
		ObservableCollection<PickersModel> direcciones;
		[ObservableProperty]
		ObservableCollection<PickersModel> departamentos;
		[ObservableProperty]
		ObservableCollection<PickersModel> secciones;
		[ObservableProperty]
		string direccionesPickerTitle;
		[ObservableProperty]
		string departamentosPickerTitle;
		[ObservableProperty]
		string seccionesPickerTitle;

		/// <summary>
		/// Stays false until the first CargarPickerAsync reaches its finally block.
		/// </summary>
		[ObservableProperty]
		bool isPickerEnabled;

		public VerifyPageViewModel()
		{
			IsPickerEnabled = false;
			Direcciones = new ObservableCollection<PickersModel>();
			Departamentos = new ObservableCollection<PickersModel>();
			Secciones = new ObservableCollection<PickersModel>();
		}

		public async Task InitializeAsync()
		{
			await MainThread.InvokeOnMainThreadAsync(() =>
			{
				DireccionesPickerTitle = "SELECCIONAR DIRECCIÓN";
				DepartamentosPickerTitle = "SELECCIONAR DEPARTAMENTO";
				SeccionesPickerTitle = "SELECCIONAR SECCIÓN";
			});
		}

		public async Task SelectDireccionAsync(string area)
		{
			await CargarPickerAsync(Direcciones, "SELECT DISTINCT Direccion FROM Bienes WHERE Area = @area",
				nombre => new PickersModel() { DireccionNombre = nombre }, ("@area", area));
		}

		public async Task SelectDepartamentoAsync(string area, string direccion)
		{
			await CargarPickerAsync(Departamentos, "SELECT DISTINCT Departamento FROM Bienes WHERE Area = @area AND Direccion = @direccion",
				nombre => new PickersModel() { DepartamentoNombre = nombre }, ("@area", area), ("@direccion", direccion));
		}

		public async Task SelectSeccionAsync(string area, string direccion, string departamento)
		{
			await CargarPickerAsync(Secciones, "SELECT DISTINCT Seccion FROM Bienes WHERE Area = @area AND Direccion = @direccion AND Departamento = @departamento",
				nombre => new PickersModel() { SeccionNombre = nombre }, ("@area", area), ("@direccion", direccion), ("@departamento", departamento));
		}

		/// <summary>
		/// Llena la lista del picker con los valores distintos de Bienes para lo elegido antes,
		/// desde la base de datos de ServerDataString.
		/// </summary>
		private async Task CargarPickerAsync(ObservableCollection<PickersModel> lista, string consulta,
			Func<string, PickersModel> crear, params (string nombre, string valor)[] parametros)
		{
			string serverDataString = await SecureStorage.Default.GetAsync("ServerDataString");
			// The list is emptied before the query runs, so if the connection or query fails the
			// picker is left empty, not holding the old values.
			await MainThread.InvokeOnMainThreadAsync(() => lista.Clear());

			try
			{
				using (SqlConnection serverConnection = new SqlConnection(serverDataString))
				{
					await serverConnection.OpenAsync();

					using (SqlCommand command = new SqlCommand(consulta, serverConnection))
					{
						// Each name must match a placeholder in the query, such as ("@area", area)
						// for @area.
						foreach (var (nombre, valor) in parametros)
						{
							command.Parameters.AddWithValue(nombre, valor);
						}

						using (SqlDataReader reader = await command.ExecuteReaderAsync())
						{
							while (await reader.ReadAsync())
							{
								// GetString throws on a NULL value, and that exception is not a
								// SqlException, so the catch below misses it; the finally still
								// runs.
								var item = crear(reader.GetString(0));

								// Rows are added one at a time on the main thread, so the picker
								// fills while the reader is still reading.
								await MainThread.InvokeOnMainThreadAsync(() =>
								{
									lista.Add(item);
								});
							}
						}
					}
				}
			}
			catch (SqlException ex)
			{
				// The error only goes to the console, and the list keeps whatever rows were added
				// before it.
				Console.WriteLine("Error: " + ex.Message);
			}
			finally
			{
				// This runs on success and on error, so IsLoading (from BaseViewModel) is always
				// cleared and the pickers are always enabled.
				await MainThread.InvokeOnMainThreadAsync(() =>
				{
					IsLoading = false;
					IsPickerEnabled = true;
				});
			}
		}
	}
}
