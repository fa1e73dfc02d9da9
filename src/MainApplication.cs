/*
 * Android entry point: the platform constructs this application from a JNI handle, and startup
 * hands off to the shared MAUI builder.
 */
using System;
using Android.App;
using Android.Runtime;
using Android.Content.PM;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;

namespace PrivoLor
{
    [Application]
    public class MainApplication : MauiApplication
    {
        public MainApplication(IntPtr handle, JniHandleOwnership ownership)
            : base(handle, ownership) { }

        protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
