// Stand-in de Microsoft SQL Server para las pruebas de la app: una conexión TDS 7.4 atendida con SQLite.
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// Serves one TDS 7.4 client over a TCP stream, one message at a time: PRELOGIN (optionally
    /// with TLS, whose handshake EnvolturaTds carries inside PRELOGIN packets), then LOGIN7 against
    /// a single fixed user and password, then SQL batches, sp_executesql calls and transaction
    /// requests until an unknown packet type or an exception ends the loop. Each database is a
    /// SQLite file with the same name in the folder. Results are rebuilt as TDS tokens from what
    /// SQLite returns, and any open transaction is rolled back when the connection closes.
    /// </summary>
    class Conexion
    {
        static readonly byte[] Intercalacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static int ultimoSpid = 50;
        static long ultimaTransaccion;

        readonly TcpClient cliente;
        readonly string carpeta, usuario, clave;
        readonly X509Certificate2 certificado;
        readonly int spid = Interlocked.Increment(ref ultimoSpid);
        Stream flujo;
        int tamPaquete = 4096;
        byte numPaquete;
        SqliteConnection db;
        SqliteTransaction tx;
        long idTx;

        public Conexion(TcpClient cliente, string carpeta, X509Certificate2 certificado, string usuario, string clave)
        {
            this.cliente = cliente;
            this.carpeta = carpeta;
            this.certificado = certificado;
            this.usuario = usuario;
            this.clave = clave;
        }

        public void Atender()
        {
            try
            {
                flujo = cliente.GetStream();
                if (Saludo() && Login())
                    while (Peticion()) { }
            }
            catch (Exception e)
            {
                if (e is not (IOException or AuthenticationException or ObjectDisposedException))
                    Console.Error.WriteLine($"Conexión {spid}: {e}");
            }
            finally
            {
                Deshacer();
                db?.Dispose();
                cliente.Dispose();
            }
        }

        // PRELOGIN: versión, cifrado (TLS dentro de paquetes PRELOGIN si el cliente lo pide), instancia, hilo, MARS
        bool Saludo()
        {
            var (tipo, _, d) = LeerMensaje();
            if (tipo != 0x12) return false;
            byte cifrado = 2;
            for (int i = 0; d[i] != 0xFF; i += 5)
                if (d[i] == 1) cifrado = d[d[i + 1] << 8 | d[i + 2]];
            bool tls = cifrado is 1 or 3;

            // A client that asks for no encryption gets ENCRYPT_NOT_SUP, so its login travels in
            // clear. SQL Server instead answers ENCRYPT_OFF and still encrypts the login packet.
            byte[][] opciones = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new[] { tls ? (byte)1 : (byte)2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var cabecera = new List<byte>();
            var cuerpo = new List<byte>();
            for (byte k = 0; k < opciones.Length; k++)
            {
                int pos = opciones.Length * 5 + 1 + cuerpo.Count;
                cabecera.AddRange(new[] { k, (byte)(pos >> 8), (byte)pos, (byte)0, (byte)opciones[k].Length });
                cuerpo.AddRange(opciones[k]);
            }
            cabecera.Add(0xFF);
            cabecera.AddRange(cuerpo);
            Enviar(cabecera.ToArray());

            if (tls)
            {
                var envoltura = new EnvolturaTds(flujo);
                var ssl = new SslStream(envoltura);
                ssl.AuthenticateAsServer(new SslServerAuthenticationOptions { ServerCertificate = certificado, EnabledSslProtocols = SslProtocols.Tls12 });
                envoltura.Directo = true;
                flujo = ssl;
            }
            return true;
        }

        // LOGIN7: usuario, clave y base; responde LOGINACK o el error que daría SQL Server
        bool Login()
        {
            var (tipo, _, d) = LeerMensaje();
            if (tipo != 0x10) return false;
            string Campo(int pos) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, pos), BitConverter.ToUInt16(d, pos + 2) * 2);
            string user = Campo(40), baseDatos = Campo(68);
            byte[] claveBytes = new byte[BitConverter.ToUInt16(d, 46) * 2];
            for (int i = 0; i < claveBytes.Length; i++)
            {
                byte b = (byte)(d[BitConverter.ToUInt16(d, 44) + i] ^ 0xA5);
                claveBytes[i] = (byte)(b << 4 | b >> 4);
            }
            int pedido = BitConverter.ToInt32(d, 8);

            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // An empty database name fails here with error 4060, whereas SQL Server falls back to
            // the login's default database.
            string archivo = Path.Combine(carpeta, baseDatos + ".db");
            bool ok = false;
            if (user != usuario || Encoding.Unicode.GetString(claveBytes) != clave)
                Error(w, 18456, 14, $"Login failed for user '{user}'.");
            else if (baseDatos == "" || !File.Exists(archivo))
                Error(w, 4060, 11, $"Cannot open database \"{baseDatos}\" requested by the login. The login failed.");
            else
            {
                db = new SqliteConnection($"Data Source={archivo};Mode=ReadWrite;Pooling=False");
                db.Open();
                ok = true;
                EnvChange(w, 1, Texto(baseDatos), Texto("master"));
                EnvChange(w, 7, Bytes(Intercalacion), new byte[] { 0 });
                EnvChange(w, 2, Texto("us_english"), Texto(""));
                EnvChange(w, 4, Texto(pedido.ToString(Inv)), Texto("4096"));
                var ack = new MemoryStream();
                var a = new BinaryWriter(ack);
                a.Write((byte)1);
                a.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarchar(a, "Microsoft SQL Server");
                a.Write(new byte[] { 16, 0, 0x03, 0xE8 });
                w.Write((byte)0xAD);
                w.Write((ushort)ack.Length);
                w.Write(ack.ToArray());
                if ((d[27] & 0x10) != 0) w.Write(new byte[] { 0xAE, 0xFF });
            }
            Done(w, 0xFD, (ushort)(ok ? 0 : 2), 0, 0);
            Enviar(ms.ToArray());
            if (ok && pedido >= 512) tamPaquete = pedido;
            return ok;
        }

        bool Peticion()
        {
            var (tipo, estado, d) = LeerMensaje();
            // The reset-connection flag only rolls back an open transaction here. SQL Server also
            // resets the rest of the session state, such as temporary tables and SET options.
            if ((estado & 0x08) != 0) Deshacer();
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            int p = tipo is 1 or 3 or 0x0E ? BitConverter.ToInt32(d, 0) : 0; // ALL_HEADERS
            switch (tipo)
            {
                case 0x01:
                    Ejecutar(w, Encoding.Unicode.GetString(d, p, d.Length - p), new List<SqliteParameter>(), false);
                    break;
                case 0x03:
                    Rpc(w, d, p);
                    break;
                case 0x0E:
                    Transaccion(w, BitConverter.ToUInt16(d, p));
                    break;
                case 0x06:
                    Done(w, 0xFD, 0x20, 0, 0);
                    break;
                default:
                    return false;
            }
            Enviar(ms.ToArray());
            return true;
        }

        // RPC: solo sp_executesql (sentencia, definiciones, parámetros con nombre)
        void Rpc(BinaryWriter w, byte[] d, int p)
        {
            try
            {
                int largo = BitConverter.ToUInt16(d, p);
                p += 2;
                string proc = "sp_executesql";
                if (largo == 0xFFFF)
                {
                    if (BitConverter.ToUInt16(d, p) != 10) proc = "#" + BitConverter.ToUInt16(d, p);
                    p += 2;
                }
                else
                {
                    proc = Encoding.Unicode.GetString(d, p, largo * 2);
                    p += largo * 2;
                }
                // Only sp_executesql runs here, whether it is named or given as procedure id 10.
                // Any other procedure, which SQL Server would run, fails with error 50000.
                if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException($"Procedimiento no soportado: {proc}");
                p += 2;
                var valores = new List<(string nombre, object valor)>();
                while (p < d.Length && d[p] != 0xFF && d[p] != 0x80)
                {
                    string nombre = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
                    p += d[p] * 2 + 2;
                    valores.Add((nombre, LeerValor(d, ref p)));
                }
                // The first two values are the statement and the parameter definitions. The
                // definitions are ignored, so each parameter takes its type from the value it
                // carries, unlike SQL Server, which declares the parameter types from that string.
                var parametros = valores.Skip(2).Select(v => new SqliteParameter(v.nombre, v.valor)).ToList();
                Ejecutar(w, (string)valores[0].valor, parametros, true);
            }
            catch (Exception e) when (e is not IOException)
            {
                Error(w, 50000, 16, e.Message);
                Done(w, 0xFE, 2, 0, 0);
            }
        }

        static object LeerValor(byte[] d, ref int p)
        {
            byte tipo = d[p++];
            if (tipo is 0xE7 or 0xA7 or 0xAF or 0xEF or 0xA5 or 0xAD)
            {
                int max = BitConverter.ToUInt16(d, p);
                p += 2;
                bool texto = tipo is not (0xA5 or 0xAD);
                if (texto) p += 5;
                byte[] b;
                if (max == 0xFFFF)
                {
                    long total = BitConverter.ToInt64(d, p);
                    p += 8;
                    if (total == -1) return DBNull.Value;
                    var ms = new MemoryStream();
                    for (int n; (n = BitConverter.ToInt32(d, p)) != 0; p += n)
                    {
                        p += 4;
                        ms.Write(d, p, n);
                    }
                    p += 4;
                    b = ms.ToArray();
                }
                else
                {
                    int n = BitConverter.ToUInt16(d, p);
                    p += 2;
                    if (n == 0xFFFF) return DBNull.Value;
                    b = d[p..(p + n)];
                    p += n;
                }
                return !texto ? b : tipo is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
            }
            byte escala = 0;
            if (tipo == 0x2A) escala = d[p++];
            else if (tipo is 0x6A or 0x6C) { escala = d[p + 2]; p += 3; }
            else if (tipo != 0x28) p++;
            int largo = d[p++], i = p;
            p += largo;
            if (largo == 0) return DBNull.Value;
            switch (tipo)
            {
                case 0x26: // INTN
                    return largo switch { 1 => d[i], 2 => BitConverter.ToInt16(d, i), 4 => BitConverter.ToInt32(d, i), _ => BitConverter.ToInt64(d, i) };
                case 0x68: // BITN
                    return d[i] != 0;
                case 0x6D: // FLTN
                    return largo == 4 ? BitConverter.ToSingle(d, i) : BitConverter.ToDouble(d, i);
                case 0x6F: // DATETIMEN
                    return largo == 4
                        ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(d, i)).AddMinutes(BitConverter.ToUInt16(d, i + 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, i)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(d, i + 4) * 10 / 3.0));
                case 0x28: // DATEN
                    return DateTime.MinValue.AddDays(d[i] | d[i + 1] << 8 | d[i + 2] << 16);
                case 0x2A: // DATETIME2N
                    long tiempo = 0;
                    for (int k = largo - 4; k >= 0; k--) tiempo = tiempo << 8 | d[i + k];
                    int f = i + largo - 3;
                    return DateTime.MinValue.AddDays(d[f] | d[f + 1] << 8 | d[f + 2] << 16).AddTicks(tiempo * (long)Math.Pow(10, 7 - escala));
                case 0x6A: case 0x6C: // DECIMALN / NUMERICN
                    decimal v = (decimal)new BigInteger(d.AsSpan(i + 1, largo - 1), isUnsigned: true) / (decimal)Math.Pow(10, escala);
                    return d[i] == 1 ? v : -v;
            }
            throw new NotSupportedException($"Tipo de parámetro no soportado: 0x{tipo:X2}");
        }

        // Ejecuta con SQLite y escribe los resultados con los tipos que daría SQL Server
        void Ejecutar(BinaryWriter w, string sql, List<SqliteParameter> parametros, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            var ms = new MemoryStream();
            var r = new BinaryWriter(ms);
            try
            {
                var conjuntos = new List<(string[] nombres, char[] tipos, List<object[]> filas)>();
                int afectadas;
                using (var cmd = db.CreateCommand())
                {
                    // The text runs as SQLite SQL, not T-SQL, so syntax that only T-SQL accepts
                    // fails here with SQLite's message.
                    cmd.CommandText = sql;
                    cmd.Transaction = tx;
                    cmd.Parameters.AddRange(parametros);
                    using var lector = cmd.ExecuteReader();
                    do
                        if (lector.FieldCount > 0) conjuntos.Add(Leer(lector));
                    while (lector.NextResult());
                    afectadas = lector.RecordsAffected;
                }
                for (int c = 0; c < conjuntos.Count; c++)
                {
                    Resultado(r, conjuntos[c].nombres, conjuntos[c].tipos, conjuntos[c].filas);
                    Done(r, done, (ushort)(rpc || c < conjuntos.Count - 1 ? 0x11 : 0x10), 0xC1, conjuntos[c].filas.Count);
                }
                if (conjuntos.Count == 0)
                    Done(r, done, (ushort)((afectadas >= 0 ? 0x10 : 0) | (rpc ? 1 : 0)), 0, Math.Max(afectadas, 0));
                if (rpc)
                {
                    r.Write((byte)0x79);
                    r.Write(0);
                    Done(r, 0xFE, 0, 0, 0);
                }
                w.Write(ms.ToArray());
            }
            catch (Exception e) when (e is not IOException)
            {
                // Every failure is reported as error 50000, class 16, with the exception's
                // message. SQL Server gives each error its own number and severity.
                Error(w, 50000, 16, e.Message);
                Done(w, rpc ? (byte)0xFE : (byte)0xFD, 2, 0, 0);
            }
        }

        static (string[], char[], List<object[]>) Leer(SqliteDataReader lector)
        {
            int n = lector.FieldCount;
            var nombres = new string[n];
            var tipos = new char[n];
            var filas = new List<object[]>();
            while (lector.Read())
            {
                var fila = new object[n];
                lector.GetValues(fila);
                filas.Add(fila);
            }
            for (int i = 0; i < n; i++)
            {
                nombres[i] = lector.GetName(i);
                string declarado;
                try { declarado = lector.GetDataTypeName(i).ToUpperInvariant(); }
                catch (InvalidOperationException) { declarado = ""; }
                var valores = filas.Select(f => f[i]).Where(v => v is not DBNull).ToList();
                // Column types come from SQLite's declared type, or are guessed from the values
                // when it is missing or not listed (DECIMAL included), and every character type
                // becomes nvarchar. SQL Server reports each column's actual type.
                tipos[i] = declarado switch
                {
                    "NVARCHAR" or "NCHAR" or "VARCHAR" or "CHAR" => 'S',
                    "INT" or "SMALLINT" or "TINYINT" => 'I',
                    "BIGINT" => 'L',
                    "BIT" => 'B',
                    "DATETIME" or "DATE" or "DATETIME2" or "SMALLDATETIME" => 'D',
                    "FLOAT" => 'F',
                    "VARBINARY" or "BINARY" or "IMAGE" => 'X',
                    _ => valores.Any(v => v is string) ? 'S'
                        : valores.Any(v => v is byte[]) ? 'X'
                        : valores.Any(v => v is double) ? 'F'
                        : valores.Any(v => (long)v is > int.MaxValue or < int.MinValue) ? 'L' : 'I',
                };
                if (tipos[i] == 'S' && valores.Any(v => Convert.ToString(v, Inv).Length > 4000)) tipos[i] = 'M';
            }
            return (nombres, tipos, filas);
        }

        // COLMETADATA + ROW: nvarchar(4000) o (max), int, bigint, bit, datetime, float, varbinary(max); todo NULL-able
        static void Resultado(BinaryWriter w, string[] nombres, char[] tipos, List<object[]> filas)
        {
            w.Write((byte)0x81);
            w.Write((ushort)nombres.Length);
            for (int i = 0; i < nombres.Length; i++)
            {
                // Every column is sent with user type 0 and only the nullable flag set, unlike SQL
                // Server, which reports each column's real nullability and identity.
                w.Write(0u);
                w.Write((ushort)1);
                switch (tipos[i])
                {
                    case 'S': case 'M':
                        w.Write((byte)0xE7);
                        w.Write((ushort)(tipos[i] == 'M' ? 0xFFFF : 8000));
                        w.Write(Intercalacion);
                        break;
                    case 'X':
                        w.Write((byte)0xA5);
                        w.Write((ushort)0xFFFF);
                        break;
                    default:
                        w.Write(tipos[i] switch { 'B' => (byte)0x68, 'D' => (byte)0x6F, 'F' => (byte)0x6D, _ => (byte)0x26 });
                        w.Write(tipos[i] switch { 'B' => (byte)1, 'I' => (byte)4, _ => (byte)8 });
                        break;
                }
                BVarchar(w, nombres[i]);
            }
            foreach (object[] fila in filas)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < fila.Length; i++)
                {
                    object v = fila[i];
                    bool nulo = v is DBNull;
                    switch (tipos[i])
                    {
                        case 'S':
                            if (nulo) { w.Write((ushort)0xFFFF); break; }
                            byte[] s = Encoding.Unicode.GetBytes(Convert.ToString(v, Inv));
                            w.Write((ushort)s.Length);
                            w.Write(s);
                            break;
                        case 'M': case 'X':
                            if (nulo) { w.Write(ulong.MaxValue); break; }
                            byte[] b = v as byte[] ?? (tipos[i] == 'M' ? Encoding.Unicode : Encoding.UTF8).GetBytes(Convert.ToString(v, Inv));
                            w.Write((ulong)b.Length);
                            if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                            w.Write(0);
                            break;
                        default:
                            if (nulo) { w.Write((byte)0); break; }
                            switch (tipos[i])
                            {
                                case 'I': w.Write((byte)4); w.Write(Convert.ToInt32(v, Inv)); break;
                                case 'L': w.Write((byte)8); w.Write(Convert.ToInt64(v, Inv)); break;
                                case 'B': w.Write((byte)1); w.Write((byte)(Convert.ToInt64(v, Inv) != 0 ? 1 : 0)); break;
                                case 'F': w.Write((byte)8); w.Write(Convert.ToDouble(v, Inv)); break;
                                case 'D':
                                    DateTime f = Convert.ToDateTime(v, Inv);
                                    long t = (long)Math.Round(f.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                                    int dias = (f.Date - new DateTime(1900, 1, 1)).Days;
                                    if (t >= 300L * 86400) { dias++; t = 0; }
                                    w.Write((byte)8);
                                    w.Write(dias);
                                    w.Write((uint)t);
                                    break;
                            }
                            break;
                    }
                }
            }
        }

        // Petición de transacción: 5 BEGIN, 7 COMMIT, 8 ROLLBACK
        void Transaccion(BinaryWriter w, int pedido)
        {
            try
            {
                switch (pedido)
                {
                    case 5:
                        // A second BEGIN reuses the open SQLite transaction under a new id. SQL
                        // Server instead nests it and raises @@TRANCOUNT.
                        tx ??= db.BeginTransaction();
                        idTx = Interlocked.Increment(ref ultimaTransaccion);
                        EnvChange(w, 8, Bytes(BitConverter.GetBytes(idTx)), new byte[] { 0 });
                        break;
                    case 7:
                        tx?.Commit();
                        tx?.Dispose();
                        tx = null;
                        EnvChange(w, 9, new byte[] { 0 }, Bytes(BitConverter.GetBytes(idTx)));
                        break;
                    case 8:
                        Deshacer();
                        EnvChange(w, 10, new byte[] { 0 }, Bytes(BitConverter.GetBytes(idTx)));
                        break;
                    default:
                        throw new NotSupportedException($"Petición de transacción no soportada: {pedido}");
                }
                Done(w, 0xFD, 0, 0, 0);
            }
            catch (Exception e) when (e is not IOException)
            {
                Error(w, 50000, 16, e.Message);
                Done(w, 0xFD, 2, 0, 0);
            }
        }

        void Deshacer()
        {
            if (tx == null) return;
            try { tx.Rollback(); } catch (Exception) { }
            tx.Dispose();
            tx = null;
        }

        static void Error(BinaryWriter w, int numero, byte clase, string mensaje)
        {
            var ms = new MemoryStream();
            var e = new BinaryWriter(ms);
            e.Write(numero);
            e.Write((byte)1);
            e.Write(clase);
            e.Write((ushort)mensaje.Length);
            e.Write(Encoding.Unicode.GetBytes(mensaje));
            BVarchar(e, Environment.MachineName);
            BVarchar(e, "");
            e.Write(1);
            w.Write((byte)0xAA);
            w.Write((ushort)ms.Length);
            w.Write(ms.ToArray());
        }

        static void Done(BinaryWriter w, byte token, ushort estado, ushort comando, long filas)
        {
            w.Write(token);
            w.Write(estado);
            w.Write(comando);
            w.Write(filas);
        }

        static void EnvChange(BinaryWriter w, byte tipo, byte[] nuevo, byte[] viejo)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + nuevo.Length + viejo.Length));
            w.Write(tipo);
            w.Write(nuevo);
            w.Write(viejo);
        }

        static byte[] Texto(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

        static byte[] Bytes(byte[] b) => new[] { (byte)b.Length }.Concat(b).ToArray();

        static void BVarchar(BinaryWriter w, string s) => w.Write(Texto(s));

        static byte[] LeerExacto(Stream s, int n)
        {
            var b = new byte[n];
            s.ReadExactly(b);
            return b;
        }

        (byte tipo, byte estado, byte[] datos) LeerMensaje()
        {
            var ms = new MemoryStream();
            byte tipo = 0, estado = 0;
            for (bool primero = true; ; primero = false)
            {
                byte[] h = LeerExacto(flujo, 8);
                if (primero) (tipo, estado) = (h[0], h[1]);
                ms.Write(LeerExacto(flujo, (h[2] << 8 | h[3]) - 8));
                if ((h[1] & 1) != 0) return (tipo, estado, ms.ToArray());
            }
        }

        void Enviar(byte[] datos)
        {
            int pos = 0;
            do
            {
                int n = Math.Min(tamPaquete - 8, datos.Length - pos);
                var p = new byte[n + 8];
                p[0] = 0x04;
                p[1] = (byte)(pos + n >= datos.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8);
                p[3] = (byte)(n + 8);
                p[4] = (byte)(spid >> 8);
                p[5] = (byte)spid;
                p[6] = ++numPaquete;
                Buffer.BlockCopy(datos, pos, p, 8, n);
                flujo.Write(p);
                pos += n;
            } while (pos < datos.Length);
            flujo.Flush();
        }
    }

    // Durante el saludo TLS los registros viajan dentro de paquetes PRELOGIN; después, directo
    class EnvolturaTds : Stream
    {
        readonly Stream interior;
        int resto;
        public bool Directo;

        public EnvolturaTds(Stream interior) => this.interior = interior;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Directo) return interior.Read(buffer, offset, count);
            if (resto == 0)
            {
                var h = new byte[8];
                interior.ReadExactly(h);
                resto = (h[2] << 8 | h[3]) - 8;
            }
            int n = interior.Read(buffer, offset, Math.Min(count, resto));
            resto -= n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (Directo) { interior.Write(buffer, offset, count); return; }
            var p = new byte[count + 8];
            p[0] = 0x12;
            p[1] = 1;
            p[2] = (byte)((count + 8) >> 8);
            p[3] = (byte)(count + 8);
            Buffer.BlockCopy(buffer, offset, p, 8, count);
            interior.Write(p);
        }

        public override void Flush() => interior.Flush();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
