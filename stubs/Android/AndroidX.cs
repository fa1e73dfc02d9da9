// Stands in for the Android device's platform (AndroidX.Core): only the members the app calls.
// Permissions are granted as the settings say (see Android.cs: PRIVOLOR_SDK_INT, PRIVOLOR_PERMISOS).
namespace AndroidX.Core.App
{
    using Android.App;
    using AndroidX.Core.Content;

    public static class ActivityCompat
    {
        /// <summary>The user answers later, as the granted permissions setting says.</summary>
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
            Task.Run(() => activity.OnRequestPermissionsResult(requestCode, permissions,
                permissions.Select(p => ContextCompat.CheckSelfPermission(activity, p)).ToArray()));
    }
}

namespace AndroidX.Core.Content
{
    using Android;
    using Android.Content;
    using Android.Content.PM;

    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission) =>
            Ajustes.Leer("PRIVOLOR_PERMISOS") == null || Ajustes.Lista("PRIVOLOR_PERMISOS").Contains(permission)
                ? Permission.Granted : Permission.Denied;
    }

    public static class FileProvider
    {
        /// <summary>A file:// Uri of the file's path.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
            new(new System.Uri(file.AbsolutePath).AbsoluteUri);
    }
}
