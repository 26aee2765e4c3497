/*
 * Shows the fields of one BienModel on a detail page and closes that page as a modal. The
 * BienModel constructor enables the button and copies and formats the asset's values on the main
 * thread. VolverAMain disables the button and then pops the modal page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using LectorQRCyvotor.Models;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace LectorQRCyvotor.ViewModels
{
	public partial class AssetPageViewModel : BaseViewModel
	{
		// Properties for the Bien
		public string Filename { get; private set; }
		public string Descripcion { get; private set; }
		public string Marca { get; private set; }
		public string Modelo { get; private set; }
		public string Serie { get; private set; }
		public string Color { get; private set; }
		public string Otro { get; private set; }
		public string Direccion { get; private set; }
		public string Departamento { get; private set; }
		public string Seccion { get; private set; }
		public string VidaUtilFormatted { get; private set; }
		public string FechaIncorporacion { get; private set; }
		public string ValorLibroFormatted { get; private set; }
		public string Estado { get; private set; }

		// Boolean property for enabling/disabling the button
		[ObservableProperty]
		private bool isButtonEnabled;

		// Constructor
		public AssetPageViewModel()
		{

		}
		/// <summary>
		/// The main-thread work is queued without being awaited, so the properties may still be
		/// unset when the constructor returns.
		/// </summary>
		public AssetPageViewModel(BienModel bien)
		{
			MainThread.InvokeOnMainThreadAsync(() =>
			{
				// Inicializar la propiedad del botón en true (habilitado) por defecto
				IsButtonEnabled = true;

				CargarDatosBien(bien);
			});
		}
		public void CargarDatosBien(BienModel bien)
		{
			// Initialize properties with bien data
			Filename = bien.Filename;
			Descripcion = bien.Descripcion;
			Marca = bien.Marca;
			Modelo = bien.Modelo;
			Serie = bien.Serie;
			Color = bien.Color;
			Otro = bien.Otro;
			Direccion = bien.Direccion;
			Departamento = bien.Departamento;
			Seccion = bien.Seccion;
			VidaUtilFormatted = bien.VidaUtilFormatted;
			// Gives a two-digit day, an abbreviated month name in the current culture and a
			// four-digit year.
			FechaIncorporacion = bien.Date.ToString("dd-MMM-yyyy"); // Cambiar el formato
			// Plain concatenation, so a value of 1500 becomes "$1500.-" with no thousands
			// separator.
			ValorLibroFormatted = "$" + bien.ValorLibro + ".-";
			Estado = "ESTADO: " + bien.Estado;
		}

		/// <summary>
		/// The toolkit generates a VolverAMainCommand from this method for the view to bind.
		/// </summary>
		[RelayCommand]
		public async Task VolverAMain()
		{
			// The button is disabled before the pop is awaited, so a bound button cannot start a
			// second pop while the first is still running.
			await MainThread.InvokeOnMainThreadAsync(() =>
			{
				// Deshabilitar el botón
				IsButtonEnabled = false;
			});

			await Shell.Current.Navigation.PopModalAsync();
		}
	}
}
