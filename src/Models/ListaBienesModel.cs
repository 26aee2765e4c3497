/*
 * Holds one item's fields as observable properties; the CommunityToolkit generator makes a public
 * property for each annotated field that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
namespace LectorQRCyvotor.Models
{
    public partial class ListaBienesModel : ObservableObject
    {
        /// <summary>
        /// The generated property is named CodBien, so bindings must use that name and not the
        /// field's.
        /// </summary>
        [ObservableProperty]
        string codBien;

        [ObservableProperty]
        string numBien;

        [ObservableProperty]
        string codigoFormatted;

        [ObservableProperty]
        string descripcion;
        [ObservableProperty]
        bool isScanned;
        [ObservableProperty]
        string direccion;
        [ObservableProperty]
        string departamento;
        [ObservableProperty]
        string seccion;
        [ObservableProperty]
        string numTomaInventario;

        /// <summary>
        /// Leaves every string null and IsScanned false until assigned.
        /// </summary>
        public ListaBienesModel()
        {
        }
    }
}
