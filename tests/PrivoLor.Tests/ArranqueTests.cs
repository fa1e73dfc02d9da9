/*
 * Builds the app's service container from MauiProgram and checks that every service a component of
 * the app asks for with [Inject] can be resolved from a scope. The property types are found by
 * reflection over the app assembly, so a newly injected service fails this test until it is
 * registered.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace PrivoLor.Tests;

public class ArranqueTests
{
    [Fact]
    public async Task CreateMauiApp_resuelve_cada_servicio_que_inyecta_un_componente()
    {
        await using var entorno = await Entorno.CrearAsync();
        var app = MauiProgram.CreateMauiApp();
        using var ambito = app.Services.CreateScope();

        var inyectados = typeof(MauiProgram).Assembly.GetTypes()
            .Where(t => typeof(IComponent).IsAssignableFrom(t) && !t.IsAbstract)
            .SelectMany(t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(p => p.IsDefined(typeof(InjectAttribute)))
            .Select(p => p.PropertyType)
            // NavigationManager and IJSRuntime come from the web view, not from MauiProgram.
            .Where(t => t.Namespace!.StartsWith("PrivoLor") || t.Name.StartsWith("ILogger") || t.Name == "IDialogService")
            .Distinct().ToList();

        // Assert.All passes on an empty list, so this guards against the filter leaving nothing to
        // resolve.
        Assert.NotEmpty(inyectados);
        Assert.All(inyectados, t => Assert.NotNull(ambito.ServiceProvider.GetRequiredService(t)));
    }
}
