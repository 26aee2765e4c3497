namespace LectorQRCyvotor;

public static class MauiProgram
{
    // Inicio que llama la plataforma MAUI.
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        return builder.Build();
    }
}
