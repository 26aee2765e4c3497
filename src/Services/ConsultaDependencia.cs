/*
 * Reads a scanned code made of four comma-separated parts: area, direction, department and
 * section. It stores the area in secure storage on the main thread. It then opens a SQL
 * connection, works out the next inventory-take number, and reads the goods whose four location
 * columns match the parts, turning each row into a ListaBienesModel. The caller gets a list of
 * goods, or null when the code is malformed or a caught error occurs; errors also show an alert
 * through the current Shell.
 */
using LectorQRCyvotor.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Maui.Storage;
using LectorQRCyvotor.ViewModels;

namespace LectorQRCyvotor.Services
{
    public class ConsultaDependencia
    {
        private readonly string _connectionString;

        public ConsultaDependencia(string connectionString)
        {
            _connectionString = connectionString;
        }

        public async Task<List<ListaBienesModel>> ConsultarDependenciaPorCodigoBarras(string codigoBarras)
        {
            // A code with exactly three commas passes the check below; for example "A, B, C, D"
            // yields four parts that are trimmed to "A", "B", "C" and "D". Any other count of
            // commas skips all storage and database work and returns null.
            string[] partes = codigoBarras.Split(',');

            // Verifica si el QR tiene el número correcto de partes
            if (partes.Length == 4)
            {
                string area = partes[0].Trim();
                string direccion = partes[1].Trim();
                string departamento = partes[2].Trim();
                string seccion = partes[3].Trim();

                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    try
                    {
                        // The old Area entry is removed before the new one is set. Any exception
                        // in this block is swallowed, so a storage failure does not stop the
                        // database query that follows.
                        SecureStorage.Default.Remove("Area");
                        // Crear una instancia de BaseViewModel
                        var baseViewModel = new BaseViewModel();

                        // Asignar el área en BaseViewModel
                        baseViewModel.Area = area;

                        await SecureStorage.Default.SetAsync("Area", area);
                    }
                    catch (Exception)
                    {

                    }
                });


                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    List<ListaBienesModel> bienes = new List<ListaBienesModel>(); // Inicializa la lista de bienes

                    try
                    {
                        await connection.OpenAsync();

                        // Obtén el valor máximo del campo Num_Toma_Inventario
                        object maxNumTomaInventarioObj = await new SqlCommand("SELECT MAX(Num_Toma_Inventario) FROM Enc_Toma_Inventario", connection).ExecuteScalarAsync();
                        // MAX over an empty table returns DBNull, which is treated as 0, so the
                        // first take becomes number 1; a current maximum of 7 gives 8. The value
                        // is only read here, and every item built in this call carries the same
                        // number.
                        int maxNumTomaInventario = maxNumTomaInventarioObj == DBNull.Value ? 0 : Convert.ToInt32(maxNumTomaInventarioObj);

                        // Incrementa el valor en 1
                        int newNumToma = maxNumTomaInventario + 1;

                        // The four location values are passed as parameters rather than joined
                        // into the SQL text.
                        SqlCommand command = new SqlCommand("SELECT Cod_Bien, Num_Bien, Descripcion FROM Bienes WHERE Area = @valor1 AND Direccion = @valor2 AND Departamento = @valor3 AND Seccion = @valor4", connection);

                        // Agrega los parámetros y sus valores
                        command.Parameters.AddWithValue("@valor1", area);
                        command.Parameters.AddWithValue("@valor2", direccion);
                        command.Parameters.AddWithValue("@valor3", departamento);
                        command.Parameters.AddWithValue("@valor4", seccion);

                        SqlDataReader reader = await command.ExecuteReaderAsync();

                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            // The rows are read inside the main-thread callback, so the list is
                            // filled before the outer await returns. GetString throws on a NULL or
                            // non-string column, and that exception lands in the general catch
                            // below.
                            while (await reader.ReadAsync())
                            {
                                string codBien = reader.GetString(0);
                                string numBien = reader.GetString(1);
                                string descripcion = reader.GetString(2);

                                // The two codes are joined with a hyphen, so codBien "10" and
                                // numBien "25" give "10-25".
                                string codigo = codBien + "-" + numBien;

                                // Crear objeto con todos los valores necesarios
                                ListaBienesModel bien = new ListaBienesModel
                                {
                                    Direccion = direccion,
                                    Departamento = departamento,
                                    Seccion = seccion,
                                    CodBien = codBien,
                                    NumBien = numBien,
                                    Descripcion = descripcion,
                                    CodigoFormatted = codigo,
                                    IsScanned = false,
                                    NumTomaInventario = newNumToma.ToString()
                                };

                                // Agregar el bien a la lista
                                bienes.Add(bien);
                            }
                        });
                    }
                    catch (SqlException ex)
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await Shell.Current.DisplayAlert("Error SQL", "Se ha producido un error al consultar la base de datos.\n" + ex.Message, "OK");
                        });
                        // Null signals a failed query to the caller, which differs from an empty
                        // list meaning no rows matched.
                        return null;
                    }
                    catch (Exception ex)
                    {
                        await MainThread.InvokeOnMainThreadAsync(async () =>
                        {
                            await Shell.Current.DisplayAlert("Error", "Se ha producido un error inesperado.\n" + ex.Message, "OK");
                        });
                        return null;
                    }

                    // This is empty when no goods match all four location values.
                    return bienes; // Retorna la lista de bienes después de completar la consulta
                }
            }
            else
            {
                return null;
            }
        }

    }
}
