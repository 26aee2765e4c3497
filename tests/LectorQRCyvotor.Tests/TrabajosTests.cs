using Xunit;

namespace LectorQRCyvotor.Tests
{
    // Un test por trabajo de la app, desde su inicio, como lo hace una persona.
    public class TrabajosTests : IClassFixture<Servidor>
    {
        /// <summary>
        /// A dependency label: area, dirección, departamento and sección separated by commas. In
        /// the sample data, three goods are under it: 101-001-001-0001, 101-001-001-0002 and
        /// 101-001-002-0001.
        /// </summary>
        const string Contabilidad = "Municipal,Administración,Finanzas,Contabilidad";
        readonly Servidor servidor;

        public TrabajosTests(Servidor servidor) => this.servidor = servidor;

        /// <summary>
        /// The client name Demo and the user inventario match what the fixture's init created. The
        /// default password is the one init writes to login.txt; any other value tests a failed
        /// login.
        /// </summary>
        static void ConfigurarServidor(Telefono telefono, Servidor servidor, string clave = "Inventario.123")
        {
            telefono.Esperar("Button ConnectButton");
            telefono.Enviar("escribir ClientNameEntry Demo");
            telefono.Enviar("escribir ServerIPEntry " + servidor.Direccion);
            telefono.Enviar("escribir SqlUserEntry inventario");
            telefono.Enviar("escribir SqlPasswordEntry " + clave);
            telefono.Enviar("tocar CONECTAR");
        }

        static void IniciarSesion(Telefono telefono, string usuario, string clave)
        {
            // Waits for the login button first, since the page appears only after the server step
            // has connected.
            telefono.Esperar("Button LoginButton");
            telefono.Enviar("escribir UserNameEntry " + usuario);
            telefono.Enviar("escribir PasswordEntry " + clave);
            telefono.Enviar("tocar INGRESAR");
        }

        // Desde una carpeta nueva hasta el Lector QR del Shell, con el área elegida.
        Telefono AbrirShell(string area = "Municipal")
        {
            // jperez with clave123 is one of the users created by init; the area picker lists the
            // area rows stored for him.
            var telefono = new Telefono(servidor);
            ConfigurarServidor(telefono, servidor);
            IniciarSesion(telefono, "jperez", "clave123");
            telefono.Esperar("Picker AreasPicker: SELECCIONAR ÁREA");
            telefono.Enviar("elegir AreasPicker " + area);
            telefono.Esperar("Button scanButton: ESCANEAR ETIQUETA");
            return telefono;
        }

        static void AbrirConteo(Telefono telefono, string dependencia)
        {
            // Needs the shell already open. The camara command hands the given text to the app as
            // a scanned code, here the dependency label.
            telefono.Enviar("abrir Toma Inventario");
            telefono.Esperar("Button scanButton: ESCANEAR QR [activo]");
            telefono.Enviar("tocar ESCANEAR QR");
            telefono.Esperar("CameraView barcodeReader: encendida");
            telefono.Enviar("camara " + dependencia);
        }

        [Fact]
        public void Inicio_SinConexionPideServidor_ConConexionPideUsuario_ServidorCaidoAvisa()
        {
            // Builds a private server because this test stops it midway.
            using var propio = new Servidor();
            string carpeta;
            using (var telefono = new Telefono(propio))
            {
                carpeta = telefono.Carpeta;
                telefono.Esperar("[Página] LoadingPage");
                telefono.Esperar("[Página] ServerPage");
                ConfigurarServidor(telefono, propio);
                telefono.Esperar("[Página] LoginPage");
            }
            // With the same folder, the saved server settings send the app straight to the login
            // page; none of the polled screens showed ServerPage.
            using (var telefono = new Telefono(propio, carpeta))
            {
                Assert.Contains("[Página] LoginPage", telefono.Esperar("Button LoginButton"));
                Assert.DoesNotContain("ServerPage", telefono.Registro.ToString());
            }
            // Kills the server; the second Dispose, at the end of the using, finds it already
            // exited. The saved settings now point to a dead server, so the app alerts and goes
            // back to ServerPage.
            propio.Dispose();
            using (var telefono = new Telefono(propio, carpeta))
            {
                telefono.EsperarAlerta("Error al intentar acceder a la base de datos");
                telefono.Esperar("[Página] ServerPage");
            }
        }

