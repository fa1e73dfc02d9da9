// Stand-in for the Android device: desktop implementations of the MAUI Essentials the app uses.
// On plain net10.0 the package's own ones throw; their setters are internal, so they are set here
// by reflection, where the device's platform code would set them. Data folder: env PRIVOLOR_DATOS
// (default: the user's local application data, PrivoLor). Preferences and SecureStorage are kept in
// JSON files there; Share copies the file into its Compartido folder.
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Host;

public static class EssentialsEscritorio
{
    public static void Instalar(string? carpeta = null)
    {
        carpeta ??= Environment.GetEnvironmentVariable("PRIVOLOR_DATOS")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivoLor");
        Directory.CreateDirectory(carpeta);
        Fijar(typeof(FileSystem), "SetCurrent", new SistemaArchivos(carpeta));
        Fijar(typeof(Preferences), "SetDefault", new Preferencias(Path.Combine(carpeta, "preferencias.json")));
        Fijar(typeof(SecureStorage), "SetDefault", new AlmacenSeguro(new Preferencias(Path.Combine(carpeta, "almacen-seguro.json"))));
        Fijar(typeof(Connectivity), "SetCurrent", new Conectividad());
        Fijar(typeof(Share), "SetDefault", new Compartir(Path.Combine(carpeta, "Compartido")));
        Fijar(typeof(Vibration), "SetDefault", new Vibracion());
        Fijar(typeof(HapticFeedback), "SetDefault", new Haptica());
        // The device's main thread is the web view's dispatcher: here, the open circuit's (HiloPrincipal).
        Fijar(typeof(MainThread), "SetCustomImplementation", () => SynchronizationContext.Current == HiloPrincipal.Contexto,
            (Action<Action>)(a => { if (HiloPrincipal.Contexto is { } c && SynchronizationContext.Current != c) c.Post(_ => a(), null); else a(); }));
    }

    private static void Fijar(Type tipo, string metodo, params object[] valores) =>
        tipo.GetMethod(metodo, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, valores);

    private sealed class SistemaArchivos(string carpeta) : IFileSystem
    {
        public string CacheDirectory => Path.Combine(carpeta, "cache");
        public string AppDataDirectory => carpeta;
        /// <summary>
        /// Package files are opened by path relative to the process's working directory, whereas
        /// MAUI on Android reads them from the app package's bundled assets.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(filename));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(filename));
    }

    private sealed class Preferencias(string archivo) : IPreferences
    {
        private readonly object _bloqueo = new();

        private Dictionary<string, string> Leer() => File.Exists(archivo)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(archivo)) ?? new()
            : new();

        private static string Clave(string key, string? sharedName) => sharedName == null ? key : sharedName + "/" + key;

        public bool ContainsKey(string key, string? sharedName = null)
        {
            lock (_bloqueo) return Leer().ContainsKey(Clave(key, sharedName));
        }

        public void Remove(string key, string? sharedName = null) => Cambiar(d => d.Remove(Clave(key, sharedName)));

        public void Clear(string? sharedName = null) =>
            Cambiar(d => { foreach (var k in d.Keys.Where(k => sharedName == null || k.StartsWith(sharedName + "/")).ToList()) d.Remove(k); });

        public void Set<T>(string key, T value, string? sharedName = null) =>
            Cambiar(d => d[Clave(key, sharedName)] = JsonSerializer.Serialize(value));

        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            lock (_bloqueo)
                return Leer().TryGetValue(Clave(key, sharedName), out var valor) ? JsonSerializer.Deserialize<T>(valor)! : defaultValue;
        }

        private void Cambiar(Action<Dictionary<string, string>> cambio)
        {
            lock (_bloqueo)
            {
                var datos = Leer();
                cambio(datos);
                File.WriteAllText(archivo, JsonSerializer.Serialize(datos));
            }
        }
    }

    /// <summary>
    /// Values sit as plain JSON text in almacen-seguro.json, whereas MAUI's SecureStorage on
    /// Android encrypts them with a key held in the Android Keystore.
    /// </summary>
    private sealed class AlmacenSeguro(Preferencias almacen) : ISecureStorage
    {
        public Task<string?> GetAsync(string key) => Task.FromResult(almacen.Get<string?>(key, null));
        public Task SetAsync(string key, string value) { almacen.Set(key, value); return Task.CompletedTask; }
        public bool Remove(string key) { var habia = almacen.ContainsKey(key); almacen.Remove(key); return habia; }
        public void RemoveAll() => almacen.Clear();
    }

    /// <summary>
    /// Always reports Internet over WiFi and never raises ConnectivityChanged, whereas MAUI reads
    /// the device's real network state and raises the event when it changes.
    /// </summary>
    private sealed class Conectividad : IConnectivity
    {
        public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
        public NetworkAccess NetworkAccess => NetworkAccess.Internet;
        public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
    }

    private sealed class Compartir(string carpeta) : IShare
    {
        /// <summary>
        /// Text shares are dropped and file shares only copy into Compartido, whereas MAUI opens
        /// the system share sheet.
        /// </summary>
        public Task RequestAsync(ShareTextRequest request) => Task.CompletedTask;

        public Task RequestAsync(ShareFileRequest request) => RequestAsync(new ShareMultipleFilesRequest(request.Title, [request.File]));

        public Task RequestAsync(ShareMultipleFilesRequest request)
        {
            Directory.CreateDirectory(carpeta);
            foreach (var archivo in request.Files)
                File.Copy(archivo.FullPath, Path.Combine(carpeta, Path.GetFileName(archivo.FullPath)), true);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Reports no support and ignores every call, whereas MAUI vibrates on devices that have a
    /// vibrator.
    /// </summary>
    private sealed class Vibracion : IVibration
    {
        public bool IsSupported => false;
        public void Vibrate() { }
        public void Vibrate(TimeSpan duration) { }
        public void Cancel() { }
    }

    private sealed class Haptica : IHapticFeedback
    {
        public bool IsSupported => false;
        public void Perform(HapticFeedbackType type) { }
    }
}

/// <summary>Keeps the synchronisation context of the last opened circuit (its handlers run on it).</summary>
public sealed class HiloPrincipal : Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler
{
    public static SynchronizationContext? Contexto { get; private set; }

    public override Task OnCircuitOpenedAsync(Microsoft.AspNetCore.Components.Server.Circuits.Circuit circuit, CancellationToken cancellationToken)
    {
        Contexto = SynchronizationContext.Current;
        return Task.CompletedTask;
    }
}
