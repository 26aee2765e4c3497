using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace LectorQRCyvotor.Tests
{
    // Rutas de la solución y de los programas ya compilados (misma configuración que los tests).
    static class Rutas
    {
        public static readonly string Raiz = BuscarRaiz();
        /// <summary>
        /// The parent of the test output folder names the build configuration, e.g.
        /// ".../bin/Debug/net10.0/" gives "Debug".
        /// </summary>
        static readonly string Configuracion = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;

        /// <summary>
        /// Stub programs are looked up under the same configuration as the tests, so they must be
        /// built with it, e.g. stubs/Host/bin/Debug/net10.0/Host.dll.
        /// </summary>
        public static string Programa(string proyecto) =>
            Path.Combine(Raiz, "stubs", proyecto, "bin", Configuracion, "net10.0", proyecto + ".dll");

        public static string CarpetaNueva() => Directory.CreateTempSubdirectory("lectorqr-").FullName;

        /// <summary>
        /// Walks up from the test output folder to the first folder holding the solution file; if
        /// none does, carpeta becomes null and the loop throws.
        /// </summary>
        static string BuscarRaiz()
        {
            var carpeta = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(carpeta.FullName, "LectorQRCyvotor.sln")))
                carpeta = carpeta.Parent;
            return carpeta.FullName;
        }

        public static Process Iniciar(string programa, string argumentos, string certificados = null)
        {
            // The program path is quoted so folders with spaces survive. Standard input is UTF-8
            // without a byte-order mark, so the first command starts with its own text. Output is
            // read as UTF-8 so accented screen text compares as written.
            var info = new ProcessStartInfo("dotnet", $"\"{Programa(programa)}\" {argumentos}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardInputEncoding = new UTF8Encoding(false),
            };
            if (certificados != null)
                info.Environment["SSL_CERT_FILE"] = certificados;
            return Process.Start(info);
        }
    }

    // El stand-in de SQL Server con una carpeta de datos nueva hecha con los datos de ejemplo.
    public sealed class Servidor : IDisposable
    {
        /// <summary>
        /// Each server gets its own new temporary folder, so tests sharing one instance share its
        /// databases.
        /// </summary>
        public string Carpeta { get; } = Rutas.CarpetaNueva();
        public string Direccion { get; }
        public string Certificados => Path.Combine(Carpeta, "ca-bundle.pem");
        readonly Process proceso;

        public Servidor()
        {
            // Init must finish with exit code 0 before the server starts; its output is read to
            // the end first, so the child is not left blocked on a full pipe while WaitForExit
            // waits.
            using (var init = Rutas.Iniciar("SqlServer", $"init \"{Carpeta}\" Demo"))
            {
                init.StandardOutput.ReadToEnd();
                init.WaitForExit();
                Assert.Equal(0, init.ExitCode);
            }
            proceso = Rutas.Iniciar("SqlServer", $"\"{Carpeta}\" 0");
            string linea;
            while ((linea = proceso.StandardOutput.ReadLine()) != null && !linea.StartsWith("Escuchando en "))
            {
            }
            Direccion = linea?.Substring("Escuchando en ".Length) ?? throw new InvalidOperationException("El servidor no arrancó");
        }

        // Filas de una tabla, leídas del archivo SQLite de la base.
        public List<object[]> Filas(string baseDatos, string consulta)
        {
            // Runs any statement on the file, so it also serves for inserts, which return an empty
            // list. baseDatos comes without ".db". Pooling=False releases the file when the
            // connection closes.
            using var conexion = new SqliteConnection($"Data Source={Path.Combine(Carpeta, baseDatos + ".db")};Pooling=False");
            conexion.Open();
            using var comando = new SqliteCommand(consulta, conexion);
            using var lector = comando.ExecuteReader();
            var filas = new List<object[]>();
            while (lector.Read())
            {
                var fila = new object[lector.FieldCount];
                lector.GetValues(fila);
                filas.Add(fila);
            }
            return filas;
        }

        public void Dispose()
        {
            // The HasExited check lets Dispose be called again after the process was killed;
            // Kill(true) also ends its child processes.
            if (!proceso.HasExited)
                proceso.Kill(true);
        }
    }

    // La app en stubs/Host, manejada como una persona: un comando por línea. Sin confiaEnServidor
    // el teléfono no conoce el certificado del stand-in de SQL Server.
    public sealed class Telefono : IDisposable
    {
        public string Carpeta { get; }
        public StringBuilder Registro { get; } = new();
        readonly Process proceso;
        readonly BlockingCollection<string> lineas = new();

        public Telefono(Servidor servidor, string carpeta = null, bool confiaEnServidor = true)
        {
            // With no folder given, the app starts on a new one; passing an earlier phone's folder
            // restarts the app with that folder's saved state.
            Carpeta = carpeta ?? Rutas.CarpetaNueva();
            proceso = Rutas.Iniciar("Host", $"\"{Carpeta}\"", confiaEnServidor ? servidor.Certificados : null);
            // Drains standard output into the queue so Enviar can wait with a timeout;
            // CompleteAdding at the end of the stream makes later takes return at once.
            new Thread(() =>
            {
                string linea;
                while ((linea = proceso.StandardOutput.ReadLine()) != null)
                    lineas.Add(linea);
                lineas.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        public string Enviar(string comando)
        {
            proceso.StandardInput.WriteLine(comando);
            var salida = new StringBuilder();
            // The app ends each answer with a "--" line, which is not kept; collection also stops
            // after 30 seconds without a line or once output has ended.
            while (lineas.TryTake(out var linea, TimeSpan.FromSeconds(30)) && linea != "--")
                salida.AppendLine(linea);
            Registro.Append("> ").AppendLine(comando).Append(salida);
            return salida.ToString();
        }

        // Mira la pantalla hasta que muestre el texto.
        public string Esperar(string texto, int segundos = 20)
        {
            // Polls the screen every 250 ms. The screen is always checked at least once, and after
            // the deadline the assertion fails with the last screen.
            var limite = DateTime.Now.AddSeconds(segundos);
            string pantalla;
            while (!(pantalla = Enviar("pantalla")).Contains(texto))
            {
                Assert.True(DateTime.Now < limite, $"No apareció «{texto}». Última pantalla:\n{pantalla}");
                Thread.Sleep(250);
            }
            return pantalla;
        }

        /// <summary>
        /// Waits for any alert, then requires the text on that same screen.
        /// </summary>
        public void EsperarAlerta(string texto) => Assert.Contains(texto, Esperar("[Alerta]"));

        // La app se cierra por sí misma (Application.Quit).
        public void EsperarCierre()
        {
            // Gives the app 15 seconds to close, then moves each line still queued into Registro
            // (each take waits up to 1 s) and requires the closing message.
            Assert.True(proceso.WaitForExit(15000), "La app no se cerró:\n" + Registro);
            proceso.WaitForExit();
            while (lineas.TryTake(out var linea, 1000))
                Registro.AppendLine(linea);
            Assert.Contains("Aplicación cerrada", Registro.ToString());
        }

        /// <summary>
        /// Read afresh on each access.
        /// </summary>
        public string Almacenamiento => File.ReadAllText(Path.Combine(Carpeta, "securestorage.json"));

        public void Dispose()
        {
            if (!proceso.HasExited)
                proceso.Kill(true);
            proceso.Dispose();
        }
    }
}
