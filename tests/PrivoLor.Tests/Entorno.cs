// Test set-up for the jobs: the server stand-in on a loopback port, the desktop Essentials of the
// host in a fresh folder, and a bunit context whose services are the ones MauiProgram registers.
using Bunit;
using Java.Lang;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using PrivoLor;
using PrivoLor.Components.Layout;
using PrivoLor.Services;
using Servidor;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrivoLor.Tests;

public sealed class Entorno : IAsyncDisposable
{
    public required WebApplication Servidor { get; init; }
    public required string Carpeta { get; init; }
    public BunitContext Bunit { get; } = new();
    public List<int> Salidas { get; } = [];
    public EstadoServidor Estado => Servidor.Services.GetRequiredService<EstadoServidor>();
    public IEstadoGlobalService EstadoGlobal => Bunit.Services.GetRequiredService<IEstadoGlobalService>();

    /// <summary>With configurado false the app starts as on a new device: no server, no terminal.</summary>
    public static async Task<Entorno> CrearAsync(int tpv = 1, bool configurado = true)
    {
        var carpeta = Directory.CreateTempSubdirectory("privolor-").FullName;
        Environment.SetEnvironmentVariable("PRIVOLOR_DATOS", carpeta);
        Environment.SetEnvironmentVariable("PRIVOLOR_SERVIDOR_IMPRESION", Path.Combine(carpeta, "Servidor"));
        Environment.SetEnvironmentVariable("PRIVOLOR_BT_IMPRESORAS", "Impresora BT=AA:BB:CC:DD:EE:01");
        Environment.SetEnvironmentVariable("PRIVOLOR_BT_CARPETA", Path.Combine(carpeta, "Bluetooth"));
        Host.EssentialsEscritorio.Instalar(carpeta);
        Platform.CurrentActivity = new MainActivity();

        var servidor = ServidorPrivoLor.Crear(["--urls", "http://127.0.0.1:0"]);
        await servidor.StartAsync();
        var entorno = new Entorno { Servidor = servidor, Carpeta = carpeta };
        JavaSystem.AlSalir = entorno.Salidas.Add;
        if (configurado)
        {
            await new ConfiguracionService().GuardarConfiguracionAsync(servidor.Urls.First() + "/");
            Preferences.Set("CODIGOCOMANDERO_LOCAL", 1);
            Preferences.Set("CODIGOCOMANDERO_NRTPV", tpv);
        }
        entorno.Bunit.JSInterop.Mode = JSRuntimeMode.Loose;
        MauiProgram.RegistrarServicios(entorno.Bunit.Services);
        return entorno;
    }

    /// <summary>Runs the app's start-up (MainLayout) until the initial data is loaded.</summary>
    public IRenderedComponent<MainLayout> Arrancar()
    {
        var layout = Bunit.Render<MainLayout>();
        layout.WaitForState(() => EstadoGlobal.Productos.Any(), TimeSpan.FromSeconds(20));
        return layout;
    }

    public async ValueTask DisposeAsync()
    {
        await Bunit.DisposeAsync();
        await Servidor.DisposeAsync();
    }
}

public static class Clic
{
    /// <summary>
    /// Finds the element and clicks it (or raises evento) on the renderer's thread, so no render of
    /// the app's own comes between finding it and raising the event; returns the handler's task.
    /// </summary>
    public static Task Pulsar<T>(IRenderedComponent<T> c, Func<AngleSharp.Dom.IElement> buscar, Func<AngleSharp.Dom.IElement, Task>? evento = null)
        where T : Microsoft.AspNetCore.Components.IComponent
    {
        Task? tarea = null;
        c.InvokeAsync(() => { tarea = (evento ?? (e => e.ClickAsync(new())))(buscar()); }).GetAwaiter().GetResult();
        return tarea!;
    }
}
