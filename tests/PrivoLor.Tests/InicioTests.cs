// Jobs 1-8: start-up, server dialog, terminal selection, device, start-up checks, initial data,
// finished dishes and the layout, through MainLayout against the server stand-in.
using Android.App;
using Android.Content;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.Storage;
using PrivoLor.Components.Layout;
using PrivoLor.Components.Pages;
using PrivoLor.Services;

namespace PrivoLor.Tests;

/// <summary>
/// Extension used by the tests below to act on an element through the renderer: a click when valor
/// is null, a change event carrying valor otherwise.
/// </summary>
static class Interaccion
{
    /// <summary>
    /// Clicks the element (the first whose text holds texto), or changes it to valor, on the renderer's
    /// thread, so no render of the app's own comes between finding it and raising the event; the
    /// task is the element's handler.
    /// </summary>
    public static Task PulsarAsync<T>(this IRenderedComponent<T> c, string selector, string? texto = null, object? valor = null) where T : IComponent =>
        Clic.Pulsar(c, () => c.FindAll(selector).First(x => texto == null || x.TextContent.Contains(texto)),
            valor == null ? null : x => x.ChangeAsync(new ChangeEventArgs { Value = valor }));
}

public class InicioTests
{
    /// <summary>
    /// Upper limit for each wait on server calls and renders made during start-up.
    /// </summary>
    static readonly TimeSpan Espera = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Subscribes the list before the component renders so start-up notices are not missed; it
    /// keeps growing as notices arrive.
    /// </summary>
    static List<string> Avisos(Entorno e)
    {
        var avisos = new List<string>();
        e.EstadoGlobal.OnNotificar += (mensaje, _) => avisos.Add(mensaje);
        return avisos;
    }

    [Fact]
    public async Task Sin_servidor_el_arranque_muestra_el_dialogo_del_servidor()
    {
        // configurado: false leaves no server saved, so start-up stops at the server dialog and
        // never reaches terminal selection.
        await using var e = await Entorno.CrearAsync(configurado: false);
        var layout = e.Bunit.Render<MainLayout>();
        layout.WaitForAssertion(() => layout.FindComponent<DialogConfiguracionServidor>(), Espera);
        Assert.Empty(layout.FindComponents<NumeroTerminal>());
    }

    [Fact]
    public async Task Dialogo_del_servidor_rechaza_puerto_e_ip_malos_guarda_el_bueno_y_cancelar_cierra()
    {
        await using var e = await Entorno.CrearAsync(configurado: false);
        var avisos = Avisos(e);
        // The only valid port is the one the test server actually listens on.
        var puerto = new Uri(e.Servidor.Urls.First()).Port.ToString();
        var layout = e.Bunit.Render<MainLayout>();
        layout.WaitForElement("#ipServidor", Espera);
        await layout.PulsarAsync("#ipServidor", valor: "127.0.0.1");
        // "50a" fails the port check before any connection is tried.
        await layout.PulsarAsync("#puertoServidor", valor: "50a");
        await layout.PulsarAsync("button", "Guardar");
        Assert.Contains("El puerto debe ser un número válido.", avisos);

        // A valid port with an address that is not an IP still fails, this time at the connection.
        await layout.PulsarAsync("#ipServidor", valor: "no es ip");
        await layout.PulsarAsync("#puertoServidor", valor: puerto);
        await layout.PulsarAsync("button", "Guardar");
        Assert.Contains("No se pudo conectar con el servidor.", avisos);
        await layout.PulsarAsync("button", "Cancelar");
        // Cancelling the dialog exits the app with code 0.
        Assert.Contains(0, e.Salidas);

        await layout.PulsarAsync("#ipServidor", valor: "127.0.0.1");
        await layout.PulsarAsync("#timeoutSegundos", valor: "7");
        await layout.PulsarAsync("button", "Guardar");
        layout.WaitForAssertion(() => layout.FindComponent<NumeroTerminal>(), Espera);
        Assert.Equal($"http://127.0.0.1:{puerto}/", new ConfiguracionService().UrlServidor);
        Assert.Equal(7, new ConfiguracionService().TimeoutSegundos);
    }

    [Fact]
    public async Task Selector_de_terminal_guarda_local_y_terminal_y_pide_reiniciar()
    {
        await using var e = await Entorno.CrearAsync(configurado: false);
        // Saving a reachable server beforehand skips the server dialog and opens the terminal
        // selector directly.
        await new ConfiguracionService().GuardarConfiguracionAsync(e.Servidor.Urls.First() + "/");
        var layout = e.Bunit.Render<MainLayout>();
        layout.WaitForElement("select.terminal-select", Espera);
        await layout.PulsarAsync("select.terminal-select", valor: "2");
        await layout.PulsarAsync(".modal-footer button", "Aceptar");

        // Choosing terminal 2 stores the local as well as the terminal number, and the change only
        // applies after a restart.
        Assert.Equal(1, Preferences.Get("CODIGOCOMANDERO_LOCAL", 0));
        Assert.Equal(2, Preferences.Get("CODIGOCOMANDERO_NRTPV", 0));
        Assert.Contains("Reinicio necesario", layout.Markup);
        await layout.PulsarAsync(".modal-reinicio button", "Cerrar aplicación");
        Assert.Contains(0, e.Salidas);
    }

