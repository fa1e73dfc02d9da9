/*
 * Builds the MAUI app that hosts the Blazor WebView and fills its service container. CreateMauiApp
 * registers the app and the web view, then hands the container to RegistrarServicios before Build
 * creates the provider. Services added after that point would not be seen. Nearly every service is
 * scoped, so components resolved in one scope share one instance of each.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using MudBlazor.Services;
using PrivoLor.Platforms.Android;
using PrivoLor.Services;
using Serilog;

namespace PrivoLor
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp<App>();
            builder.Services.AddMauiBlazorWebView();
            RegistrarServicios(builder.Services);
            return builder.Build();
        }

        /// <summary>
        /// Every service the components inject. The device's start and stubs/Host both call it.
        /// </summary>
        public static void RegistrarServicios(IServiceCollection services)
        {
            // The Bluetooth print encodes its tickets as CP437.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // EnviarLogs zips the files written here (AppDataDirectory/Logs/log-*.txt).
            var log = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(FileSystem.AppDataDirectory, "Logs", "log-.txt"),
                    rollingInterval: RollingInterval.Day, shared: true)
                .CreateLogger();
            // With dispose: true, the logging system takes ownership of the Serilog logger. It
            // disposes the logger, flushing its file, when the service provider is disposed.
            services.AddLogging(l => l.AddSerilog(log, dispose: true));

            // Registers the services that MudBlazor components need, such as its dialog and
            // snackbar services.
            services.AddMudServices();

            services.AddScoped<IConfiguracionService, ConfiguracionService>();
            // Made when a service first asks for it, with the server URL saved at that moment.
            services.AddScoped(sp =>
            {
                var configuracion = sp.GetRequiredService<IConfiguracionService>();
                // An invalid or empty URL leaves BaseAddress null, and requests with relative
                // paths then throw. A TimeoutSegundos of 0 or less gives 15 seconds: 0 becomes 15,
                // while 30 stays 30.
                return new HttpClient
                {
                    BaseAddress = Uri.TryCreate(configuracion.UrlServidor, UriKind.Absolute, out var url) ? url : null,
                    Timeout = TimeSpan.FromSeconds(configuracion.TimeoutSegundos > 0 ? configuracion.TimeoutSegundos : 15)
                };
            });

            // Within one scope, each interface resolves to a single shared instance, so state kept
            // by EstadoGlobalService is seen by every service and component resolved in that
            // scope.
            services.AddScoped<IPermisosCamareroService, PermisosCamareroService>();
            services.AddScoped<IEstadoGlobalService, EstadoGlobalService>();
            services.AddScoped<IInicioService, InicioService>();
            services.AddScoped<IMesaServicio, MesaServicio>();
            services.AddScoped<IPedidoServicio, PedidoServicio>();
            services.AddScoped<IStockService, StockService>();
            services.AddScoped<IAjustesServicio, AjustesServicio>();
            services.AddScoped<IListaMesasServicio, ListaMesasServicio>();
            services.AddScoped<IIdentificadorDispositivoService, IdentificadorDispositivoService>();
            services.AddScoped<IFacturaPrinterService, FacturaPrinterService>();
            services.AddScoped<IImpresoraBluetoothService, ImpresoraBluetoothService>();
            services.AddScoped<IWifiInfoService, WifiInfoService_Android>();
            services.AddScoped<IAppCloser, AppCloser>();
            // These are registered by class with no interface, so they must be injected as
            // DojoIntentService and WifiAlertService.
            services.AddScoped<DojoIntentService>();
            services.AddScoped<WifiAlertService>();
        }
    }
}
