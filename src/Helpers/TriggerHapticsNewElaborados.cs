using Android.Media;
using Android.OS;
using Android.Content;
using ApplicationAndroid = Android.App.Application;           // ← para acceder a Context
using GApplication       = Microsoft.Maui.Controls.Application;

namespace PrivoLor.Helpers
{
    public static class TriggerHapticsNewElaborados
    {
        /// <summary>
        /// Vibración + sonido local seguros para MAUI (Android).
        /// </summary>
        public static Task NotifyAsync()
        {
            // 1) Haptics (main thread)
            try
            {
                // This is fire-and-forget, so the returned task completes before the haptic
                // actually runs.
                MainThread.BeginInvokeOnMainThread(() =>
                    HapticFeedback.Default.Perform(HapticFeedbackType.Click));
            }
            catch { /* continúa */ }

            // 2) Vibración fallback
            try
            {
                Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(120));
            }
            catch { /* continúa */ }

            // 3) Sonido (Context correcto)
            try
            {
                var uri = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                // The application context is used so the sound does not depend on a live activity;
                // GetRingtone may return null.
                RingtoneManager.GetRingtone(ApplicationAndroid.Context, uri)?.Play();
            }
            catch { /* continúa */ }

            return Task.CompletedTask;
        }
    }
}