        [Fact]
        public void ConfiguracionDelServidor()
        {
            using var telefono = new Telefono(servidor);
            // Only one field is filled, so the app refuses before connecting.
            telefono.Esperar("Button ConnectButton");
            telefono.Enviar("escribir ClientNameEntry Demo");
            telefono.Enviar("tocar CONECTAR");
            telefono.EsperarAlerta("Se requiere completar todos los campos.");
            telefono.Enviar("responder OK");

            // A wrong password reaches the server and comes back as its login-failure message.
            ConfigurarServidor(telefono, servidor, "otraClave");
            telefono.EsperarAlerta("Error al intentar acceder a la base de datos");
            Assert.Contains("Login failed for user 'inventario'", telefono.Enviar("pantalla"));
            telefono.Enviar("responder OK");
            Assert.Contains("[Página] ServerPage", telefono.Esperar("Button ConnectButton: CONECTAR [activo]"));

            ConfigurarServidor(telefono, servidor);
            // The success screen shows the name from the Parametros row inserted by init, and the
            // logo from that row is saved in the phone's folder.
            telefono.Esperar("I. Municipalidad de Ejemplo");
            Assert.Contains("[Página] LoginPage", telefono.Enviar("pantalla"));
            Assert.True(File.Exists(Path.Combine(telefono.Carpeta, "ClientLogo")));

            // La conexión va cifrada y con el certificado verificado: sin confiar en él no se conecta.
            using var desconfiado = new Telefono(servidor, confiaEnServidor: false);
            ConfigurarServidor(desconfiado, servidor);
            desconfiado.EsperarAlerta("Error al intentar acceder a la base de datos");
            Assert.Contains("[Página] ServerPage", desconfiado.Enviar("pantalla"));
        }

        [Fact]
        public void InicioDeSesion()
        {
            using var telefono = new Telefono(servidor);
            ConfigurarServidor(telefono, servidor);
            // An empty password is caught by the app's own field check.
            IniciarSesion(telefono, "jperez", "");
            telefono.EsperarAlerta("Necesitas completar todos los campos.");
            telefono.Enviar("responder OK");

            // A wrong password for a real user gets the credentials alert, which is closed with
            // its Cerrar button.
            IniciarSesion(telefono, "jperez", "mala");
            telefono.EsperarAlerta("Usuario o contraseña incorrecta");
            telefono.Enviar("responder Cerrar");

            telefono.Enviar("escribir PasswordEntry clave123");
            // The password field shows (oculta) unless showPassword is held down: pressing it
            // shows the text, and releasing it hides the text again.
            Assert.Contains("Entry PasswordEntry: (oculta)", telefono.Enviar("pantalla"));
            telefono.Enviar("presionar showPassword");
            Assert.Contains("Entry PasswordEntry: clave123", telefono.Enviar("pantalla"));
            telefono.Enviar("soltar showPassword");
            Assert.Contains("Entry PasswordEntry: (oculta)", telefono.Enviar("pantalla"));

            telefono.Enviar("tocar INGRESAR");
            telefono.Esperar("[Página] AreaPage");
        }

        [Fact]
        public void EleccionDeArea()
        {
            using var telefono = new Telefono(servidor);
            ConfigurarServidor(telefono, servidor);
            IniciarSesion(telefono, "jperez", "clave123");
            var pantalla = telefono.Esperar("Picker AreasPicker: SELECCIONAR ÁREA");
            // The picker lists the three areas stored for jperez in Usuario_Areas, in this order.
            Assert.Contains("[Municipal | Salud | Bodega]", pantalla);
            telefono.Enviar("elegir AreasPicker Salud");
            // The menu header then names the user and the chosen area in capitals.
            telefono.Esperar("[Menú] cabecera: - Juan Pérez - AREA SALUD");
        }

