// Jobs 9-16 and 37-39: waiters, table list, floor plan, invoices from the list, table customer, QR
// orders, kitchen message and printers, settings, Bluetooth printer and logs.
using System.IO.Compression;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using PrivoLor.Components.Pages;

namespace PrivoLor.Tests;

/// <summary>
/// Tests of the table list, floor plan, waiter login, settings and log sharing pages; each test
/// builds its own Entorno through ArrancarAsync and disposes it at its end with await using.
/// </summary>
public class MesasTests
{
    /// <summary>
    /// Upper bound for each wait on markup or state; a wait returns as soon as its check passes, so
    /// this only limits how long a failing test hangs.
    /// </summary>
    static readonly TimeSpan Espera = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Bluetooth address saved as the printer preference; the Bluetooth tests read the printed
    /// bytes from a file named after it, with the colons turned into dashes.
    /// </summary>
    const string Mac = "AA:BB:CC:DD:EE:01";

    /// <summary>Started app with Ana (no PIN, every permission the list uses) as the current waiter.</summary>
    static async Task<(Entorno, List<string>)> ArrancarAsync()
    {
        var e = await Entorno.CrearAsync();
        e.Arrancar();
        // The waiter is set before any page is rendered, so the first render of a page already
        // sees a current waiter.
        e.EstadoGlobal.EstablecerCamareroActual(e.EstadoGlobal.Camareros.First(c => c.Nombre == "Ana"));
        var avisos = new List<string>();
        // Collects every notification text in arrival order, so tests can assert on what the user
        // was told; the second argument is ignored.
        e.EstadoGlobal.OnNotificar += (mensaje, _) => avisos.Add(mensaje);
        return (e, avisos);
    }

    /// <summary>
    /// Table 3 is the row the tests treat as occupied, so its presence is the sign that the tables
    /// have arrived and the list can be driven.
    /// </summary>
    static IRenderedComponent<ListaMesas> Lista(Entorno e)
    {
        var lista = e.Bunit.Render<ListaMesas>();
        lista.WaitForElement("#mesa-3", Espera);
        return lista;
    }

    /// <summary>
    /// Renders the fragment the page put in MenuLateral and clicks the nav link whose text holds
    /// texto, so the action runs on the page that set the menu.
    /// </summary>
    static Task Menu(Entorno e, string texto) => e.Bunit.Render(e.EstadoGlobal.MenuLateral!).PulsarAsync(".mud-nav-link", texto);

    static async Task Teclear<T>(IRenderedComponent<T> pagina, string numero) where T : IComponent
    {
        // Each character is a keypad key found by its text, and ✔ confirms; for example "99"
        // presses 9, 9 and then ✔.
        foreach (var tecla in numero + "✔")
            await pagina.PulsarAsync(".keyboard-grid button", tecla.ToString());
    }

    /// <summary>
    /// Absolute URI after navigation; the checks use EndsWith, so the test host's base address
    /// plays no part.
    /// </summary>
    static string Uri(Entorno e) => e.Bunit.Services.GetRequiredService<NavigationManager>().Uri;

    [Fact]
    public async Task Camareros_pin_incorrecto_rechazado_correcto_entra_y_finalizar_cierra()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var _ = e;
        var pagina = e.Bunit.Render<Camareros>();
        pagina.WaitForAssertion(() => Assert.Equal(3, pagina.FindAll(".camarero-card").Count), Espera);
        await pagina.PulsarAsync(".camarero-card", "Luis");
        // A PIN one digit off must be rejected with a notice, and the keypad must come back before
        // the right PIN is typed.
        await Teclear(pagina, "1233");
        Assert.Contains("Contraseña incorrecta", avisos);
        pagina.WaitForElement(".keyboard-grid", Espera);
        await Teclear(pagina, "1234");
        // The right PIN leads to the table list and makes the chosen card the current waiter.
        Assert.EndsWith("/listamesas", Uri(e));
        Assert.Equal("Luis", e.EstadoGlobal.CamareroActual!.Nombre);

