using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using AMP = Microsoft.Maui.ApplicationModel.Permissions;

namespace PrivoLor.Platforms.Android
{
    /// <summary>
    /// Turns the Android runtime permission callback into an awaitable Task; only one request can
    /// be pending at a time, because a new request replaces the stored completion source.
    /// </summary>
    public static class BluetoothPermissionHelper
    {
        private const int RequestCode = 1010;
        private static TaskCompletionSource<bool> permisoTcs;

        // Devuelve true si los permisos ya están concedidos
        public static bool TienePermisosBluetooth(Activity activity)
        {
            if ((int)Build.VERSION.SdkInt < 31)
                return true; // Solo necesario en Android 12+

            // Only BluetoothConnect is checked here, although the request also asks for
            // BluetoothScan.
            return ContextCompat.CheckSelfPermission(activity, global::Android.Manifest.Permission.BluetoothConnect) == Permission.Granted;


        }

        // Solicita permisos y devuelve un Task que se completa cuando el usuario responde
        public static Task<bool> SolicitarPermisosBluetoothAsync(Activity activity)
        {
            if ((int)Build.VERSION.SdkInt < 31)
                return Task.FromResult(true);

            if (TienePermisosBluetooth(activity))
                return Task.FromResult(true);

            // The request starts a new completion source and drops any earlier one, so a caller
            // still awaiting the earlier one is never completed.
            permisoTcs = new TaskCompletionSource<bool>();

            var permisos = new[]
            {
                global::Android.Manifest.Permission.BluetoothConnect,
                global::Android.Manifest.Permission.BluetoothScan
            };

            ActivityCompat.RequestPermissions(activity, permisos, RequestCode);

            return permisoTcs.Task;
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            // Results with another request code, or with no pending request, are ignored. An empty
            // grantResults array (an interrupted request) counts as not granted.
            if (requestCode == RequestCode && permisoTcs != null)
            {
                bool concedido = grantResults.Length > 0 && grantResults.All(p => p == Permission.Granted);
                permisoTcs.TrySetResult(concedido);
                permisoTcs = null;
            }
        }
    }
}