        [Fact]
        public void Shell_MenuYPestanas()
        {
            using var telefono = AbrirShell();
            var pantalla = telefono.Esperar("- Juan Pérez -");
            Assert.Contains("AREA MUNICIPAL", pantalla);
            Assert.Contains("Versión 1.0.0", pantalla);
            Assert.Contains("Cyvotor Group", pantalla);

            // Each browser check looks at the command's output plus a 300 ms wait, so the line may
            // appear in either.
            Assert.Contains("Navegador: https://www.empresa.example", telefono.Enviar("abrir SITIO WEB") + telefono.Enviar("esperar 300"));
            Assert.Contains("Navegador: http://soporte.empresa.example/", telefono.Enviar("abrir CONTÁCTANOS") + telefono.Enviar("esperar 300"));

            telefono.Enviar("abrir Toma Inventario");
            telefono.Esperar("Button ManualButton: INGRESO MANUAL [activo]");
            telefono.Enviar("abrir Lector QR");
            Assert.Contains("[Página] MainPage", telefono.Esperar("ESCANEAR ETIQUETA"));
        }

        [Fact]
        public void ConsultaDeBien()
        {
            using var telefono = AbrirShell();
            telefono.Enviar("tocar ESCANEAR ETIQUETA");
            telefono.Esperar("Button backButton: CANCELAR [activo]");

            // A well-formed code that is absent from Bienes, then a text not in code form; each
            // alert leaves the scanner open.
            telefono.Enviar("camara 999-999-999-9999");
            telefono.EsperarAlerta("No se encuentran datos para esa etiqueta.");
            telefono.Enviar("responder Volver");
            telefono.Esperar("Button backButton: CANCELAR [activo]");

            telefono.Enviar("camara ABC-123");
            telefono.EsperarAlerta("No es una etiqueta de inventario válida");
            telefono.Enviar("responder Cerrar");
            telefono.Esperar("Button backButton: CANCELAR [activo]");

            // The code is Cod_Bien and Num_Bien joined by a dash, here the sample computer. Only
            // the presence of "ESTADO: ", "años" and "$" is checked, not the values beside them.
            telefono.Enviar("camara 101-001-002-0001");
            var ficha = telefono.Esperar("[Página] AssetPage");
            foreach (var dato in new[] { "101-001-002-0001", "Computador de escritorio", "Administración", "Finanzas", "Contabilidad", "ESTADO: ", "años", "$" })
                Assert.Contains(dato, ficha);

            telefono.Enviar("tocar REGRESAR");
            telefono.Esperar("[Página] MainPage");
            telefono.Enviar("tocar CANCELAR");
            var pantalla = telefono.Esperar("Button scanButton: ESCANEAR ETIQUETA [activo]");
            // After CANCELAR, no camera view remains on the screen.
            Assert.DoesNotContain("CameraView", pantalla);
        }

        [Fact]
        public void FichaDelBien_DesdeElConteo_Regresar()
        {
            using var telefono = AbrirShell();
            AbrirConteo(telefono, Contabilidad);
            telefono.Esperar("[Página] DependencyPage");
            // Silla ergonómica is sample item 101-001-001-0002, whose code the ficha shows;
            // REGRESAR returns to the open count, not to the shell.
            telefono.Enviar("seleccionar Silla ergonómica");
            Assert.Contains("101-001-001-0002", telefono.Esperar("[Página] AssetPage"));
            telefono.Enviar("tocar REGRESAR");
            Assert.Contains("[Página] DependencyPage", telefono.Esperar("TERMINAR INVENTARIO"));
        }

