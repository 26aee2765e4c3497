/*
 * Records one inventory count for a list of assets and saves it to SQL Server. The list
 * constructor stamps the time and passes the list to CargarDatosBienes. That method copies header
 * values from the first asset into properties and fields, and reads the area and user name from
 * secure storage. GuardarInventario later uses those same fields. It requires an observation of at
 * least ten characters, takes the next count number from the database, and then, in one
 * transaction, writes a header row and one row per asset to both the main tables and the _TRA
 * tables. Assets in Bienes are written with Pertenencia true and those in BienesMal with false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LectorQRCyvotor.Models;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LectorQRCyvotor.ViewModels
{
    public partial class DependencyPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Each [ObservableProperty] field gets a generated public property (IsButtonEnabled,
        /// Bienes, BienesMal, Observacion, LectorResult) that raises change notifications, and the
        /// code here always goes through those properties.
        /// </summary>
        [ObservableProperty]
        private bool isButtonEnabled;

        [ObservableProperty]
        private List<ListaBienesModel> bienes;

        /// <summary>
        /// Assets written with Pertenencia false. It starts empty in the list constructor, and
        /// nothing in this class adds to it. Saving requires each entry's CodigoFormatted to split
        /// on '-' into at least four parts.
        /// </summary>
        [ObservableProperty]
        private List<ListaBienesModel> bienesMal;

        /// <summary>
        /// Free-text remark that GuardarInventario requires: null, empty or fewer than ten
        /// characters blocks the save.
        /// </summary>
        [ObservableProperty]
        private string observacion;

        [ObservableProperty]
        private string lectorResult;

        /// <summary>
        /// These are plain auto-properties set once in CargarDatosBienes, so setting them raises no
        /// change notification.
        /// </summary>
        public bool IsEscaneado { get; private set; }
        public string Direccion { get; private set; }
        public string Departamento { get; private set; }
        public string Seccion { get; private set; }
        public string NumInventario { get; private set; }

        /// <summary>
        /// Header values reused by every insert in GuardarInventario. CargarDatosBienes sets them,
        /// and GuardarInventario overwrites num_Toma_Inventario with the next number from the
        /// database.
        /// </summary>
        int ano;
        string area;
        int num_Toma_Inventario;
        DateTime fecha_Inventario;
        int tipo_Toma_Inventario;
        string terminal;
        /// <summary>
        /// Readonly and assigned only in the list constructor, so every row saved by one instance
        /// carries the construction time; the parameterless constructor leaves it at
        /// DateTime.MinValue.
        /// </summary>
        readonly DateTime fecha;
        string usuario;
        string transaccion;
        /// <summary>
        /// Day-first date and 24-hour time strings, taken once at construction and not refreshed
        /// afterwards.
        /// </summary>
        public string CurrentDate { get; set; }
        public string CurrentTime { get; set; }

        /// <summary>
        /// Loads nothing: Bienes stays null and fecha stays DateTime.MinValue.
        /// </summary>
        public DependencyPageViewModel() { }
        /// <summary>
        /// bienes must hold at least one item, because CargarDatosBienes reads bienes[0]; a null or
        /// empty list throws.
        /// </summary>
        public DependencyPageViewModel(List<ListaBienesModel> bienes)
        {

            IsButtonEnabled = true;
            BienesMal = new List<ListaBienesModel>();
            fecha = DateTime.Now;
            // A second DateTime.Now read, so the displayed date and time can differ slightly from
            // fecha.
            DateTime currentDateTime = DateTime.Now;
            CurrentDate = currentDateTime.ToString("dd/MM/yyyy");
            CurrentTime = currentDateTime.ToString("HH:mm:ss");
            CargarDatosBienes(bienes);
            LectorResult = "";

        }
        /// <summary>
        /// Fills the header properties and fields from the first asset in the list and starts the
        /// storage read for area and usuario. The assets that follow the first are stored in Bienes
        /// but are not read for header values.
        /// </summary>
        public void CargarDatosBienes(List<ListaBienesModel> bienes)
        {
            // The storage reads are queued on the main thread and not awaited, so the rest of this
            // method runs first. area and usuario may therefore still be null when the method
            // returns.
            MainThread.InvokeOnMainThreadAsync(async () =>
            {
                area = null;
                usuario = null;
                // Allows up to three attempts. A failed read is logged and waits Constants.MyDelay
                // before the next try, a successful read breaks out before the wait, and if all
                // three fail both values stay null.
                const int maxIntentos = 3;
                int intentoActual = 0;

                while (intentoActual < maxIntentos)
                {
                    try
                    {
                        area = await SecureStorage.Default.GetAsync("Area");
                        usuario = await SecureStorage.Default.GetAsync("UserNameToSee");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Manejar cualquier excepción que pueda ocurrir al obtener "Area"
                        Console.WriteLine($"Error al obtener Datos.{ex.Message} Intento {intentoActual + 1}/{maxIntentos}");
                    }

                    await Task.Delay(Constants.MyDelay); // Esperar antes de intentar nuevamente
                    intentoActual++;
                }
            });

            // Fixed code written to the Transaccion column of every header and detail row.
            transaccion = "A";
            Bienes = bienes;
            Direccion = bienes[0].Direccion;
            Departamento = bienes[0].Departamento;
            Seccion = bienes[0].Seccion;
            // The "00" is fixed text, not padding: NumTomaInventario "5" gives "TOMA DE INVENTARIO
            // N° 005", and "12" gives "TOMA DE INVENTARIO N° 0012".
            NumInventario = "TOMA DE INVENTARIO N° 00" + bienes[0].NumTomaInventario;
            IsEscaneado = bienes[0].IsScanned;

            // The year comes from the clock, not from the asset data.
            ano = DateTime.Now.Year;
            tipo_Toma_Inventario = 1;
            // DeviceInfo.Name is the device's user-visible name; it is stored as the Terminal
            // column.
            terminal = DeviceInfo.Name;
            // int.Parse throws FormatException if the first asset's NumTomaInventario is not
            // numeric. GuardarInventario replaces this value before any row is written.
            num_Toma_Inventario = int.Parse(bienes[0].NumTomaInventario);
            fecha_Inventario = DateTime.Now;
        }

        /// <summary>
        /// The toolkit generates a VolverAMainCommand from this method for the view to bind to.
        /// </summary>
        [RelayCommand]
        public async Task VolverAMain()
        {
            // IsButtonEnabled is cleared on the main thread before the modal page is popped.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                IsButtonEnabled = false;
            });
            await Shell.Current.Navigation.PopModalAsync();
        }

        /// <summary>
        /// Returns true only after the transaction commits and the success alert closes. It returns
        /// false when the observation is too short or a SqlException occurs, and other exceptions
        /// propagate to the caller.
        /// </summary>
        public async Task<bool> GuardarInventario()
        {
            // Area is read from storage again here, so the value saved does not depend on whether
            // the unawaited read in CargarDatosBienes has finished.
            await MainThread.InvokeOnMainThreadAsync(async () =>
       {
           area = await SecureStorage.Default.GetAsync("Area");
       });
            // The null/empty check runs before Length to avoid a null dereference. Whitespace
            // counts toward the ten characters.
            if (!string.IsNullOrEmpty(Observacion) && Observacion.Length >= 10)
            {
                string connectionString = await SecureStorage.Default.GetAsync("ServerDataString");
                using (SqlConnection connection = new(connectionString))
                {
                    connection.Open();

                    // The maximum is read before the transaction starts, on the same open
                    // connection.
                    SqlCommand maxNumCommand = new("SELECT MAX(Num_Toma_Inventario) FROM Enc_Toma_Inventario", connection);

                    object result = maxNumCommand.ExecuteScalar();
                    // An empty table returns DBNull, so the first count gets number 1; if the
                    // maximum is 41, this count becomes 42.
                    num_Toma_Inventario = (result == DBNull.Value ? 0 : Convert.ToInt32(result)) + 1;
                    // Every insert below joins this transaction, so a failure on any row leaves
                    // none of the header or detail rows written.
                    using (SqlTransaction transaction = connection.BeginTransaction())
                    {
                        try
                        {
                            // The four statements share parameter names; each _TRA statement
                            // differs from its partner only in the target table.
                            string insertEncTomaInv = "INSERT INTO Enc_Toma_Inventario (Ano, Area, Num_Toma_Inventario, Fecha_Inventario, Org_Direccion, Org_Departamento, Org_Seccion, Observacion, Tipo_Toma_Inventario, Terminal, Fecha, Usuario, Transaccion) VALUES (@Ano, @Area, @NumTomaInventario, @FechaInventario, @OrgDireccion, @OrgDepartamento, @OrgSeccion, @Observacion, @TipoTomaInventario, @Terminal, @Fecha, @Usuario, @Transaccion)";
                            string insertTraEncTomaInv = "INSERT INTO Enc_Toma_Inventario_TRA (Ano, Area, Num_Toma_Inventario, Fecha_Inventario, Org_Direccion, Org_Departamento, Org_Seccion, Observacion, Tipo_Toma_Inventario, Terminal, Fecha, Usuario, Transaccion) VALUES (@Ano, @Area, @NumTomaInventario, @FechaInventario, @OrgDireccion, @OrgDepartamento, @OrgSeccion, @Observacion, @TipoTomaInventario, @Terminal, @Fecha, @Usuario, @Transaccion)";
                            string insertDetTomaInv = "INSERT INTO Det_Toma_Inventario (Ano, Area, Num_Toma_Inventario, Cod_Bien, Num_Bien, Pertenencia, Control_existencia, Terminal, Fecha, Usuario, Transaccion) VALUES (@Ano, @Area, @NumTomaInventario, @Cod_Bien, @Num_Bien, @Pertenencia, @Control_existencia, @Terminal, @Fecha, @Usuario, @Transaccion)";
                            string insertTraDetTomaInv = "INSERT INTO Det_Toma_Inventario_TRA (Ano, Area, Num_Toma_Inventario, Cod_Bien, Num_Bien, Pertenencia, Control_existencia, Terminal, Fecha, Usuario, Transaccion) VALUES (@Ano, @Area, @NumTomaInventario, @Cod_Bien, @Num_Bien, @Pertenencia, @Control_existencia, @Terminal, @Fecha, @Usuario, @Transaccion)";
                            using (SqlCommand command = new(insertEncTomaInv, connection, transaction))
                            {
                                command.Parameters.AddWithValue("@Ano", ano);
                                command.Parameters.AddWithValue("@Area", area);
                                command.Parameters.AddWithValue("@NumTomaInventario", num_Toma_Inventario);
                                command.Parameters.AddWithValue("@FechaInventario", fecha_Inventario);
                                command.Parameters.AddWithValue("@OrgDireccion", Direccion);
                                command.Parameters.AddWithValue("@OrgDepartamento", Departamento);
                                command.Parameters.AddWithValue("@OrgSeccion", Seccion);
                                command.Parameters.AddWithValue("@Observacion", Observacion);
                                command.Parameters.AddWithValue("@TipoTomaInventario", tipo_Toma_Inventario);
                                command.Parameters.AddWithValue("@Terminal", terminal);
                                command.Parameters.AddWithValue("@Fecha", fecha);
                                command.Parameters.AddWithValue("@Usuario", usuario);
                                command.Parameters.AddWithValue("@Transaccion", transaccion);
                                command.ExecuteNonQuery();

                                using (SqlCommand commandTRA = new(insertTraEncTomaInv, connection, transaction))
                                {
                                    commandTRA.Parameters.AddWithValue("@Ano", ano);
                                    commandTRA.Parameters.AddWithValue("@Area", area);
                                    commandTRA.Parameters.AddWithValue("@NumTomaInventario", num_Toma_Inventario);
                                    commandTRA.Parameters.AddWithValue("@FechaInventario", fecha_Inventario);
                                    commandTRA.Parameters.AddWithValue("@OrgDireccion", Direccion);
                                    commandTRA.Parameters.AddWithValue("@OrgDepartamento", Departamento);
                                    commandTRA.Parameters.AddWithValue("@OrgSeccion", Seccion);
                                    commandTRA.Parameters.AddWithValue("@Observacion", Observacion);
                                    commandTRA.Parameters.AddWithValue("@TipoTomaInventario", tipo_Toma_Inventario);
                                    commandTRA.Parameters.AddWithValue("@Terminal", terminal);
                                    commandTRA.Parameters.AddWithValue("@Fecha", fecha);
                                    commandTRA.Parameters.AddWithValue("@Usuario", usuario);
                                    commandTRA.Parameters.AddWithValue("@Transaccion", transaccion);
                                    commandTRA.ExecuteNonQuery();

                                    // A new command is built per asset, since AddWithValue on a
                                    // reused command would add the parameters a second time.
                                    if (Bienes != null && Bienes.Count > 0)
                                        foreach (var bien in Bienes)
                                        {
                                            using (SqlCommand commandDet = new(insertDetTomaInv, connection, transaction))
                                            {
                                                commandDet.Parameters.AddWithValue("@Ano", ano);
                                                commandDet.Parameters.AddWithValue("@Area", area);
                                                commandDet.Parameters.AddWithValue("@NumTomaInventario", num_Toma_Inventario);
                                                commandDet.Parameters.AddWithValue("@Cod_Bien", bien.CodBien);
                                                commandDet.Parameters.AddWithValue("@Num_Bien", bien.NumBien);
                                                // Assets from Bienes are marked as belonging, and
                                                // Control_existencia records whether each one was
                                                // scanned.
                                                commandDet.Parameters.AddWithValue("@Pertenencia", true);
                                                commandDet.Parameters.AddWithValue("@Control_existencia", bien.IsScanned);
                                                commandDet.Parameters.AddWithValue("@Terminal", terminal);
                                                commandDet.Parameters.AddWithValue("@Fecha", fecha);
                                                commandDet.Parameters.AddWithValue("@Usuario", usuario);
                                                commandDet.Parameters.AddWithValue("@Transaccion", transaccion);
                                                commandDet.ExecuteNonQuery();
                                            }
                                        }
                                    // A second pass writes the same per-asset rows to the _TRA
                                    // detail table.
                                    if (Bienes != null && Bienes.Count > 0)
                                        foreach (var bien in Bienes)
                                        {
                                            using (SqlCommand commandTRADet = new(insertTraDetTomaInv, connection, transaction))
                                            {
                                                commandTRADet.Parameters.AddWithValue("@Ano", ano);
                                                commandTRADet.Parameters.AddWithValue("@Area", area);
                                                commandTRADet.Parameters.AddWithValue("@NumTomaInventario", num_Toma_Inventario);
                                                commandTRADet.Parameters.AddWithValue("@Cod_Bien", bien.CodBien);
                                                commandTRADet.Parameters.AddWithValue("@Num_Bien", bien.NumBien);
                                                commandTRADet.Parameters.AddWithValue("@Pertenencia", true);
                                                commandTRADet.Parameters.AddWithValue("@Control_existencia", bien.IsScanned);
                                                commandTRADet.Parameters.AddWithValue("@Terminal", terminal);
                                                commandTRADet.Parameters.AddWithValue("@Fecha", fecha);
                                                commandTRADet.Parameters.AddWithValue("@Usuario", usuario);
                                                commandTRADet.Parameters.AddWithValue("@Transaccion", transaccion);
                                                commandTRADet.ExecuteNonQuery();
                                            }
                                        }
                                    if (BienesMal != null && BienesMal.Count > 0)
                                        foreach (var bien in BienesMal)
                                        {
                                            using (SqlCommand commandDet = new(insertDetTomaInv, connection, transaction))
                                            {
                                                // CodigoFormatted "12-03-45-0007" gives codBien
                                                // "12-03-45" and numBien "0007". Parts after the
                                                // fourth are ignored, and fewer than four parts
                                                // throw IndexOutOfRangeException, which the
                                                // SqlException handler does not catch.
                                                string[] parts = bien.CodigoFormatted.Split('-');
                                                string codBien = $"{parts[0]}-{parts[1]}-{parts[2]}";
                                                string numBien = parts[3];
                                                commandDet.Parameters.AddWithValue("@Ano", ano);
                                                commandDet.Parameters.AddWithValue("@Area", area);
                                                commandDet.Parameters.AddWithValue("@NumTomaInventario", num_Toma_Inventario);
                                                commandDet.Parameters.AddWithValue("@Cod_Bien", codBien);
                                                commandDet.Parameters.AddWithValue("@Num_Bien", numBien);
                                                // Assets from BienesMal are written as not belonging
                                                // to this location.
                                                commandDet.Parameters.AddWithValue("@Pertenencia", false);
                                                commandDet.Parameters.AddWithValue("@Control_existencia", bien.IsScanned);
                                                commandDet.Parameters.AddWithValue("@Terminal", terminal);
                                                commandDet.Parameters.AddWithValue("@Fecha", fecha);
                                                commandDet.Parameters.AddWithValue("@Usuario", usuario);
                                                commandDet.Parameters.AddWithValue("@Transaccion", transaccion);
                                                commandDet.ExecuteNonQuery();
                                            }
                                        }
                                    if (BienesMal != null && BienesMal.Count > 0)
                                        foreach (var bien in BienesMal)
                                        {
                                            using (SqlCommand commandTRADet = new(insertTraDetTomaInv, connection, transaction))
                                            {
                                                string[] parts = bien.CodigoFormatted.Split('-');
                                                string codBien = $"{parts[0]}-{parts[1]}-{parts[2]}";
                                                string numBien = parts[3];
                                                commandTRADet.Parameters.AddWithValue("@Ano", ano);
                                                commandTRADet.Parameters.AddWithValue("@Area", area);
                                                commandTRADet.Parameters.AddWithValue("@NumTomaInventario", num_Toma_Inventario);
                                                commandTRADet.Parameters.AddWithValue("@Cod_Bien", codBien);
                                                commandTRADet.Parameters.AddWithValue("@Num_Bien", numBien);
                                                commandTRADet.Parameters.AddWithValue("@Pertenencia", false);
                                                commandTRADet.Parameters.AddWithValue("@Control_existencia", bien.IsScanned);
                                                commandTRADet.Parameters.AddWithValue("@Terminal", terminal);
                                                commandTRADet.Parameters.AddWithValue("@Fecha", fecha);
                                                commandTRADet.Parameters.AddWithValue("@Usuario", usuario);
                                                commandTRADet.Parameters.AddWithValue("@Transaccion", transaccion);
                                                commandTRADet.ExecuteNonQuery();
                                            }
                                        }
                                }
                            }

                            // The commit happens before the alert, so the rows are saved even if
                            // the dialog is never dismissed.
                            transaction.Commit();
                            await MainThread.InvokeOnMainThreadAsync(async () =>
                       {
                           await Shell.Current.DisplayAlert("Terminamos", $"El detalle del inventario N°00{num_Toma_Inventario}\n fue guardado" + $" con éxito. ","Continuar");

                       });
                            return true;
                        }
                        catch (SqlException sqlEx)
                        {
                            // The rollback comes before the alert, so the transaction and its
                            // locks are not held while the dialog is on screen.
                            transaction.Rollback();
                            // Only SqlException is handled. Any other exception leaves the method,
                            // and disposing the uncommitted transaction rolls it back.
                            await Shell.Current.DisplayAlert("Se ha producido un error", " Error al intentar acceder a la base de datos.\n" + sqlEx.Message + "\n Por favor, verifique su conexión a internet o inténtelo de nuevo más tarde.", "OK");

                            return false;
                        }
                    }
                }


            }
            // Reached only when the observation fails the length check, because both transaction
            // paths return earlier.
            await MainThread.InvokeOnMainThreadAsync(async () =>
       {
           await Shell.Current.DisplayAlert("ATENCIÓN", "Para terminar el proceso es \n necesario agregar un comentario \n de mínimo 10 caracteres", "OK");
       });
            return false;
        }

    }
}
