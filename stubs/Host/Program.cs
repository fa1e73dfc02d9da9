// Stand-in for the Android device and its web view: an ASP.NET Core Blazor Server app that makes
// the services as the app's start does (MauiProgram.RegistrarServicios) and serves Routes to a browser.
using Host;
using Host.Componentes;
using MauiProgram = PrivoLor.MauiProgram;

EssentialsEscritorio.Instalar();
Microsoft.Maui.ApplicationModel.Platform.CurrentActivity = new PrivoLor.MainActivity();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
MauiProgram.RegistrarServicios(builder.Services);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, HiloPrincipal>();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(MauiProgram).Assembly);
app.Run();