        [Fact]
        public void InicioDeConteo_PorEtiquetaYManual()
        {
            using var telefono = AbrirShell();
            // Two parts separated by a semicolon are rejected as a dependency label; the camera
            // stays on after the alert.
            AbrirConteo(telefono, "Municipal;Obras");
            telefono.EsperarAlerta("No es una etiqueta de Dependencia válida");
            telefono.Enviar("responder Cerrar");
            telefono.Esperar("CameraView barcodeReader: encendida");
            // A well-formed label for a sección with no goods: in the sample data, Obras and
            // Mantención hold only Taller.
            telefono.Enviar("camara Municipal,Obras,Mantención,Bodega");
            telefono.EsperarAlerta("No se encuentran bienes en esta dependencia.");
            telefono.Enviar("responder Volver");
            telefono.Esperar("CameraView barcodeReader: encendida");
            telefono.Enviar("camara " + Contabilidad);
            var conteo = telefono.Esperar("[Página] DependencyPage");
            // The three Contabilidad goods all start unchecked.
            Assert.Equal(3, conteo.Split('\n').Count(l => l.StartsWith("Ítem: [ ]")));

            telefono.Enviar("tocar CANCELAR");
            telefono.Esperar("Button ManualButton: INGRESO MANUAL [activo]");
            telefono.Enviar("tocar INGRESO MANUAL");
            // The manual pickers offer only values present in the sample goods of the chosen area:
            // Administración and Obras, then Contabilidad and Tesorería under Finanzas.
            Assert.Contains("[Administración | Obras]", telefono.Esperar("Picker DireccionesPicker"));
            telefono.Enviar("elegir DireccionesPicker Administración");
            telefono.Esperar("Picker DepartamentosPicker");
            telefono.Enviar("elegir DepartamentosPicker Finanzas");
            Assert.Contains("[Contabilidad | Tesorería]", telefono.Esperar("Picker SeccionesPicker"));
            telefono.Enviar("elegir SeccionesPicker Tesorería");
            // Otra dirección anula el departamento y la sección elegidos antes.
            telefono.Enviar("elegir DireccionesPicker Obras");
            // The department picker now offers only Mantención, and COMENZAR is inactive while the
            // lower levels are unset.
            var cambio = telefono.Esperar("[Mantención]");
            Assert.Contains("COMENZAR [inactivo]", cambio);
            Assert.DoesNotContain("Tesorería", cambio);
            telefono.Enviar("elegir DepartamentosPicker Mantención");
            telefono.Esperar("[Taller]");
            telefono.Enviar("elegir SeccionesPicker Taller");
            telefono.Enviar("tocar COMENZAR");
            // Taller holds one good, the drill, listed unchecked.
            Assert.Contains("Ítem: [ ] 201-001-001-0001 Taladro percutor", telefono.Esperar("[Página] DependencyPage"));
        }

        [Fact]
        public void Conteo_MarcaAvisaYGuarda()
        {
            // Seeds a count numbered 41 in the shared database, so the count screen must show N°
            // 0042, one above it. Filas runs the insert and returns no rows.
            var insertar = "INSERT INTO Enc_Toma_Inventario (Ano, Num_Toma_Inventario) VALUES (2025, 41)";
            servidor.Filas("Sist_Inventario_Demo.NET", insertar);
            using var telefono = AbrirShell();
            AbrirConteo(telefono, Contabilidad);
            telefono.Esperar("TOMA DE INVENTARIO N° 0042");
            telefono.Enviar("tocar ESCANEAR");
            telefono.Esperar("CameraView barcodeReader: encendida");

            // The sequence of scans runs as follows. A good of this dependency is checked, and
            // scanning it again is refused. Caja fuerte belongs to Tesorería, so it is flagged as
            // not belonging but still recorded, and a repeat scan is refused too. An unknown code
            // gives a no-data message, and plain text gives an alert.
            telefono.Enviar("camara 101-001-001-0001");
            telefono.Esperar("Ítem: [x] 101-001-001-0001");
            telefono.Enviar("esperar 2500");
            telefono.Enviar("camara 101-001-001-0001");
            telefono.Esperar("Esa etiqueta ya fue");
            telefono.Enviar("esperar 2500");
            telefono.Enviar("camara 101-002-001-0001");
            telefono.Esperar("Bien no pertenece");
            telefono.Enviar("esperar 2500");
            telefono.Enviar("camara 101-002-001-0001");
            telefono.Esperar("Esa etiqueta ya fue");
            telefono.Enviar("esperar 2500");
            telefono.Enviar("camara 999-999-999-9999");
            telefono.Esperar("No hay datos para");
            telefono.Enviar("esperar 2500");
            telefono.Enviar("camara Caja fuerte");
            telefono.EsperarAlerta("No es una etiqueta de inventario válida");
            telefono.Enviar("responder Cerrar");

            // Finishing warns first about the two goods not scanned, then about the foreign one,
            // which the list shows checked.
            telefono.Enviar("tocar TERMINAR INVENTARIO");
            telefono.EsperarAlerta("Existen bienes aún sin escanear.");
            telefono.Enviar("responder Continuar");
            telefono.EsperarAlerta("Existen bienes que no pertenecen a esta dependencia.");
            telefono.Enviar("responder Ver Bienes");
            Assert.Contains("Ítem: [x] 101-002-001-0001 Caja fuerte", telefono.Esperar("CONTINUAR [activo]"));
            telefono.Enviar("tocar CONTINUAR");
            telefono.Enviar("escribir ObservacionesEntry Sin nada");
            telefono.Enviar("tocar GUARDAR");
            // "Sin nada" has 8 characters, under the 10 required, so nothing is saved. The check
            // covers the whole detail table, which no other test in this class writes.
            telefono.EsperarAlerta("mínimo 10 caracteres");
            telefono.Enviar("responder OK");
            Assert.Empty(servidor.Filas("Sist_Inventario_Demo.NET", "SELECT * FROM Det_Toma_Inventario"));

            // This text has 25 characters, enough to save count 42.
            telefono.Enviar("escribir ObservacionesEntry Oficina revisada completa");
            telefono.Enviar("tocar GUARDAR");
            telefono.EsperarAlerta("El detalle del inventario N°0042");
            telefono.Enviar("responder Continuar");
            telefono.Esperar("[Página] MainPage");

            // Each count is written twice, to the table and to its _TRA copy, and both must match.
            // The header stores the user's full name and Transaccion "A".
            foreach (var sufijo in new[] { "", "_TRA" })
            {
                var encabezado = servidor.Filas("Sist_Inventario_Demo.NET", $"SELECT Area, Org_Seccion, Observacion, Usuario, Transaccion FROM Enc_Toma_Inventario{sufijo} WHERE Num_Toma_Inventario = 42");
                Assert.Equal(new object[] { "Municipal", "Contabilidad", "Oficina revisada completa", "Juan Pérez", "A" }, Assert.Single(encabezado));
                // Each row reads as code, Pertenencia and Control_existencia. "101-001-001-0001 1
                // 1" is an own good that was scanned, the other two own goods were not scanned (1
                // 0), and Caja fuerte is foreign but found (0 1).
                var detalle = servidor.Filas("Sist_Inventario_Demo.NET", $"SELECT Cod_Bien || '-' || Num_Bien, Pertenencia, Control_existencia FROM Det_Toma_Inventario{sufijo} WHERE Num_Toma_Inventario = 42 ORDER BY 1");
                Assert.Equal(new[] { "101-001-001-0001 1 1", "101-001-001-0002 1 0", "101-001-002-0001 1 0", "101-002-001-0001 0 1" },
                    detalle.Select(f => string.Join(' ', f)));
            }
        }