    [Fact]
    public async Task Terminal_de_otro_dispositivo_se_reemplaza_y_el_arranque_sigue()
    {
        await using var e = await Entorno.CrearAsync();
        // A different device identifier on terminal 1 makes start-up ask to replace the device.
        e.Estado.BuscarTerminal(1, 1)!.Identificador = "otra-tablet";
        var layout = e.Bunit.Render<MainLayout>();
        layout.WaitForAssertion(() => Assert.Contains("Reemplazar dispositivo", layout.Markup), Espera);
        await layout.PulsarAsync("button", "Reemplazar");

        // Products loading shows start-up carried on after the replacement, which writes this
        // device's stored identifier onto the terminal.
        layout.WaitForAssertion(() => Assert.NotEmpty(e.EstadoGlobal.Productos), Espera);
        Assert.Equal(await SecureStorage.GetAsync("IdentificadorDispositivo"), e.Estado.BuscarTerminal(1, 1)!.Identificador);
    }

    [Fact]
    public async Task Comprobaciones_de_arranque_modo_demo_datafono_y_licencia_qr()
    {
        await using var e = await Entorno.CrearAsync(tpv: 2);
        var avisos = Avisos(e);
        string? accion = null;
        // Records which action the app starts and answers it with a successful initialisation from
        // the card terminal app.
        Activity.RespuestaSiguiente = (intent, _) =>
        {
            accion = intent.Action;
            return (Result.Ok, new Intent().PutExtra("com.dojo.pos.extra.INIT_RESULT_DETAIL", "OK"));
        };
        e.Arrancar();

        Assert.Equal("com.dojo.pos.action.INIT", accion);
        Assert.Contains("✅ Conexión con DOJO completada correctamente.", avisos);
        Assert.Equal("VISA", e.EstadoGlobal.NombreTarjetaDojo);
        Assert.False(e.EstadoGlobal.AppRegistrada);
        Assert.False(e.EstadoGlobal.PuedeGenerarCodigo);
    }

    [Theory]
    [InlineData("1.0.28", 0, "Versión incompatible")]
    [InlineData("1.0.29", 1, "Fecha del sistema incorrecta")]
    public async Task Version_antigua_o_fecha_anterior_a_la_ultima_factura_paran_y_cierran(string version, int dias, string titulo)
    {
        await using var e = await Entorno.CrearAsync();
        e.Estado.Version = version;
        e.Estado.FechaUltimaFactura = DateTime.Today.AddDays(dias);
        var layout = e.Bunit.Render<MainLayout>();
        layout.WaitForAssertion(() => Assert.Contains(titulo, layout.Markup), Espera);
        await layout.PulsarAsync("button", "Cerrar aplicación");

        Assert.Contains(0, e.Salidas);
        // No products loaded shows that start-up stopped at the check.
        Assert.Empty(e.EstadoGlobal.Productos);
    }

    [Fact]
    public async Task Datos_iniciales_cargan_catalogos_configuracion_y_camarero_y_llevan_a_camareros()
    {
        await using var e = await Entorno.CrearAsync();
        var layout = e.Arrancar();
        // The spinner going away marks the end of the initial data load.
        layout.WaitForAssertion(() => Assert.Empty(layout.FindComponents<LoadingSpinner>()), Espera);

        Assert.Equal(3, e.EstadoGlobal.Camareros.Count());
        Assert.Equal(2, e.EstadoGlobal.Salones.Count());
        Assert.Equal(50, e.EstadoGlobal.Configuracion.MaximoMesas);
        Assert.Equal("RESTAURANTE EL PUERTO", e.EstadoGlobal.CabeceraPieFactura.Cabecera1);
        // The current waiter, which start-up loads along with the catalogues, is not a cashier.
        Assert.Equal(0, e.EstadoGlobal.CamareroActual!.Cajero);

        var inicio = e.Bunit.Render<Home>();
        inicio.WaitForAssertion(() => Assert.Equal(3, inicio.FindAll(".camarero-card").Count), Espera);
    }

