/*
 * Closes the Android app: finishes the current activity together with its affinity stack, if there
 * is one, then ends the process with exit code 0.
 */
using PrivoLor.Services;
using Microsoft.Maui.ApplicationModel;
using Java.Lang;


namespace PrivoLor.Platforms.Android
{
    public class AppCloser : IAppCloser
    {
        public void CloseApp()
        {
            var activity = Platform.CurrentActivity;
            activity?.FinishAffinity();     // Cierra la app (Android)
            JavaSystem.Exit(0);             // Mata el proceso

        }
    }
}
