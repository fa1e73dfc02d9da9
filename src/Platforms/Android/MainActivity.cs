/*
 * Defines the app's launcher activity on Android. It passes activity results to a static Dojo
 * callback and permission results to the Bluetooth helper, each after the base handler has run.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using PrivoLor.Platforms.Android;

namespace PrivoLor
{
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
        // DojoIntentService sets it before starting the card terminal app, to receive its answer.
        public static Action<int, Result, Intent?>? OnDojoResult;

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent? data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Every activity result reaches the callback whatever its requestCode, so the handler
            // must check the code itself; when no callback is set, the result is dropped.
            OnDojoResult?.Invoke(requestCode, resultCode, data);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            BluetoothPermissionHelper.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
