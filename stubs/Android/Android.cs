// Stands in for the Android device's platform (Mono.Android): only the members the app calls.
// Settings, read from environment variables at each call:
//   PRIVOLOR_DATOS          data folder (default: the user's local application data, PrivoLor);
//                           GetExternalFilesDir(null) is its "files" folder
//   PRIVOLOR_BT_IMPRESORAS  paired Bluetooth devices, "Nombre=AA:BB:CC:DD:EE:FF;Otra=11:22:33:44:55:66"
//   PRIVOLOR_BT_CARPETA     where each printer's bytes are appended, one file per printer named by its
//                           MAC with '-' for ':' and ".bin" (default: <PRIVOLOR_DATOS>/Bluetooth)
//   PRIVOLOR_WIFI           the Wi-Fi connection, "SSID;RSSI;IP;LinkSpeedMbps;FrequencyMHz;BSSID"
//                           (from IP on optional; unset: no Wi-Fi, RSSI 0 and IP 0)
//   PRIVOLOR_SDK_INT        Build.VERSION.SdkInt (default 34)
//   PRIVOLOR_PERMISOS       granted permissions, "android.permission.BLUETOOTH_CONNECT;..." (unset: all)
// A started activity (the card terminal app) answers Result.Canceled with no data, unless a test
// sets Activity.RespuestaSiguiente; exits go through Java.Lang.JavaSystem.Exit (hook AlSalir).
namespace Android
{
    internal static class Ajustes
    {
        internal static string? Leer(string nombre) => Environment.GetEnvironmentVariable(nombre);
        internal static string[] Lista(string nombre) => (Leer(nombre) ?? "").Split(';', StringSplitOptions.TrimEntries);
        internal static string Carpeta(string? carpeta, string defecto)
        {
            var ruta = carpeta ?? Path.Combine(Leer("PRIVOLOR_DATOS")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrivoLor"), defecto);
            Directory.CreateDirectory(ruta);
            return ruta;
        }
    }

    public static class Manifest
    {
        public static class Permission
        {
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
            public const string BluetoothScan = "android.permission.BLUETOOTH_SCAN";
        }
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.Content.PM;

    public enum Result { Canceled = 0, Ok = -1 }

    public sealed class ApplicationAttribute : Attribute { }

    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        /// <summary>Test hook: the answer to the next started activity (then cleared).</summary>
        public static Func<Intent, int, (Result, Intent?)>? RespuestaSiguiente { get; set; }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            var respuesta = RespuestaSiguiente;
            RespuestaSiguiente = null;
            var (resultado, datos) = respuesta?.Invoke(intent, requestCode) ?? (Result.Canceled, null);
            // Android shows the started activity and calls OnActivityResult later on the UI
            // thread. This stub starts nothing and calls it at once on a thread-pool thread.
            Task.Run(() => OnActivityResult(requestCode, resultado, datos));
        }

        /// <summary>
        /// In this stub the whole process ends, while Android's FinishAffinity only finishes this
        /// activity and those below it in its task.
        /// </summary>
        public void FinishAffinity() => Java.Lang.JavaSystem.Exit(0);

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
    }
}

namespace Android.Content
{
    using Android.OS;

    public class Context
    {
        public const string WifiService = "wifi";

        public string PackageName => "com.privolor.app";

        public Java.IO.File GetExternalFilesDir(string? type) => new(Ajustes.Carpeta(null, "files"));

        /// <summary>
        /// This stub only writes the intent to the console, where Android would launch the matching
        /// activity.
        /// </summary>
        public void StartActivity(Intent intent) => Console.WriteLine($"StartActivity {intent.Action} {intent.Data} {intent.Type}");

        /// <summary>
        /// Here any service name other than wifi gives null, while Android returns many other
        /// system services.
        /// </summary>
        public object? GetSystemService(string name) => name == WifiService ? new Android.Net.Wifi.WifiManager() : null;
    }

    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 0x1, NewTask = 0x10000000 }

    public class Intent(string? action = null)
    {
        public const string ActionView = "android.intent.action.VIEW";

        public string? Action => action;
        public Bundle? Extras { get; private set; }
        public Android.Net.Uri? Data { get; private set; }
        public string? Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent PutExtra(string name, object? value)
        {
            (Extras ??= new()).Valores[name] = value;
            return this;
        }

        public bool HasExtra(string name) => Extras?.Valores.ContainsKey(name) == true;
        public bool GetBooleanExtra(string name, bool defaultValue) => Extras?.Get(name) is bool b ? b : defaultValue;
        public string? GetStringExtra(string name) => Extras?.GetString(name);
        public int GetIntExtra(string name, int defaultValue) => Extras?.GetInt(name, defaultValue) ?? defaultValue;
        public double GetDoubleExtra(string name, double defaultValue) => Extras?.Get(name) is double d ? d : defaultValue;
        public IList<string>? GetStringArrayListExtra(string name) => Extras?.Get(name) as IList<string>;
        public Bundle? GetBundleExtra(string name) => Extras?.Get(name) as Bundle;

        public Intent SetDataAndType(Android.Net.Uri? data, string? type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }
}

