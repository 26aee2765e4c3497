// Reemplazo del CommunityToolkit.Maui (no se sirve): EventToCommandBehavior de verdad y
// MediaElement como stand-in del reproductor del teléfono (no suena).
using System.Reflection;
using System.Windows.Input;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui.Behaviors
{
    // Ejecuta Command cuando el evento EventName del elemento se dispara; sus enlaces se resuelven
    // contra el BindingContext del elemento, también cuando éste cambia.
    public class EventToCommandBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));
        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

        private VisualElement elemento;
        private EventInfo evento;
        private Delegate manejador;

        /// <summary>
        /// EventName is a plain property here, while the toolkit declares it as a bindable
        /// property.
        /// </summary>
        public string EventName { get; set; }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            elemento = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += AlCambiarContexto;
            evento = bindable.GetType().GetEvent(EventName)
                ?? throw new ArgumentException($"No existe el evento {EventName}");
            manejador = Delegate.CreateDelegate(evento.EventHandlerType, this,
                typeof(EventToCommandBehavior).GetMethod(nameof(AlDispararse), BindingFlags.NonPublic | BindingFlags.Instance));
            evento.AddEventHandler(bindable, manejador);
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            evento.RemoveEventHandler(bindable, manejador);
            bindable.BindingContextChanged -= AlCambiarContexto;
            base.OnDetachingFrom(bindable);
        }

        private void AlCambiarContexto(object sender, EventArgs e) => BindingContext = elemento.BindingContext;

        private void AlDispararse(object sender, EventArgs e)
        {
            if (Command?.CanExecute(CommandParameter) == true)
            {
                Command.Execute(CommandParameter);
            }
        }
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class MediaElement : View
    {
        /// <summary>
        /// Source is a string here; the toolkit's Source is a MediaSource.
        /// </summary>
        public string Source { get; set; }
        public double Volume { get; set; } = 1;
        /// <summary>
        /// Play and Stop have empty bodies, so nothing is heard, unlike the toolkit's MediaElement,
        /// which plays its Source.
        /// </summary>
        public void Play() { }
        public void Stop() { }
    }
}
