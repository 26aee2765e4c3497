/*
 * Looks up one asset in the SQL Server table Bienes from the text of a scanned label and maps that
 * row into a BienModel. The label is split at its last hyphen into Cod_Bien and Num_Bien. Each
 * call opens its own connection from the connection string passed to the constructor. A missing
 * row and a SqlException both give null; only the second also shows an alert through
 * Shell.Current.
 */
using LectorQRCyvotor.Models;
using Microsoft.Data.SqlClient;

namespace LectorQRCyvotor.Services
{
    public class ConsultaBienes
    {
        private readonly string _connectionString;

        public ConsultaBienes(string connectionString)
        {
            _connectionString = connectionString;
        }

        public async Task<BienModel> ConsultarBienPorCodigoBarras(string codigoBarras)
        {
            // La etiqueta 123-456-789-0123 es Cod_Bien 123-456-789 y Num_Bien 0123
            int separador = codigoBarras.LastIndexOf('-');
            // With 123-456-789-0123, LastIndexOf gives 11, so codBien takes characters 0 to 10 and
            // numBien starts at index 12; text with no hyphen gives -1, and Substring(0, -1)
            // throws outside the try below.
            string codBien = codigoBarras.Substring(0, separador);
            string numBien = codigoBarras.Substring(separador + 1);

            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                try
                {
                    await connection.OpenAsync();

                    // The reader reads the columns by position 0 to 12, so any change to this
                    // column list must also change the ordinals below.
                    SqlCommand command = new SqlCommand("SELECT Descripcion, Marca, Modelo, Color, Otro, Serie, Direccion, Departamento, Seccion, Fecha_Incorporacion, Vida_Util, Valor_Libro, Estado FROM Bienes WHERE Cod_Bien = @codBien AND Num_Bien = @numBien", connection);
                    command.Parameters.AddWithValue("@codBien", codBien);
                    command.Parameters.AddWithValue("@numBien", numBien);

                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        // Sin fila no hay bien para esa etiqueta
                        if (!await reader.ReadAsync())
                        {
                            return null;
                        }

                        // The Get methods throw on a NULL column value, and GetInt32 needs an int
                        // column; Valor_Libro is read as int and then turned into text.
                        int vidaUtil = reader.GetInt32(10);
                        // For a VidaUtil of 5, VidaUtilFormatted becomes "5 años".
                        return new BienModel
                        {
                            Filename = codigoBarras,
                            Descripcion = reader.GetString(0),
                            Marca = reader.GetString(1),
                            Modelo = reader.GetString(2),
                            Color = reader.GetString(3),
                            Otro = reader.GetString(4),
                            Serie = reader.GetString(5),
                            Direccion = reader.GetString(6),
                            Departamento = reader.GetString(7),
                            Seccion = reader.GetString(8),
                            Date = reader.GetDateTime(9),
                            VidaUtil = vidaUtil,
                            VidaUtilFormatted = vidaUtil + " años",
                            ValorLibro = reader.GetInt32(11).ToString(),
                            Estado = reader.GetString(12)
                        };
                    }
                }
                catch (SqlException ex)
                {
                    // The alert goes through the main thread because, after the awaits, the code
                    // may be running on another thread.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        await Shell.Current.DisplayAlert("Error SQL", "Se ha producido un error al consultar la base de datos.\n" + ex.Message, "OK");
                    });
                    return null;
                }
            }
        }
    }
}