namespace Android.OS
{
    public static class Build
    {
        public static class VERSION
        {
            public static int SdkInt => int.TryParse(Ajustes.Leer("PRIVOLOR_SDK_INT"), out var sdk) ? sdk : 34;
        }
    }

    public static class Process
    {
        public static int MyPid() => Environment.ProcessId;

        public static void KillProcess(int pid)
        {
            if (pid == MyPid())
                Java.Lang.JavaSystem.Exit(0);
        }
    }

    public class Bundle
    {
        internal readonly Dictionary<string, object?> Valores = new();

        public object? Get(string key) => Valores.GetValueOrDefault(key);
        public int GetInt(string key, int defaultValue) => Get(key) is int n ? n : defaultValue;
        public string? GetString(string key) => Get(key) as string;
        public void PutInt(string key, int value) => Valores[key] = value;
        public void PutString(string key, string? value) => Valores[key] = value;

        public override string ToString() => "Bundle[{" + string.Join(", ", Valores.Select(v => $"{v.Key}={v.Value}")) + "}]";
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }
}

namespace Android.Bluetooth
{
    using Android.Content.PM;
    using AndroidX.Core.Content;

    public class BluetoothAdapter
    {
        public static BluetoothAdapter? DefaultAdapter { get; } = new();

        /// <summary>
        /// This stub always reports an enabled adapter that is not discovering, whatever the device
        /// state; Android reads the real radio.
        /// </summary>
        public bool IsEnabled => true;
        public bool IsDiscovering => false;
        public bool CancelDiscovery() => true;

        public ICollection<BluetoothDevice>? BondedDevices
        {
            get
            {
                if (Android.OS.Build.VERSION.SdkInt >= 31 && ContextCompat.CheckSelfPermission(Android.App.Application.Context, Manifest.Permission.BluetoothConnect) != Permission.Granted)
                    throw new Java.Lang.SecurityException("Need " + Manifest.Permission.BluetoothConnect);
                return Ajustes.Lista("PRIVOLOR_BT_IMPRESORAS").Select(e => e.Split('=', 2)).Where(p => p.Length == 2)
                    .Select(p => new BluetoothDevice(p[0], p[1])).ToList();
            }
        }
    }

    public class BluetoothDevice(string name, string address)
    {
        public string? Name => name;
        public string Address => address;

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new(this);
        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new(this);
    }

    /// <summary>The printer's end: what is written goes to the end of the printer's file.</summary>
    public class BluetoothSocket(BluetoothDevice device) : IDisposable
    {
        public Stream? OutputStream { get; private set; }

        /// <summary>
        /// This stub opens a file for appending instead of an RFCOMM connection, so an unreachable
        /// printer does not make it fail.
        /// </summary>
        public Task ConnectAsync()
        {
            var carpeta = Ajustes.Carpeta(Ajustes.Leer("PRIVOLOR_BT_CARPETA"), "Bluetooth");
            OutputStream = new FileStream(Path.Combine(carpeta, device.Address.Replace(':', '-') + ".bin"), FileMode.Append);
            return Task.CompletedTask;
        }

        public void Dispose() => OutputStream?.Dispose();
    }
}

namespace Android.Net
{
    public class Uri(string texto)
    {
        public override string ToString() => texto;
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager
    {
        public WifiInfo ConnectionInfo
        {
            get
            {
                var p = Ajustes.Lista("PRIVOLOR_WIFI");
                if (p.Length < 2)
                    return new WifiInfo();
                int Numero(int i) => p.Length > i && int.TryParse(p[i], out var n) ? n : 0;
                return new WifiInfo
                {
                    SSID = $"\"{p[0]}\"",
                    Rssi = Numero(1),
                    IpAddress = p.Length > 2 ? BitConverter.ToInt32(System.Net.IPAddress.Parse(p[2]).GetAddressBytes()) : 0,
                    LinkSpeed = Numero(3),
                    Frequency = Numero(4),
                    BSSID = p.ElementAtOrDefault(5)
                };
            }
        }
    }

    public class WifiInfo
    {
        public string? SSID { get; init; }
        public string? BSSID { get; init; }
        public int Rssi { get; init; }
        public int IpAddress { get; init; }
        public int LinkSpeed { get; init; }
        public int Frequency { get; init; }
        public int NetworkId { get; init; }
    }
}

namespace Android.Media
{
    public enum RingtoneType { Notification = 2 }

    public class Ringtone(Android.Net.Uri uri)
    {
        /// <summary>
        /// This stub prints to the console rather than playing a sound.
        /// </summary>
        public void Play() => Console.WriteLine($"Ringtone {uri}");
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri? GetDefaultUri(RingtoneType type) => new($"content://settings/system/{type}");
        public static Ringtone? GetRingtone(Android.Content.Context context, Android.Net.Uri? uri) => uri == null ? null : new(uri);
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast(string? text)
    {
        public static Toast MakeText(Android.Content.Context context, string? text, ToastLength duration) => new(text);
        /// <summary>
        /// This stub prints to the console rather than showing a toast.
        /// </summary>
        public void Show() => Console.WriteLine($"Toast {text}");
    }
}