        await Menu(e, "Finalizar");
        // Finalizar must end the app with exit code 0, which the environment records in Salidas.
        Assert.Contains(0, e.Salidas);
    }

    [Fact]
    public async Task Lista_de_mesas_demo_filtros_suma_seleccion_teclado_y_refresco()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var _ = e;
        var lista = Lista(e);
        // Demo mode shows 10 table rows and tells the user it is in demo mode.
        Assert.Equal(10, lista.FindAll("tbody tr").Count);
        Assert.Contains(avisos, a => a.Contains("modo DEMO"));

        await Menu(e, "Mesas ocupadas");
        // The occupied filter puts table 3 first, and the invoiced filter leaves no rows because
        // no demo table has an invoice yet.
        Assert.Equal("mesa-3", lista.Find("tbody tr").Id);
        await Menu(e, "Mesas facturadas");
        Assert.Empty(lista.FindAll("tbody tr"));
        await Menu(e, "Todas las mesas");
        await Menu(e, "Suma");
        // The Suma total is checked only as text in the notice, and 17 is the amount the demo data
        // gives for the occupied tables.
        Assert.Contains(avisos, a => a.Contains("Total de mesas ocupadas") && a.Contains("17"));

        await lista.PulsarAsync("#mesa-3");
        Assert.Contains("mesa-seleccionada", lista.Find("#mesa-3").ClassName);
        // Selecting a row marks it and enables the warning button, which stays disabled while
        // nothing is selected.
        Assert.False(lista.Find(".btn-app-warning").HasAttribute("disabled"));

        await lista.PulsarAsync(".mesa-selector");
        await Teclear(lista, "99");
        // A number with no table gives a notice; typing a table that does exist then scrolls to
        // its row through the scrollToMesa JS call and shows the number in the selector.
        Assert.Contains("❌ La mesa 99 no existe.", avisos);
        await lista.PulsarAsync(".mesa-selector");
        await Teclear(lista, "7");
        lista.WaitForAssertion(() => Assert.Contains(e.Bunit.JSInterop.Invocations,
            i => i.Identifier == "scrollToMesa" && (string)i.Arguments[0]! == "mesa-7"), Espera);
        Assert.Contains("Mesa nro: 7", lista.Find(".mesa-selector").TextContent);

        // The server's copy of table 1 is changed under the page; the new time must show with no
        // user action, which takes one refresh, hence the longer 15-second wait.
        e.Estado.BuscarMesa(1)!.Datos.Hora = "20:15:00";
        lista.WaitForAssertion(() => Assert.Contains("20:15", lista.Find("#mesa-1").TextContent), TimeSpan.FromSeconds(15));
    }

    [Fact]
    public async Task Plano_de_salones_mesas_en_su_sitio_cambio_de_salon_toque_y_pulsacion_larga()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        var salones = e.Bunit.Render<Salones>();
        salones.WaitForElement("#mesa-3", Espera);
        // In the first salon, table 3 is placed by its stored position and styled as occupied, and
        // long press is set up through the setupLongPress JS call.
        Assert.StartsWith("top:20px; left:280px", salones.Find("#mesa-3").GetAttribute("style"));
        Assert.Contains("ocupada", salones.Find("#mesa-3").ClassName);
        salones.WaitForAssertion(() => Assert.Contains(e.Bunit.JSInterop.Invocations, i => i.Identifier == "setupLongPress"), Espera);

        await Menu(e, "Terraza");
        salones.WaitForElement("#mesa-10", Espera);
        // Switching to the Terraza salon drops the first salon's tables and shows table 10 with
        // its VIP text.
        Assert.Empty(salones.FindAll("#mesa-3"));
        Assert.Contains("VIP", salones.Find("#mesa-10").TextContent);

        // These are the methods the JS side calls; one opens the order for a table, the other
        // opens the total for a table with a trailing 0 in the route.
        await salones.InvokeAsync(() => salones.Instance.IrAComandaDesdeJS(10));
        Assert.EndsWith("/comanda/10", Uri(e));
        await salones.InvokeAsync(() => salones.Instance.IrATotalDesdeJS(9));
        Assert.EndsWith("/total/9/0", Uri(e));
    }

    [Fact]
    public async Task Lista_y_plano_dejados_mientras_cargan_no_siguen_consultando_las_mesas()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        // Opened and left in one turn of the renderer, so before their tables arrive.
        var paginas = await e.Bunit.Renderer.Dispatcher.InvokeAsync(async () =>
        {
            // Both pages are rendered and disposed inside one dispatcher call, so neither has had
            // its tables delivered when it is disposed.
            var abiertas = (e.Bunit.Render<ListaMesas>(), e.Bunit.Render<Salones>());
            await e.Bunit.DisposeComponentsAsync();
            return abiertas;
        });
        // The 2-second wait lets the loads started on render finish; only after that is the server
        // stopped, so any later poll would fail and write to the log.
        await Task.Delay(2000);                   // their loads end
        await e.Servidor.StopAsync();             // a poll of the tables now fails, and is logged

        // Twelve seconds leaves time for a poll to run had either page's timer outlived its
        // disposal.
        await Task.Delay(TimeSpan.FromSeconds(12));
        // Exactly one log file is expected; it is opened with read-write sharing so it can be read
        // while the app's logger may still hold it open.
        using var log = new StreamReader(File.Open(Directory.GetFiles(Path.Combine(e.Carpeta, "Logs")).Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var texto = log.ReadToEnd();
        // Each page's timer logs a failed poll under its own name, so the absence of both names
        // shows that neither timer ran after the page was left.
        Assert.DoesNotContain("ListaMesas_Timer", texto);
        Assert.DoesNotContain("Salones_Timer", texto);
        GC.KeepAlive(paginas);   // held, as the app's side menu holds a page, so no collection hides a timer
    }

    [Fact]
    public async Task Proforma_y_factura_impresas_por_el_servidor()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        var lista = Lista(e);
        await lista.PulsarAsync("#mesa-3");
        await lista.PulsarAsync("button", "Proforma");
        // The primary button of the confirmation dialog sends the job; the server's print records
        // carry the document type and the table number.
        await lista.PulsarAsync(".modal-content .btn-app-primary");
        lista.WaitForAssertion(() => Assert.Contains(e.Estado.Impresiones, r => r.Contains("PROFORMA-1-3")), Espera);

        await lista.PulsarAsync("#mesa-3");
        await lista.PulsarAsync("button", "Factura");
        await lista.PulsarAsync(".modal-content .btn-app-primary");
        lista.WaitForAssertion(() => Assert.Contains(e.Estado.Impresiones, r => r.Contains("FACTURA-1-3")), Espera);
        // The invoice number 121 is given to table 3, and its row gets the invoice icon once the
        // list reloads.
        Assert.Equal(121, e.Estado.BuscarMesa(3)!.Datos.NrFactura);
        lista.WaitForAssertion(() => Assert.Contains("🧾", lista.Find("#mesa-3 .factura-icon").TextContent), Espera);
    }

    [Fact]
    public async Task Factura_por_bluetooth_espera_el_qr_verifactu_lo_imprime_y_marca_la_mesa()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var __ = e;
        // The printer preferences are set before the list renders, which sends the invoice to the
        // Bluetooth printer and not to the server.
        Preferences.Set("MacImpresora", Mac);
        Preferences.Set("NombreImpresora", "Impresora BT");
        var lista = Lista(e);
        await lista.PulsarAsync("#mesa-3");
        await lista.PulsarAsync("button", "Factura");
        await lista.PulsarAsync(".modal-content .btn-app-primary");

        var mesa = e.Estado.BuscarMesa(3)!;
        // Impresa turns 1 only after the Verifactu QR has arrived and the ticket has been printed,
        // so this waits 15 seconds and not Espera.
        lista.WaitForAssertion(() => Assert.Equal(1, mesa.Impresa), TimeSpan.FromSeconds(15));
        Assert.Equal(121, mesa.Datos.NrFactura);
        Assert.Contains("✅ QR Verifactu recibido correctamente", avisos);
        // The ticket is read as Latin-1 bytes; the QR link carries invoice number 121, and the
        // server printed no invoice.
        var ticket = File.ReadAllText(Path.Combine(e.Carpeta, "Bluetooth", "AA-BB-CC-DD-EE-01.bin"), System.Text.Encoding.Latin1);
        Assert.Contains("verifactu?nif=B00000000&numserie=A121", ticket);
        Assert.DoesNotContain(e.Estado.Impresiones, r => r.Contains("FACTURA"));
    }

    [Fact]
    public async Task Factura_por_bluetooth_sin_verifactu_recarga_la_lista()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var __ = e;
        // With Verifactu off there is no QR to wait for; the invoice prints at once and the list
        // reloads.
        e.EstadoGlobal.Configuracion.TieneVerifactu = false;
        Preferences.Set("MacImpresora", Mac);
        Preferences.Set("NombreImpresora", "Impresora BT");
        var lista = Lista(e);
        await lista.PulsarAsync("#mesa-3");
        // The selected occupied table offers Proforma before its invoice and Cobro after it, so
        // the button text shows that the list has reloaded.
        Assert.Contains("Proforma", lista.Find(".mesa-botones").TextContent);
        await lista.PulsarAsync("button", "Factura");
        await lista.PulsarAsync(".modal-content .btn-app-primary");

        lista.WaitForAssertion(() => Assert.Contains("🧾 Proceso de factura completado", avisos), Espera);
        Assert.Contains("🧾 Factura impresa por Bluetooth", avisos);
        lista.WaitForAssertion(() => Assert.Contains("Cobro", lista.Find(".mesa-botones").TextContent), Espera);
        Assert.NotNull(lista.Find("#mesa-3 .factura-icon"));
    }

    [Fact]
    public async Task Factura_de_mesa_abierta_en_otro_terminal_no_se_imprime()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var __ = e;
        // Holding table 3 on terminal 2 must stop the invoice before its confirmation dialog
        // opens, so no invoice number is given.
        e.Estado.BuscarMesa(3)!.Terminal = 2;
        var lista = Lista(e);
        await lista.PulsarAsync("#mesa-3");
        await lista.PulsarAsync("button", "Factura");
        lista.WaitForAssertion(() => Assert.Contains(avisos, a => a.Contains("Mesa abierta por el terminal 2")), Espera);
        Assert.Empty(lista.FindAll(".modal-content"));
        Assert.Equal(0, e.Estado.BuscarMesa(3)!.Datos.NrFactura);
    }

    [Fact]
    public async Task Cliente_de_la_mesa_se_ve_y_se_quita()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var __ = e;
        e.Estado.BuscarMesa(1)!.Datos.Cliente = 2;
        e.Estado.BuscarMesa(4)!.Datos.Cliente = 99;   // not in the catalogue
        var lista = Lista(e);
        // A customer code missing from the catalogue opens no dialog, even after another row is
        // clicked.
        await lista.PulsarAsync("#mesa-4 .cliente-icon");
        await lista.PulsarAsync("#mesa-1");
        Assert.Empty(lista.FindAll(".modal-content"));

        await lista.PulsarAsync("#mesa-3");
        await lista.PulsarAsync("#mesa-1 .cliente-icon");
        Assert.Contains("Cliente de la mesa 1", lista.Find(".modal-content").TextContent);
        Assert.Contains("María López", lista.Find(".modal-content").TextContent);
        // Removing the customer sets the table's Cliente to 0 and removes the icon from the row.
        await lista.PulsarAsync("button", "Quitar cliente");

        lista.WaitForAssertion(() => Assert.Contains("Cliente eliminado correctamente", avisos), Espera);
        Assert.Equal<double?>(0, e.Estado.BuscarMesa(1)!.Datos.Cliente);
        lista.WaitForAssertion(() => Assert.Empty(lista.Find("#mesa-1").QuerySelectorAll(".cliente-icon")), Espera);
        // The dialog's table is not the selection: table 3 stays selected.
        Assert.Contains("mesa-seleccionada", lista.Find("#mesa-3").ClassName);
    }

    [Fact]
    public async Task Pedido_qr_de_una_mesa_se_cancela()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        var lista = Lista(e);
        await lista.PulsarAsync("#mesa-5 .icon-pyc");
        // Confirming the cancellation clears the table's QR key and its pending QR orders, and the
        // row loses its QR icon.
        await lista.PulsarAsync("button", "Sí, cancelar QR");

        lista.WaitForAssertion(() => Assert.Equal("", e.Estado.BuscarMesa(5)!.Datos.ClavePYC), Espera);
        Assert.Empty(e.Estado.BuscarMesa(5)!.PedidosQR);
        lista.WaitForAssertion(() => Assert.Empty(lista.Find("#mesa-5").QuerySelectorAll(".icon-pyc")), Espera);
    }

    [Fact]
    public async Task Mensaje_a_cocina_vacio_no_se_envia_y_con_texto_si()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var __ = e;
        var lista = Lista(e);
        await Menu(e, "Mensaje a cocina");
        // An empty message sends nothing; the text is entered in the textarea before the second
        // send.
        await lista.PulsarAsync("button", "Enviar");
        Assert.Empty(e.Estado.MensajesCocina);

        await lista.PulsarAsync("textarea", valor: "Sin gluten en la mesa 3");
        await lista.PulsarAsync("button", "Enviar");
        lista.WaitForAssertion(() => Assert.Contains("📢 Mensaje enviado correctamente a cocina.", avisos), Espera);
        var mensaje = Assert.Single(e.Estado.MensajesCocina);
        Assert.Equal("Sin gluten en la mesa 3", mensaje.Mensaje);
        // The stored message records cajero 1 alongside the text.
        Assert.Equal(1, mensaje.Cajero);
    }

    [Fact]
    public async Task Impresora_de_factura_2_e_impresoras_de_cocina()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        var lista = Lista(e);
        await Menu(e, "Impresora factura");
        // The menu item moves the invoice printer from the default 1 to 2, and the info button
        // label shows the new number.
        Assert.Equal(2, Preferences.Get("IMPRESORA_FACTURA", 1));
        Assert.Contains("Factura  2", lista.Find(".btn-app-info").TextContent);

        await Menu(e, "Impresoras cocina");
        // Unticking the first kitchen printer and accepting must reach both the global
        // configuration string and terminal 1's stored copy.
        await lista.PulsarAsync(".impresora-item input", valor: false);
        await lista.PulsarAsync("button", "Aceptar");
        lista.WaitForAssertion(() => Assert.Equal("0000000000001100000100000000000000000", e.EstadoGlobal.Configuracion.EmpImpresionCocina), Espera);
        Assert.Equal('0', e.Estado.BuscarTerminal(1, 1)!.Parametro.EmpImpresionCocina[11]);
    }

    [Fact]
    public async Task Configuracion_tamano_de_letra_y_cambio_de_terminal()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        var pagina = e.Bunit.Render<Configuracion>();
        // Two selects, one for font size and one for terminal, show that the page has loaded its
        // data.
        pagina.WaitForAssertion(() => Assert.Equal(2, pagina.FindAll("select").Count), Espera);
        await pagina.PulsarAsync("select", " px", valor: "17");
        await pagina.PulsarAsync("button", "Guardar tamaño");
        pagina.WaitForAssertion(() => Assert.EndsWith("/camareros", Uri(e)), Espera);
        // The chosen size is saved on the server terminal, in preferences and in the live
        // configuration, and the page then returns to the waiter screen.
        Assert.Equal(17, e.Estado.BuscarTerminal(1, 1)!.Parametro.TamanoLetra);
        Assert.Equal(17, Preferences.Get("TamanoLetra", 0));
        Assert.Equal(17, e.EstadoGlobal.Configuracion.TamanoLetra);

        await pagina.PulsarAsync("select", "Tablet", valor: "2");
        await pagina.PulsarAsync("button", "Cambiar terminal");
        pagina.WaitForAssertion(() => Assert.Contains("Reinicio necesario", pagina.Markup), Espera);
        // Changing the terminal stores the new number, registers this device's identifier from
        // SecureStorage on terminal 2, and asks for a restart.
        Assert.Equal(2, Preferences.Get("CODIGOCOMANDERO_NRTPV", 0));
        Assert.Equal(await SecureStorage.GetAsync("IdentificadorDispositivo"), e.Estado.BuscarTerminal(1, 2)!.Identificador);
    }

    [Fact]
    public async Task Impresora_bluetooth_emparejada_prueba_y_guardado()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        var pagina = e.Bunit.Render<ConfiguracionImpBT>();
        // The paired printer is listed as name and address; a test print at 58 mm writes the
        // ticket file.
        pagina.WaitForAssertion(() => Assert.Contains("Impresora BT — " + Mac, pagina.Markup), Espera);
        await pagina.PulsarAsync("select", "58 mm", valor: "58");
        await pagina.PulsarAsync("button", "Probar impresión");
        pagina.WaitForAssertion(() => Assert.True(File.Exists(Path.Combine(e.Carpeta, "Bluetooth", "AA-BB-CC-DD-EE-01.bin"))), Espera);

        await pagina.PulsarAsync("button", "Guardar impresora");
        // Saving stores the printer's address, name and paper format as preferences.
        Assert.Equal(Mac, Preferences.Get("MacImpresora", ""));
        Assert.Equal("Impresora BT", Preferences.Get("NombreImpresora", ""));
        Assert.Equal("58", Preferences.Get("FormatoImpresion", ""));
    }

    [Fact]
    public async Task Enviar_logs_comprime_los_del_ultimo_mes_y_los_comparte()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var __ = e;
        // A log line is written first so that a log file exists to be packed.
        e.Bunit.Services.GetRequiredService<ILogger<EnviarLogs>>().LogInformation("Prueba de log");
        var pagina = e.Bunit.Render<EnviarLogs>();
        await pagina.PulsarAsync("button", "Compartir logs");

        pagina.WaitForAssertion(() => Assert.Contains("Selecciona la app para enviar el ZIP.", avisos), Espera);
        // Exactly one zip is expected in the shared folder, named with the logs- prefix and ending
        // in -1-1, and it must hold at least one log-*.txt file.
        var zip = Assert.Single(Directory.GetFiles(Path.Combine(e.Carpeta, "Compartido"), "logs-*-1-1.zip"));
        using var archivo = ZipFile.OpenRead(zip);
        Assert.Contains(archivo.Entries, entrada => entrada.Name.StartsWith("log-") && entrada.Name.EndsWith(".txt"));
    }
}
