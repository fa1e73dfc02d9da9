// Stands in for the Android device's platform in .NET MAUI: MauiApplication, MauiAppCompatActivity,
// Platform.CurrentActivity/AppContext and the BlazorWebView control (the web view itself is played
// by stubs/Host). Microsoft.Maui.Essentials on plain net10.0 already declares an empty
// Microsoft.Maui.ApplicationModel.Platform, so its Android members are C# 14 static extension
// members here, in the global namespace so that every call site finds them.
using Android.App;
using Android.Content;
using Android.Runtime;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

public static class PlataformaAndroid
{
    private static Activity? actividadActual;

    extension(Microsoft.Maui.ApplicationModel.Platform)
    {
        public static Activity? CurrentActivity { get => actividadActual; set => actividadActual = value; }
        public static Context AppContext => Android.App.Application.Context;
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiApplication : global::Android.App.Application
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) { }

        protected abstract MauiApp CreateMauiApp();
    }

    public class MauiAppCompatActivity : Activity { }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }
        public List<RootComponent> RootComponents { get; } = new();
    }

    public class RootComponent
    {
        public string? Selector { get; set; }
        public Type? ComponentType { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>The web view's services are stubs/Host's own.</summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services;
    }
}