    [Fact]
    public async Task Elaborados_muestran_aviso_con_su_numero_y_aceptar_los_finaliza()
    {
        await using var e = await Entorno.CrearAsync();
        var layout = e.Arrancar();
        // The badge counts the finished dishes the server holds for this terminal.
        layout.WaitForAssertion(() => Assert.Equal("2", layout.Find(".kitchen-alert .badge").TextContent), Espera);
        await layout.PulsarAsync(".kitchen-alert");
        layout.WaitForAssertion(() => Assert.Contains("Croquetas", layout.FindComponent<DialogElaborados>().Markup), Espera);
        // Accepting the dialog marks them all as finished, which clears both the alert and the
        // terminal's list on the server.
        await layout.PulsarAsync(".modal-footer-fixed .btn-app-primary");

        Assert.Empty(layout.FindAll(".kitchen-alert"));
        Assert.Empty(e.Estado.BuscarTerminal(1, 1)!.Elaborados);
    }

    [Fact]
    public async Task Layout_menu_modo_oscuro_avisos_y_wifi()
    {
        // The variable supplies the Wi-Fi reading as semicolon-separated fields; −60 dBm is later
        // shown as level 3 and 50%.
        Environment.SetEnvironmentVariable("PRIVOLOR_WIFI", "Casa;-60;192.168.1.20;72;5180");
        try
        {
            // Terminal 2 has no kitchen monitor, whose polling would redraw the layout anyway.
            await using var e = await Entorno.CrearAsync(tpv: 2);
            var layout = e.Arrancar();
            // The page's own side menu shows in the layout.
            e.Bunit.Render<Total>(ps => ps.Add(x => x.MesaNumero, 3));
            layout.WaitForAssertion(() => Assert.Contains("Cobrar mesa", layout.Find("nav.sidebar").TextContent), Espera);
            await layout.PulsarAsync(".menu-toggle");
            layout.Find("nav.sidebar.open");
            await layout.PulsarAsync(".menu-overlay");
            layout.Find("nav.sidebar.closed");

            await layout.PulsarAsync(".mode-toggle");
            layout.Find(".layout-wrapper.dark-mode");
            Assert.True(Preferences.Get("MODO_OSCURO", false));

            // Notificar runs on the renderer thread so the snackbar updates inside the layout
            // render.
            await layout.InvokeAsync(() => e.EstadoGlobal.Notificar("Hola", "Success"));
            Assert.Equal("Hola", layout.Find(".snackbar.success").TextContent);
            // Each notice stays its own five seconds: the first one's timer does not hide the next.
            await Task.Delay(2500);
            await layout.InvokeAsync(() => e.EstadoGlobal.Notificar("Adiós", "Info"));
            await Task.Delay(3000);
            Assert.Equal("Adiós", layout.Find(".snackbar.info").TextContent);

            layout.WaitForElement(".wifi-circle.wifi-level-3", Espera);
            await layout.PulsarAsync(".wifi-circle");
            Assert.Contains("Información WiFi", layout.Markup);
            Assert.Contains("Intensidad: 50% (-60 dBm)", layout.Markup);
        }
        finally
        {
            // Clearing the variable in finally keeps the fake reading from reaching other tests.
            Environment.SetEnvironmentVariable("PRIVOLOR_WIFI", null);
        }
    }

    [Fact]
    public async Task Wifi_sin_conexion_no_da_datos_y_quitado_el_layout_deja_de_leer_la_red()
    {
        // A device with no Wi-Fi network may report RSSI -127 and no IP address; each reading then
        // writes a warning to the log. Terminal 2 has no kitchen polling.
        Environment.SetEnvironmentVariable("PRIVOLOR_WIFI", "Casa;-127;0.0.0.0");
        try
        {
            await using var e = await Entorno.CrearAsync(tpv: 2);
            var layout = e.Arrancar();
            await layout.PulsarAsync(".wifi-circle.wifi-level-0");
            Assert.Contains("No se ha podido obtener información de la red WiFi.", layout.Markup);

            // Disposing the layout must stop its periodic Wi-Fi reading.
            await e.Bunit.DisposeComponentsAsync();
            var lecturas = LecturasWifi(e);
            await Task.Delay(TimeSpan.FromSeconds(11));   // the indicator reads every 10 s
            // At least one reading before disposal shows the count works; an unchanged count 11 s
            // later shows no reading ran after disposal.
            Assert.True(lecturas > 0);
            Assert.Equal(lecturas, LecturasWifi(e));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PRIVOLOR_WIFI", null);
        }
    }

    /// <summary>
    /// Counts the no-Wi-Fi warnings in every log file; splitting on the phrase gives one more piece
    /// than the number of matches.
    /// </summary>
    static int LecturasWifi(Entorno e) => Directory.GetFiles(Path.Combine(e.Carpeta, "Logs")).Sum(f =>
    {
        // FileShare.ReadWrite lets a log file still open for writing be read.
        using var lector = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return lector.ReadToEnd().Split("No parece haber WiFi").Length - 1;
    });
}
