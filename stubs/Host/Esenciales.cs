// Stand-in de la plataforma MAUI del teléfono: las Essentials que usa la app (SecureStorage,
// FileSystem, AppInfo, DeviceInfo, Launcher), puestas como implementación por defecto.
using System.Reflection;
using System.Text.Json;

namespace Host;

static class Esenciales
{
    public static void Instalar(string carpeta)
    {
        Poner(typeof(SecureStorage), "SetDefault", new AlmacenSeguro(Path.Combine(carpeta, "securestorage.json")));
        Poner(typeof(FileSystem), "SetCurrent", new SistemaArchivos(carpeta));
        Poner(typeof(AppInfo), "SetCurrent", new InfoApp());
        Poner(typeof(DeviceInfo), "SetCurrent", new InfoDispositivo());
        Poner(typeof(Launcher), "SetDefault", new Lanzador());
    }

    // Los SetDefault/SetCurrent internos de Microsoft.Maui.Essentials, como hace la plataforma.
    static void Poner(Type tipo, string metodo, object implementacion) =>
        tipo.GetMethod(metodo, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new[] { implementacion });
}

// Las claves se guardan en un archivo JSON de la carpeta de datos, reescrito en cada cambio.
class AlmacenSeguro : ISecureStorage
{
    readonly string archivo;
    readonly Dictionary<string, string> valores;

    /// <summary>
    /// Values are written as plain JSON text, while the platform's SecureStorage encrypts them with
    /// the device key store.
    /// </summary>
    public AlmacenSeguro(string archivo)
    {
        this.archivo = archivo;
        valores = File.Exists(archivo)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(archivo)) ?? new()
            : new();
    }

    public Task<string> GetAsync(string key)
    {
        lock (valores) return Task.FromResult(valores.TryGetValue(key, out var v) ? v : null);
    }

    public Task SetAsync(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        lock (valores) { valores[key] = value; Guardar(); }
        return Task.CompletedTask;
    }

    public bool Remove(string key)
    {
        lock (valores) { var quitado = valores.Remove(key); Guardar(); return quitado; }
    }

    public void RemoveAll()
    {
        lock (valores) { valores.Clear(); Guardar(); }
    }

    void Guardar() => File.WriteAllText(archivo, JsonSerializer.Serialize(valores, new JsonSerializerOptions { WriteIndented = true }));
}

class SistemaArchivos : IFileSystem
{
    public SistemaArchivos(string carpeta)
    {
        AppDataDirectory = carpeta;
        CacheDirectory = Directory.CreateDirectory(Path.Combine(carpeta, "cache")).FullName;
    }

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }
    /// <summary>
    /// Opening or checking packaged app files throws here, unlike FileSystem on a device.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new NotImplementedException();
    public Task<bool> AppPackageFileExistsAsync(string filename) => throw new NotImplementedException();
}

class InfoApp : IAppInfo
{
    static readonly Assembly app = typeof(LectorQRCyvotor.App).Assembly;

    public string PackageName => "com.cyvotor.lectorqr";
    public string Name => app.GetName().Name;
    public string VersionString => (app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? app.GetName().Version.ToString(3)).Split('+')[0];
    public Version Version => Version.Parse(VersionString);
    /// <summary>
    /// The build number and the theme are fixed here, not read from the device.
    /// </summary>
    public string BuildString => "1";
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    public void ShowSettingsUI() => throw new NotImplementedException();
}

class InfoDispositivo : IDeviceInfo
{
    public string Model => "Host";
    public string Manufacturer => "Host";
    public string Name => Environment.MachineName;
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    /// <summary>
    /// Platform, idiom and device type are fixed, so the app always sees a virtual Android phone.
    /// </summary>
    public DevicePlatform Platform => DevicePlatform.Android;
    public DeviceIdiom Idiom => DeviceIdiom.Phone;
    public DeviceType DeviceType => DeviceType.Virtual;
}

// El navegador del teléfono: sólo se anota la dirección abierta.
class Lanzador : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    public Task<bool> OpenAsync(Uri uri)
    {
        Programa.Escribir("Navegador: " + uri);
        return Task.FromResult(true);
    }
    public Task<bool> OpenAsync(OpenFileRequest request) => throw new NotImplementedException();
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}
