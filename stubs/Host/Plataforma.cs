// Stand-in de la plataforma MAUI del teléfono: el hilo principal con su cola de trabajo, el
// despachador, los handlers mínimos de los elementos y las alertas.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace Host;

// El bucle del hilo principal: ejecuta en orden lo encolado, con un SynchronizationContext que
// devuelve las continuaciones de await a la misma cola.
static class Bucle
{
    static readonly BlockingCollection<Action> cola = new();
    public static Thread Hilo { get; private set; }
    public static bool EnHilo => Thread.CurrentThread == Hilo;

    public static void Encolar(Action accion) => cola.Add(accion);

    public static void Correr(Action despuesDeCada)
    {
        Hilo = Thread.CurrentThread;
        var contexto = new Contexto();
        foreach (var accion in cola.GetConsumingEnumerable())
        {
            SynchronizationContext.SetSynchronizationContext(contexto);
            Proteger(accion);
            Proteger(despuesDeCada);
        }
    }

    static void Proteger(Action accion)
    {
        try { accion(); }
        catch (Exception e) { Programa.Escribir("excepción: " + (e.InnerException ?? e).Message); }
    }

    class Contexto : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => Encolar(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (EnHilo) { d(state); return; }
            using var hecho = new ManualResetEventSlim();
            Encolar(() => { try { d(state); } finally { hecho.Set(); } });
            hecho.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}

class Despachador : IDispatcher
{
    public bool IsDispatchRequired => !Bucle.EnHilo;
    public bool Dispatch(Action action) { Bucle.Encolar(action); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Bucle.Encolar(action));
        return true;
    }
    public IDispatcherTimer CreateTimer() => new Temporizador();
}

class ProveedorDespachador : IDispatcherProvider
{
    readonly Despachador despachador = new();
    public IDispatcher GetForCurrentThread() => Bucle.EnHilo ? despachador : null;
}

class Temporizador : IDispatcherTimer
{
    int vuelta;
    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning { get; private set; }
    public event EventHandler Tick;

    public void Start()
    {
        if (IsRunning) return;
        IsRunning = true;
        Esperar(++vuelta);
    }

    public void Stop() { IsRunning = false; vuelta++; }

    async void Esperar(int esta)
    {
        await Task.Delay(Interval).ConfigureAwait(false);
        Bucle.Encolar(() =>
        {
            if (esta != vuelta) return;
            Tick?.Invoke(this, EventArgs.Empty);
            if (esta != vuelta) return;
            if (IsRepeating) Esperar(esta); else IsRunning = false;
        });
    }
}

// Handler mínimo: no hay vista nativa; sólo une el elemento con el MauiContext de la ventana y
// atiende Terminate (Application.Quit).
class Manejador : IViewHandler
{
    public Manejador(IMauiContext contexto) => MauiContext = contexto;

    /// <summary>
    /// There is no native view here: PlatformView and ContainerView are null, layout gives
    /// Size.Zero and UpdateValue ignores every property, unlike a MAUI handler, which creates and
    /// updates a native control.
    /// </summary>
    public object PlatformView => null;
    public object ContainerView => null;
    public bool HasContainer { get; set; }
    public IElement VirtualView { get; private set; }
    IView IViewHandler.VirtualView => VirtualView as IView;
    public IMauiContext MauiContext { get; private set; }

    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;

    public void SetVirtualView(IElement view)
    {
        VirtualView = view;
        if (view.Handler != this) view.Handler = this;
    }

    public void UpdateValue(string property) { }

    public void Invoke(string command, object args = null)
    {
        // Only Terminate is handled; every other command is ignored.
        if (command == "Terminate") Programa.Cerrar();
    }

    public void DisconnectHandler()
    {
        var vista = VirtualView;
        VirtualView = null;
        if (vista?.Handler == this) vista.Handler = null;
    }

    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }
}

// Los servicios de la app, más la función de alerta que el AlertManager de la ventana busca con
// la clave "Microsoft.Maui.Controls.DisplayAlert".
class Servicios : IServiceProvider, IKeyedServiceProvider
{
    readonly IServiceProvider interno;
    public Servicios(IServiceProvider interno) => this.interno = interno;

    public object GetService(Type serviceType) => interno.GetService(serviceType);

    public object GetKeyedService(Type serviceType, object serviceKey) =>
        serviceType == typeof(Func<Page, AlertArguments, Task<bool>>) && "Microsoft.Maui.Controls.DisplayAlert".Equals(serviceKey)
            ? new Func<Page, AlertArguments, Task<bool>>(Alertas.Abrir)
            : (interno as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"Sin servicio {serviceType} [{serviceKey}]");
}

// Las alertas abiertas; la de encima es la que la persona ve y contesta.
static class Alertas
{
    static readonly List<(AlertArguments datos, TaskCompletionSource<bool> respuesta)> abiertas = new();

    public static AlertArguments Abierta
    {
        get { lock (abiertas) return abiertas.Count > 0 ? abiertas[^1].datos : null; }
    }

    /// <summary>
    /// The page argument is ignored and no dialog is drawn; the returned task completes only when
    /// Responder is called with the Accept or Cancel text.
    /// </summary>
    public static Task<bool> Abrir(Page pagina, AlertArguments datos)
    {
        var respuesta = new TaskCompletionSource<bool>();
        lock (abiertas) abiertas.Add((datos, respuesta));
        return respuesta.Task;
    }

    public static string Responder(string boton)
    {
        (AlertArguments datos, TaskCompletionSource<bool> respuesta) alerta;
        bool? valor;
        lock (abiertas)
        {
            if (abiertas.Count == 0) return "error: no hay ninguna alerta abierta";
            alerta = abiertas[^1];
            valor = boton == alerta.datos.Accept ? true : boton == alerta.datos.Cancel ? false : null;
            if (valor == null) return $"error: la alerta no tiene el botón '{boton}'";
            abiertas.RemoveAt(abiertas.Count - 1);
        }
        alerta.respuesta.SetResult(valor.Value);
        return null;
    }

    public static string Describir()
    {
        var a = Abierta;
        if (a == null) return null;
        var botones = a.Accept == null ? a.Cancel : $"{a.Accept} / {a.Cancel}";
        return $"[Alerta] {a.Title} | {a.Message?.Replace("\r", "").Replace("\n", "\\n")} | botones: {botones}";
    }
}

// Los tamaños con nombre (FontSize="Header"...) los da la plataforma; aquí los de Android.
class TamanosDeLetra : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
        NamedSize.Body => 16, NamedSize.Header => 14, NamedSize.Title => 24, NamedSize.Subtitle => 16,
        NamedSize.Caption => 12, _ => 14
    };
}
