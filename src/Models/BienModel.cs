/*
 * Holds one asset record as a set of observable fields. The CommunityToolkit source generator
 * turns each private field marked [ObservableProperty] into a public property that raises change
 * notifications, so any view bound to an instance refreshes when a value is assigned.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace LectorQRCyvotor.Models
{
    public partial class BienModel : ObservableObject
    {
       
        [ObservableProperty] private string filename;
         [ObservableProperty] private string descripcion;
         [ObservableProperty] private string marca;
        [ObservableProperty] private string modelo;
         [ObservableProperty] private string color;
         [ObservableProperty] private string otro;
        [ObservableProperty] private string serie;
        [ObservableProperty] private string direccion;
         [ObservableProperty] private string departamento;
         [ObservableProperty] private string seccion;
         [ObservableProperty] private DateTime date;
         [ObservableProperty] private int vidaUtil;
         /// <summary>
         /// Nothing in this class derives this text from vidaUtil, so whoever sets one must keep
         /// the other in step.
         /// </summary>
         [ObservableProperty] private string vidaUtilFormatted;
         [ObservableProperty] private string valorLibro;
         [ObservableProperty] private string estado;
    }
}
