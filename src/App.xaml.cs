using LectorQRCyvotor.Views;

namespace LectorQRCyvotor;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    // La aplicación abre en LoadingPage, que luego cambia Application.Current.MainPage por sí misma.
    protected override Window CreateWindow(IActivationState activationState)
    {
        return new Window(new LoadingPage());
    }
}
