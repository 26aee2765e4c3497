/*
 * Holds four name strings as observable properties, and the toolkit generator turns each field
 * into a property that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LectorQRCyvotor.Models
{
    public partial class PickersModel : ObservableObject
    {
        [ObservableProperty]
        string areaNombre;
        [ObservableProperty]
        string direccionNombre;

        [ObservableProperty]
        string departamentoNombre;

        [ObservableProperty]
        string seccionNombre;
    }
}
