// Stand-in de la plataforma MAUI del teléfono: arranca la app como lo hace la plataforma, da
// handlers a lo que se muestra y lee las órdenes de la persona (una por línea) desde stdin.
using System.Text;
using LectorQRCyvotor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace Host;

static class Programa
{
    static MauiContext contexto;
    public static Window Ventana { get; private set; }

    static void Main(string[] args)
    {
        var salida = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        Console.SetOut(TextWriter.Synchronized(salida));
        var carpeta = Path.GetFullPath(args.Length > 0 ? args[0] : "datos");
        Directory.CreateDirectory(carpeta);

        // Un async void sin SynchronizationContext tira el proceso, como en el teléfono: que se vea.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Escribir("excepción: " + ((e.ExceptionObject as Exception)?.Message ?? e.ExceptionObject));
        Esenciales.Instalar(carpeta);
        // Con este proveedor puesto antes de CreateMauiApp, MAUI 10 (MainThreadBridgeInitializer)
        // dirige MainThread.BeginInvokeOnMainThread/IsMainThread al despachador del bucle.
        DispatcherProvider.SetCurrent(new ProveedorDespachador());
        Bucle.Encolar(Arrancar);
        new Thread(LeerOrdenes) { IsBackground = true, Name = "stdin" }.Start();
        Bucle.Correr(Sincronizar);
    }

    public static void Escribir(string linea) => Console.WriteLine(linea);

    public static void Cerrar()
    {
        Escribir("Aplicación cerrada");
        Console.Out.Flush();
        Environment.Exit(0);
    }

    // Como la plataforma: la app de MauiProgram, su ventana (con el MauiContext de los servicios)
    // y los avisos de ventana creada y activada.
    static void Arrancar()
    {
        // Los ensamblados de la app están todos en el paquete; el XAML inflado en ejecución busca
        // sus xmlns (p. ej. el del toolkit) sólo entre los ya cargados.
        foreach (var referencia in typeof(App).Assembly.GetReferencedAssemblies())
            System.Reflection.Assembly.Load(referencia);
        DependencyService.RegisterSingleton<IFontNamedSizeService>(new TamanosDeLetra());
        var mauiApp = MauiProgram.CreateMauiApp();
        contexto = new MauiContext(new Servicios(mauiApp.Services));
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        ((Element)app).Handler = new Manejador(contexto);
        Ventana = (Window)app.CreateWindow(new ActivationState(contexto));
        Ventana.Handler = new Manejador(contexto);
        ((IWindow)Ventana).Created();
        ((IWindow)Ventana).Activated();
    }

    // Tras cada trabajo del hilo principal: lo que se ve tiene handlers, como en el teléfono, y el
    // contenido de la pestaña actual del Shell está creado.
    static void Sincronizar()
    {
        if (Ventana == null) return;
        if (Ventana.Page is Shell shell)
        {
            Dar(shell);
            var contenido = shell.CurrentItem?.CurrentItem?.CurrentItem;
            if (contenido != null && ((IShellContentController)contenido).Page == null)
                ((IShellContentController)contenido).GetOrCreateContent();
            DarArbol(shell.CurrentPage);
        }
        else DarArbol(Ventana.Page);
        foreach (var modal in Ventana.Navigation.ModalStack) DarArbol(modal);
    }

    static void Dar(Element elemento)
    {
        if (elemento != null && elemento.Handler == null) elemento.Handler = new Manejador(contexto);
    }

    static void DarArbol(Element elemento)
    {
        if (elemento == null) return;
        Dar(elemento);
        foreach (var hijo in ((IVisualTreeElement)elemento).GetVisualChildren())
            if (hijo is Element e) DarArbol(e);
    }

    // Cada orden corre en el hilo principal; "--" se escribe cuando terminó su parte síncrona y lo
    // que ésta dejó en la cola.
    static void LeerOrdenes()
    {
        var entrada = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        string linea;
        while ((linea = entrada.ReadLine()) != null)
        {
            linea = linea.TrimStart();
            if (linea.Length == 0) continue;
            var (orden, resto) = Partir(linea);
            using var hecho = new ManualResetEventSlim();
            void Marca() => Bucle.Encolar(() => { Escribir("--"); hecho.Set(); });
            if (orden == "esperar")
            {
                if (int.TryParse(resto, out var ms) && ms >= 0) Thread.Sleep(ms);
                else Bucle.Encolar(() => Escribir("error: esperar necesita milisegundos"));
                Marca();
            }
            else Bucle.Encolar(() =>
            {
                var error = Ordenes.Ejecutar(orden, resto);
                if (error != null) Escribir(error);
                Marca();
            });
            hecho.Wait();
        }
        Bucle.Encolar(() => Environment.Exit(0));
    }

    public static (string primero, string resto) Partir(string texto)
    {
        var i = texto.IndexOf(' ');
        return i < 0 ? (texto, "") : (texto[..i], texto[(i + 1)..]);
    }
}