        [Fact]
        public void CerrarSesion_BorraLaSesionYCierra()
        {
            string carpeta;
            using (var telefono = AbrirShell())
            {
                carpeta = telefono.Carpeta;
                // After login, the storage file holds UserNameToSee. Logging out removes the three
                // user keys, matched with their quotes as JSON names, but keeps ServerDataString.
                Assert.Contains("UserNameToSee", telefono.Almacenamiento);
                telefono.Enviar("abrir CERRAR SESIÓN");
                telefono.EsperarCierre();
                foreach (var clave in new[] { "UserDataString", "UserNameString", "UserNameToSee" })
                    Assert.DoesNotContain($"\"{clave}\"", telefono.Almacenamiento);
                Assert.Contains("ServerDataString", telefono.Almacenamiento);
            }
            using (var telefono = new Telefono(servidor, carpeta))
            {
                // Restarted on the same folder, the app asks for a login again; going back from
                // there asks whether to leave, and Sí closes the app.
                telefono.Esperar("[Página] LoginPage");
                telefono.Enviar("atras");
                telefono.EsperarAlerta("¿Quieres salir de la aplicación?");
                telefono.Enviar("responder Sí");
                telefono.EsperarCierre();
            }
        }

        [Fact]
        public void CambiarServidor_BorraTodoYCierra()
        {
            string carpeta;
            using (var telefono = AbrirShell())
            {
                carpeta = telefono.Carpeta;
                // Changing server, once confirmed, deletes the client logo and leaves no "String"
                // text in storage, so the next start on that folder opens ServerPage.
                telefono.Enviar("abrir CAMBIAR SERVIDOR");
                telefono.EsperarAlerta("ATENCIÓN");
                telefono.Enviar("responder Continuar");
                telefono.EsperarCierre();
                Assert.False(File.Exists(Path.Combine(carpeta, "ClientLogo")));
                Assert.DoesNotContain("String", telefono.Almacenamiento);
            }
            using (var telefono = new Telefono(servidor, carpeta))
                telefono.Esperar("[Página] ServerPage");
        }
    }
}
