// Stand-in de Microsoft SQL Server para las pruebas de la app: arranque, init de las bases de ejemplo y certificado.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Eramake;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    static class Program
    {
        static readonly string[] LoginPorDefecto = { "inventario", "Inventario.123" };

        // PNG blanco de 8x8 que hace de logo de la municipalidad
        static readonly byte[] Logo = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAAD0lEQVR42mP4jwMwDC0JALoev0GJ6La7AAAAAElFTkSuQmCC");

        static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "init")
            {
                Iniciar(Path.GetFullPath(args[1]), args[2]);
                return 0;
            }
            if (args.Length is < 1 or > 2)
            {
                Console.Error.WriteLine("Uso: init <carpeta> <cliente> | <carpeta> [puerto]");
                return 1;
            }
            string carpeta = Path.GetFullPath(args[0]);
            X509Certificate2 certificado = Certificado(carpeta);
            string archivoLogin = Path.Combine(carpeta, "login.txt");
            string[] login = File.Exists(archivoLogin) ? File.ReadAllLines(archivoLogin) : LoginPorDefecto;

            var escucha = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 1433);
            escucha.Start();
            Console.WriteLine($"Escuchando en 127.0.0.1,{((IPEndPoint)escucha.LocalEndpoint).Port}");
            Console.Out.Flush();
            while (true)
            {
                // Every connection is checked against one user name and password, read once from
                // login.txt at start-up (or the built-in pair when that file is absent), whereas
                // SQL Server keeps any number of logins inside the server.
                var conexion = new Conexion(escucha.AcceptTcpClient(), carpeta, certificado, login[0].Trim(), login[1].Trim());
                new Thread(conexion.Atender) { IsBackground = true }.Start();
            }
        }

        static void Iniciar(string carpeta, string cliente)
        {
            Directory.CreateDirectory(carpeta);
            // The databases are SQLite files named after the client, deleted and rebuilt from the
            // schema scripts on every init, not SQL Server data files.
            Crear(Path.Combine(carpeta, $"Sist_Inventario_{cliente}.NET.db"), "Sist_Inventario.sql", db =>
            {
                Sql(db, "INSERT INTO Parametros VALUES (@p0, @p1, @p2)", "Municipal", Logo, "Municipalidad de Ejemplo");
                object[][] bienes =
                {
                    new object[] { "101-001-001", "0001", "Escritorio de madera", "Muebles Sur", "EM-120", "Café", "Cajonera de tres cajones", "MS-2019-0456", "Municipal", "Administración", "Finanzas", "Contabilidad", new DateTime(2019, 3, 15), 10, 150000, "Bueno" },
                    new object[] { "101-001-001", "0002", "Silla ergonómica", "Ergoflex", "Pro 300", "Negro", "Con apoyabrazos", "EF-300-8812", "Municipal", "Administración", "Finanzas", "Contabilidad", new DateTime(2020, 7, 1), 7, 85000, "Regular" },
                    new object[] { "101-001-002", "0001", "Computador de escritorio", "Lenovo", "ThinkCentre M70", "Negro", "Monitor de 24 pulgadas", "LNV-M70-55821", "Municipal", "Administración", "Finanzas", "Contabilidad", new DateTime(2021, 5, 10), 5, 650000, "Bueno" },
                    new object[] { "101-002-001", "0001", "Caja fuerte", "Fichet", "FS-500", "Gris", "Cerradura electrónica", "FCH-500-1034", "Municipal", "Administración", "Finanzas", "Tesorería", new DateTime(2018, 11, 20), 20, 420000, "Bueno" },
                    new object[] { "201-001-001", "0001", "Taladro percutor", "Bosch", "GSB 13 RE", "Azul", "Maletín con brocas", "BSH-13RE-7745", "Municipal", "Obras", "Mantención", "Taller", new DateTime(2022, 2, 8), 5, 75000, "Regular" },
                    new object[] { "301-001-001", "0001", "Camilla clínica", "Medix", "CM-200", "Blanco", "Ruedas con freno", "MDX-200-3321", "Salud", "Consultorio Central", "Enfermería", "Sala 1", new DateTime(2017, 9, 4), 10, 310000, "Regular" },
                    new object[] { "301-001-001", "0002", "Esfigmomanómetro", "Riester", "Big Ben", "Gris", "Manguito adulto", "RST-BB-9087", "Salud", "Consultorio Central", "Enfermería", "Sala 1", new DateTime(2023, 1, 16), 8, 45000, "Bueno" },
                };
                foreach (object[] bien in bienes)
                    Sql(db, "INSERT INTO Bienes VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15)", bien);
            });
            Crear(Path.Combine(carpeta, $"Administracion_{cliente}.NET.db"), "Administracion.sql", db =>
            {
                Sql(db, "INSERT INTO Usuarios VALUES (@p0, @p1, @p2)", "jperez", eCryptography.Encrypt("clave123"), "Juan Pérez");
                Sql(db, "INSERT INTO Usuarios VALUES (@p0, @p1, @p2)", "mgonzalez", eCryptography.Encrypt("secreto456"), "María González");
                foreach (var (usuario, area) in new[] { ("jperez", "1"), ("jperez", "2"), ("jperez", "Bodega"), ("mgonzalez", "1"), ("mgonzalez", "3") })
                    Sql(db, "INSERT INTO Usuario_Areas VALUES (@p0, @p1)", usuario, area);
            });
            File.WriteAllLines(Path.Combine(carpeta, "login.txt"), LoginPorDefecto);
            Certificado(carpeta);
            Console.WriteLine($"Bases del cliente {cliente} creadas en {carpeta}");
        }

        static void Crear(string archivo, string esquema, Action<SqliteConnection> datos)
        {
            File.Delete(archivo);
            File.Delete(archivo + "-journal");
            using var db = new SqliteConnection($"Data Source={archivo};Pooling=False");
            db.Open();
            Sql(db, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Database", esquema)));
            datos(db);
        }

        static void Sql(SqliteConnection db, string sql, params object[] valores)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < valores.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, valores[i]);
            cmd.ExecuteNonQuery();
        }

        // Certificado propio (CN=localhost, 127.0.0.1), creado una vez por carpeta; ca-bundle.pem sirve para SSL_CERT_FILE
        static X509Certificate2 Certificado(string carpeta)
        {
            Directory.CreateDirectory(carpeta);
            string pfx = Path.Combine(carpeta, "server.pfx");
            if (!File.Exists(pfx))
            {
                using var rsa = RSA.Create(2048);
                var pedido = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var nombres = new SubjectAlternativeNameBuilder();
                nombres.AddDnsName("localhost");
                nombres.AddIpAddress(IPAddress.Loopback);
                pedido.CertificateExtensions.Add(nombres.Build());
                pedido.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                pedido.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
                pedido.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using var cert = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
                File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx));
                string sistema = "/etc/ssl/certs/ca-certificates.crt";
                File.WriteAllText(Path.Combine(carpeta, "ca-bundle.pem"),
                    (File.Exists(sistema) ? File.ReadAllText(sistema) + "\n" : "") + cert.ExportCertificatePem() + "\n");
            }
            return X509CertificateLoader.LoadPkcs12FromFile(pfx, null, X509KeyStorageFlags.Exportable);
        }
    }
}
