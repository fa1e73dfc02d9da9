/*
 * Runs the bill page for a table through bUnit against an in-process server state, driving it only
 * by CSS selectors and visible text, the way a waiter's taps would. Every test builds an
 * environment, can change the server's tables before start-up ends, renders Total and clicks
 * through it. The helpers build on one another: Pulsar waits for an element and clicks it, Teclear
 * and Linea are built from Pulsar, and Anular and Guardar from those. Results are read from the
 * markup or from server state. A finished save shows as the navigation URI or as Terminal going
 * back to 0.
 */
using Bunit;
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using PrivoLor.Components.Pages;
using Servidor;
using System.Text;

namespace PrivoLor.Tests;

/// <summary>The bill (Total): open, discount and surcharge, line actions, leave, invoice, change table.</summary>
public class TotalTests
{
    /// <summary>
    /// Shared limit for every WaitForState, which polls its condition and fails the test if the
    /// condition is still false after 15 seconds.
    /// </summary>
    internal static readonly TimeSpan Espera = TimeSpan.FromSeconds(15);

    /// <summary>The started app, with the first waiter set once the start-up has set its own; antes changes the server first.</summary>
    internal static async Task<Entorno> EntornoAsync(int tpv = 1, Action<EstadoServidor>? antes = null)
    {
        var e = await Entorno.CrearAsync(tpv);
        // The hook runs before Arrancar, so start-up already sees the changed server state.
        antes?.Invoke(e.Estado);
        // Waits until start-up has chosen its own current waiter, because setting one earlier
        // would be overwritten.
        e.Arrancar().WaitForState(() => e.EstadoGlobal.CamareroActual != null, Espera);
        // The first waiter is the one the discount tests rely on; the permission test switches to
        // another waiter afterwards.
        e.EstadoGlobal.EstablecerCamareroActual(e.EstadoGlobal.Camareros.First());
        return e;
    }

    /// <summary>
    /// Returns only once the button bar has rendered. Tests that expect a redirect or an opening
    /// dialog render Total themselves, because the bar may never appear on those paths.
    /// </summary>
    internal static IRenderedComponent<Total> AbrirTotal(Entorno e, int mesa)
    {
        var p = e.Bunit.Render<Total>(ps => ps.Add(x => x.MesaNumero, mesa));
        p.WaitForState(() => p.FindAll(".buttons-container").Count > 0, Espera);
        return p;
    }

    /// <summary>Clicks the first element of the selector holding the text, once it is on screen.</summary>
    internal static void Pulsar<T>(IRenderedComponent<T> c, string texto, string selector = "button") where T : IComponent
    {
        // Matching uses Contains and the first hit wins, so a partial name such as "Filete" is
        // enough. An empty text matches any element of the selector, which is how a button is
        // picked by selector alone.
        c.WaitForState(() => c.FindAll(selector).Any(b => b.TextContent.Contains(texto)), Espera);
        Clic.Pulsar(c, () => c.FindAll(selector).First(b => b.TextContent.Contains(texto)));
    }

    /// <summary>Types a value on the numeric keypad and accepts it.</summary>
    internal static void Teclear<T>(IRenderedComponent<T> c, string valor) where T : IComponent
    {
        // Appends the accept key, so "0.5" presses '0', '.', '5' and then '✔'. Each key is found
        // by Contains in the keypad grid.
        foreach (var tecla in valor + "✔") Pulsar(c, tecla.ToString(), ".keyboard-grid button");
    }

    /// <summary>
    /// Tests read this URI to see where the page navigated after leaving.
    /// </summary>
    internal static string Uri(Entorno e) => e.Bunit.Services.GetRequiredService<NavigationManager>().Uri;

    /// <summary>
    /// The side menu is a render fragment kept in the global state, so it is rendered on its own.
    /// Its effect shows in the Total component because both share that state.
    /// </summary>
    static void MenuLateral(Entorno e, string opcion) => Pulsar(e.Bunit.Render(e.EstadoGlobal.MenuLateral!), opcion, ".mud-nav-link");

    static void Linea(IRenderedComponent<Total> p, string nombre, string accion)
    {
        // Clicking a row selects that line; the later actions apply to it.
        Pulsar(p, nombre, "tbody tr");
        // The row click may already open the line menu. ☰ is pressed only when it did not.
        if (p.FindAll(".menu-popover").Count == 0) Pulsar(p, "☰");
        Pulsar(p, accion, ".menu-item");
    }

    /// <summary>Deletes the line with the reason "Mal Estado".</summary>
    static async Task Anular(IRenderedComponent<Total> p, string nombre)
    {
        Linea(p, nombre, "Eliminar");
        p.WaitForState(() => p.FindAll(".motivo-item").Count > 0, Espera);
        // Sends a change event with the value "3" to the input inside the "Mal Estado" reason
        // item, which selects that reason.
        await Clic.Pulsar(p, () => p.FindAll(".motivo-item").First(m => m.TextContent.Contains("Mal Estado")).QuerySelector("input")!, x => x.ChangeAsync(new ChangeEventArgs { Value = "3" }));
        Pulsar(p, "Aceptar", ".modal-overlay button");
    }

    /// <summary>
    /// ✔ followed by the confirmation's Aceptar keeps the changes; the leave test shows that
    /// Cancelar in the same dialog discards them.
    /// </summary>
    static void Guardar(IRenderedComponent<Total> p)
    {
        Pulsar(p, "✔", ".buttons-container button");
        Pulsar(p, "Aceptar", ".modal-overlay button");
    }

    [Fact]
    public async Task Abrir_MuestraLineasYTotalYOcupaLaMesa()
    {
        await using var e = await EntornoAsync();
        // Table 3 starts with Caña, Tortilla and Croquetas, which add up to 17.10.
        var p = AbrirTotal(e, 3);

        Assert.Equal(3, p.FindAll("tbody tr").Count(f => f.TextContent.Contains("Caña") || f.TextContent.Contains("Tortilla") || f.TextContent.Contains("Croquetas")));
        Assert.Contains("17.10", p.Find(".total-importe").TextContent);
        // Opening the bill claims the table for this terminal, number 1.
        Assert.Equal(1, e.Estado.BuscarMesa(3)!.Terminal);
    }

    [Fact]
    public async Task Abrir_MesaDeOtroTerminal_VuelveSinOcuparla()
    {
        await using var e = await EntornoAsync();
        // The table is held by terminal 2, so the page must return to the table list and leave the
        // hold as it is.
        e.Estado.BuscarMesa(3)!.Terminal = 2;
        var p = e.Bunit.Render<Total>(ps => ps.Add(x => x.MesaNumero, 3));

        p.WaitForState(() => Uri(e).EndsWith("/listamesas/3"), Espera);
        Assert.Equal(2, e.Estado.BuscarMesa(3)!.Terminal);
        Assert.DoesNotContain("Tortilla", p.Markup);
    }

    [Fact]
    public async Task Abrir_ConReserva_OcupaConLosDatosDeLaReservaYSinPedidosVaALaComanda()
    {
        await using var e = await EntornoAsync();
        var p = e.Bunit.Render<Total>(ps => ps.Add(x => x.MesaNumero, 7));

        // Table 7 has a reservation, and the page asks whether to open it with that reservation.
        Pulsar(p, "Sí, con reserva");

        p.WaitForState(() => Uri(e).EndsWith("/comanda/7"), Espera);
        var mesa = e.Estado.BuscarMesa(7)!;
        // The table takes 4 covers and client 2 from the reservation. With no orders the page goes
        // on to the order screen, so the table is no longer held.
        Assert.Equal((4, 2d, 0), (mesa.Datos.Cubiertos, mesa.Datos.Cliente ?? 0, mesa.Terminal));
    }

    [Fact]
    public async Task Abrir_ConReservaYLaSesionEnOtroDispositivo_CierraSinTomarLaReserva()
    {
        await using var e = await EntornoAsync();
        // Changing the identifier of terminal 1's session makes it belong to another device, so
        // the reservation must not be taken.
        e.Estado.BuscarTerminal(1, 1)!.Identificador = "otra-tablet";
        var p = e.Bunit.Render<Total>(ps => ps.Add(x => x.MesaNumero, 7));

        Pulsar(p, "Sí, con reserva");

        p.WaitForState(() => e.Salidas.Contains(0), Espera);   // the notice stays 5 s, then the app closes
        Assert.Equal(0, e.Estado.BuscarMesa(7)!.Terminal);
        Assert.NotNull(e.Estado.BuscarMesa(7)!.Reserva);
    }

    [Fact]
    public async Task Abrir_ConClienteFueraDeLaLista_CargaYVaACobrar()
    {
        await using var e = await EntornoAsync();
        e.Estado.BuscarMesa(3)!.Datos.Cliente = 9;   // not in the list loaded at start-up
        // Client 9 is not among the clients loaded at start-up, so the page has to load it before
        // going to payment.
        var p = e.Bunit.Render<Total>(ps => ps.Add(x => x.MesaNumero, 3).Add(x => x.clienteCodigo, 9));   // as the table list opens it

        Pulsar(p, "Cobro", ".buttons-container button");

        // The target route is the payment page for table 3, with 0 as the second segment.
        p.WaitForState(() => Uri(e).EndsWith("/cobros/3/0"), Espera);
    }

    [Fact]
    public async Task Descuento_AñadeSubtotalYDescuentoYSeGuarda()
    {
        await using var e = await EntornoAsync();
        var p = AbrirTotal(e, 3);

        MenuLateral(e, "Descuento %");
        Teclear(p, "10");

        // 10 % of 17.10 is 1.71, so the total becomes 15.39. A Subtotal row and a discount row are
        // added to the lines.
        p.WaitForState(() => p.Markup.Contains("10.00 %Dto sobre 17.10"), Espera);
        Assert.Contains("15.39", p.Find(".total-importe").TextContent);
        Guardar(p);
        p.WaitForState(() => Uri(e).EndsWith("/listamesas/3"), Espera);
        Assert.Equal(15.39, EstadoServidor.Importe(e.Estado.BuscarMesa(3)!.Lineas));

        // The second discount must replace the first. 20 % of 17.10 is 3.42, which gives 13.68; a
        // discount stacked on 15.39 would give 12.31 instead.
        p = AbrirTotal(e, 3);   // a new discount replaces the saved one on the server too
        MenuLateral(e, "Descuento %");
        Teclear(p, "20");
        Guardar(p);
        // Terminal 0 means the save finished and the table was released.
        p.WaitForState(() => e.Estado.BuscarMesa(3)!.Terminal == 0, Espera);
        Assert.Equal(13.68, EstadoServidor.Importe(e.Estado.BuscarMesa(3)!.Lineas));
    }

    [Fact]
    public async Task DescuentoEIncremento_AmbosSiguenLaNuevaBase()
    {
        await using var e = await EntornoAsync();
        var p = AbrirTotal(e, 3);
        MenuLateral(e, "Descuento %");
        Teclear(p, "20");
        p.WaitForState(() => p.Markup.Contains("20.00 %Dto sobre 17.10"), Espera);
        MenuLateral(e, "Incremento %");
        Teclear(p, "10");
        p.WaitForState(() => p.Markup.Contains("10.00 %Inc. sobre 17.10"), Espera);

        // Tortilla costs 6.50, so incrementing it raises the base from 17.10 to 23.60.
        Linea(p, "Tortilla", "Incrementar");

        p.WaitForState(() => p.Markup.Contains("10.00 %Inc. sobre 23.60"), Espera);
        Assert.Contains("20.00 %Dto sobre 23.60", p.Markup);
        Assert.Equal(2, p.FindAll("tbody tr").Count(f => f.TextContent.Contains("Subtotal")));
        // Both percentages are taken from the same base: 23.60 − 4.72 + 2.36 = 21.24.
        Assert.Contains("21.24", p.Find(".total-importe").TextContent);
        await Anular(p, "Croquetas");
        // Croquetas is 7.00, so deleting it takes the base for both rows from 23.60 down to 16.60.
        p.WaitForState(() => p.Markup.Contains("10.00 %Inc. sobre 16.60") && p.Markup.Contains("20.00 %Dto sobre 16.60"), Espera);
    }

    [Fact]
    public async Task SinPermisoDeDescuentos_SoloSeAplicaElIncremento()
    {
        await using var e = await EntornoAsync();
        // Marta is used because she lacks the discount permission.
        e.EstadoGlobal.EstablecerCamareroActual(e.EstadoGlobal.Camareros.Single(c => c.Nombre == "Marta"));
        var avisos = new List<string>();
        e.EstadoGlobal.OnNotificar += (m, _) => avisos.Add(m);
        var p = AbrirTotal(e, 3);

        MenuLateral(e, "Descuento %");
        Assert.Contains("No tienes permiso para aplicar descuentos.", avisos);
        // Without the permission the keypad must not open at all.
        Assert.Empty(p.FindAll(".keyboard-grid"));
        MenuLateral(e, "Incremento %");
        Teclear(p, "10");

        p.WaitForState(() => p.Markup.Contains("10.00 %Inc. sobre 17.10"), Espera);
        // With the increment alone, 17.10 × 1.10 = 18.81.
        Assert.Contains("18.81", p.Find(".total-importe").TextContent);
    }

    [Fact]
    public async Task AccionesDeLinea_ServidoInvitaIncrementaYAnulaConMotivo()
    {
        await using var e = await EntornoAsync();
        var p = AbrirTotal(e, 3);

        Linea(p, "Caña", "Marcar como servido");
        // "Invita" acts on the line that is still selected, the Caña, and the dialog confirms it.
        Pulsar(p, "Invita", ".buttons-container button");
        Pulsar(p, "Aceptar", ".modal-overlay button");
        Linea(p, "Croquetas", "Incrementar");
        await Anular(p, "Tortilla");
        p.WaitForState(() => !p.Markup.Contains("Tortilla"), Espera);
        Guardar(p);

        p.WaitForState(() => Uri(e).EndsWith("/listamesas/3"), Espera);
        var lineas = e.Estado.BuscarMesa(3)!.Lineas;
        var caña = lineas.Single(l => l.Nombre == "Caña");
        // An invited line keeps its quantity but has an amount of 0.
        Assert.Equal((true, 1, 0d), (caña.Servido, caña.ProductoInvitado, caña.ImporteLinea));
        // Incrementing Croquetas gives 2 × 7.00 = 14.
        Assert.Equal(14, lineas.Single(l => l.Nombre == "Croquetas").ImporteLinea);
        Assert.DoesNotContain(lineas, l => l.Nombre == "Tortilla");
        // A deleted line leaves the table and is recorded as a return together with its reason.
        Assert.Equal("Mal Estado", e.Estado.Devoluciones.Single(d => d.Nombre == "Tortilla").MotivoAnulacion);
    }

    [Fact]
    public async Task FacturaImpresa_NoSeAnulanMasUnidadesDeLasVendidas()
    {
        await using var e = await EntornoAsync();
        var mesa = e.Estado.BuscarMesa(3)!;
        (mesa.Datos.NrFactura, mesa.Impresa, mesa.Lineas[0].Cantidad) = (121, 1, 3);
        // Negative lines point to their original line through LineaOriginal 1, so 2 of the 3 units
        // count as already cancelled.
        for (var i = 0; i < 2; i++)   // 2 of the 3 Cañas already cancelled
            e.Estado.Añadir(mesa, new PedidoDTO { CodigoProducto = 111, Nombre = "Caña", Tipo = "A", Cantidad = -1, PrecioUnitario = 1.8, ImporteLinea = -1.8, LineaNegativa = true, LineaOriginal = 1, TipoIVA = 2 });
        var avisos = new List<string>();
        e.EstadoGlobal.OnNotificar += (m, _) => avisos.Add(m);
        var p = AbrirTotal(e, 3);

        // Cancels the third and last Caña; the next delete must be refused with the notice.
        await Anular(p, "Caña");
        Linea(p, "Caña", "Eliminar");

        p.WaitForState(() => avisos.Contains("Este producto ya ha sido completamente eliminado."), Espera);
    }

    [Fact]
    public async Task LineaDePeso_PideElPesoYSeMarcaParaEnviar()
    {
        await using var e = await EntornoAsync();
        // Weight is 1, so selecting this line asks for the weight on the keypad.
        e.Estado.Añadir(e.Estado.BuscarMesa(3)!, new PedidoDTO { CodigoProducto = 303, Nombre = "Chuletón (kg)", Tipo = "A", Peso = 1, PrecioNivel = 1, EsperaCocina = 1, Grupo = 3, TipoIVA = 2 });
        var p = AbrirTotal(e, 3);

        Pulsar(p, "Chuletón", "tbody tr");
        Teclear(p, "0.5");
        // 0.5 kg comes to 22.50, which puts the price at 45.00 per kg.
        p.WaitForState(() => p.Markup.Contains("22.50"), Espera);
        Pulsar(p, "☰");
        Pulsar(p, "Marcar para Enviar", ".menu-item");
        Guardar(p);

        p.WaitForState(() => Uri(e).EndsWith("/listamesas/3"), Espera);
        var chuleton = e.Estado.BuscarMesa(3)!.Lineas.Single(l => l.CodigoProducto == 303);
        // Marking the line to be sent clears EsperaCocina, and the quantity holds the weight.
        Assert.Equal((0.5, 22.5, 0), (chuleton.Cantidad, chuleton.ImporteLinea, chuleton.EsperaCocina));
    }

    [Fact]
    public async Task MarcarParaEnviar_YLuegoIncrementar_EnviaLaUnidadNueva()
    {
        await using var e = await EntornoAsync();
        var mesa = e.Estado.BuscarMesa(3)!;
        // Tortilla is held back from the kitchen before the bill opens.
        mesa.Lineas.Single(l => l.Nombre == "Tortilla").EsperaCocina = 1;
        var p = AbrirTotal(e, 3);

        Linea(p, "Tortilla", "Marcar para Enviar");
        Linea(p, "Tortilla", "Incrementar");
        Guardar(p);

        p.WaitForState(() => mesa.Terminal == 0, Espera);
        var tortilla = mesa.Lineas.Where(l => l.Nombre == "Tortilla");
        // Total quantity is 2 and no Tortilla line is still held, so the unit added after marking
        // is sent as well.
        Assert.Equal((2d, 0), (tortilla.Sum(l => l.Cantidad), tortilla.Max(l => (int)l.EsperaCocina)));
    }

    [Fact]
    public async Task ComponenteDeMenu_SeReemplazaPorOtroDelMenu()
    {
        await using var e = await EntornoAsync();
        var mesa = e.Estado.BuscarMesa(4)!;
        e.Estado.Añadir(mesa, new PedidoDTO { CodigoProducto = 111, Nombre = "Caña", Cantidad = 1 });
        e.Estado.Añadir(mesa, new PedidoDTO { CodigoProducto = 500, Nombre = "Menú del día", Tipo = "M", Cantidad = 1, PrecioUnitario = 12.5, ImporteLinea = 12.5, TipoIVA = 2 });
        // Menu components point to their menu through CodigoMenuPadre 500, and their names begin
        // with '>'.
        e.Estado.Añadir(mesa, new PedidoDTO { CodigoProducto = 203, Nombre = ">Ensalada mixta", Tipo = "A", Cantidad = 1, CodigoMenuPadre = 500, TipMenu = 1, TipoIVA = 2 });
        e.Estado.Añadir(mesa, new PedidoDTO { CodigoProducto = 301, Nombre = ">Filete de ternera", Tipo = "A", Cantidad = 1, CodigoMenuPadre = 500, TipMenu = 1, TipoIVA = 2 });
        mesa.Lineas.RemoveAt(0);   // a line deleted before: the numbers start at 2
        var p = AbrirTotal(e, 4);

        Linea(p, "Ensalada mixta", "Reemplazar");
        Pulsar(p, "Sopa del día", ".producto-card");
        // The replacement shows up as a component row with the '>' prefix.
        p.WaitForState(() => p.FindAll(".table-container tr").Any(f => f.TextContent.Contains(">Sopa del día")), Espera);
        Linea(p, "Filete", "Marcar como servido");
        Guardar(p);

        p.WaitForState(() => mesa.Terminal == 0, Espera);
        // The replacement, product 204, comes after the untouched component 301. The Filete marked
        // as served is therefore at index 1.
        Assert.Equal([500d, 301d, 204d], mesa.Lineas.Select(l => l.CodigoProducto));
        Assert.True(mesa.Lineas[1].Servido);
    }

    [Fact]
    public async Task Salir_DescartandoNoCambiaNadaYGuardandoEnviaLosCambios()
    {
        await using var e = await EntornoAsync();
        var p = AbrirTotal(e, 3);
        Linea(p, "Caña", "Incrementar");
        // ✔ opens the save confirmation, and Cancelar discards the increment.
        Pulsar(p, "✔", ".buttons-container button");
        Pulsar(p, "Cancelar", ".modal-overlay button");
        p.WaitForState(() => e.Estado.BuscarMesa(3)!.Terminal == 0, Espera);
        // Caña stays at its original 2, and the table is still released.
        Assert.Equal(2, e.Estado.BuscarMesa(3)!.Lineas.Single(l => l.Nombre == "Caña").Cantidad);

        p = AbrirTotal(e, 3);
        Linea(p, "Caña", "Incrementar");
        Guardar(p);

        p.WaitForState(() => e.Estado.BuscarMesa(3)!.Lineas.Single(l => l.Nombre == "Caña").Cantidad == 3 && e.Estado.BuscarMesa(3)!.Terminal == 0, Espera);
    }

    [Fact]
    public async Task ImprimirFactura_EnLaImpresoraDelServidor()
    {
        await using var e = await EntornoAsync();
        var p = AbrirTotal(e, 3);

        MenuLateral(e, "Imprimir factura");
        Pulsar(p, "Imprimir", ".modal-overlay button");

        // The server prints and then releases the table, so Terminal 0 shows that printing has
        // finished.
        p.WaitForState(() => e.Estado.BuscarMesa(3)!.Terminal == 0, Espera);   // printed, then freed
        Assert.Contains("FACTURA A/121", File.ReadAllText(Assert.Single(e.Estado.Impresiones)));
        // The table is flagged as printed and keeps invoice number 121.
        Assert.Equal((1, 121), (e.Estado.BuscarMesa(3)!.Impresa, e.Estado.BuscarMesa(3)!.Datos.NrFactura));
    }

    [Fact]
    public async Task ImprimirFactura_PorBluetoothConElQrVerifactu()
    {
        await using var e = await EntornoAsync();
        // These preferences switch printing to a Bluetooth printer with a 58 mm format.
        Preferences.Set("NombreImpresora", "Impresora BT");
        Preferences.Set("MacImpresora", "AA:BB:CC:DD:EE:01");
        Preferences.Set("FormatoImpresion", "58");
        DescuentoDel10(e);
        var p = AbrirTotal(e, 3);

        MenuLateral(e, "Imprimir factura");
        Pulsar(p, "Imprimir", ".modal-overlay button");

        // The output goes to a file named after the MAC address, with colons replaced by hyphens.
        var fichero = Path.Combine(e.Carpeta, "Bluetooth", "AA-BB-CC-DD-EE-01.bin");
        p.WaitForState(() => e.Estado.BuscarMesa(3)!.Impresa == 1, Espera);
        var bytes = File.ReadAllBytes(fichero);
        var texto = Encoding.GetEncoding("CP437").GetString(bytes);
        Assert.Contains("RESTAURANTE EL PUERTO", texto);
        // The printed text shows "Cana" without its accent.
        Assert.Contains("Cana", texto);
        // GS ( k is the ESC/POS command prefix for a QR code, and the QR data carries
        // numserie=A121.
        Assert.Contains("\u001D(k", texto);
        Assert.Contains("numserie=A121", texto);
        Assert.Matches(@"TOTAL +15\.39", texto);
        Assert.Contains("\n" + DateTime.Now.ToString("dd-MM-yyyy"), texto);   // 58 mm prints the date too
        // Nothing was sent to the server printer.
        Assert.Empty(e.Estado.Impresiones);
    }

    [Fact]
    public async Task ProformaPorBluetooth_ElTotalDejaFueraElSubtotal()
    {
        await using var e = await EntornoAsync();
        Preferences.Set("MacImpresora", "AA:BB:CC:DD:EE:01");
        Preferences.Set("FormatoImpresion", "58");
        DescuentoDel10(e);
        var lista = e.Bunit.Render<ListaMesas>();
        // The empty text matches any element, so this selects the #mesa-3 tile.
        Pulsar(lista, "", "#mesa-3");
        Pulsar(lista, "Proforma");
        Pulsar(lista, "", ".modal-content .btn-app-primary");

        var fichero = Path.Combine(e.Carpeta, "Bluetooth", "AA-BB-CC-DD-EE-01.bin");
        // The total leaves out the Subtotal row. Counting it would give 17.10 + 17.10 − 1.71 =
        // 32.49 instead of 15.39.
        lista.WaitForAssertion(() => Assert.Matches(@"TOTAL +15\.39", File.ReadAllText(fichero)), Espera);
        Assert.Contains("\n" + DateTime.Now.ToString("dd-MM-yyyy"), File.ReadAllText(fichero));
    }

    /// <summary>
    /// Adds the two rows the page saves for a 10 % discount: a Subtotal row (Tipo "S", code 999990)
    /// with the 17.10 base, and a discount row (Tipo "D") of −1.71.
    /// </summary>
    static void DescuentoDel10(Entorno e)
    {
        e.Estado.Añadir(e.Estado.BuscarMesa(3)!, new PedidoDTO { CodigoProducto = 999990, Nombre = "Subtotal", Tipo = "S", ImporteLinea = 17.1 });
        e.Estado.Añadir(e.Estado.BuscarMesa(3)!, new PedidoDTO { Nombre = "10.00 %Dto sobre 17.10", Tipo = "D", PrecioUnitario = 1.71, ImporteLinea = -1.71, Descuento = 10 });
    }

    [Fact]
    public async Task ImprimirFactura_ConCambiosSinAceptar_AvisaYCierraElDialogo()
    {
        await using var e = await EntornoAsync();
        var avisos = new List<string>();
        e.EstadoGlobal.OnNotificar += (m, _) => avisos.Add(m);
        var p = AbrirTotal(e, 3);
        // Leaves an unsaved change on the bill before asking for the invoice.
        Linea(p, "Caña", "Incrementar");

        MenuLateral(e, "Imprimir factura");
        Pulsar(p, "Imprimir", ".modal-overlay button");

        // The print dialog must close without printing.
        p.WaitForState(() => !p.FindAll(".modal-overlay button").Any(b => b.TextContent.Contains("Imprimir")), Espera);
        Assert.Contains(avisos, a => a.StartsWith("Antes de imprimir la factura debe Aceptar o Cancelar"));
    }

    [Fact]
    public async Task CambiarMesa_PasaLasLineasALaMesaDestino()
    {
        await using var e = await EntornoAsync();
        var p = AbrirTotal(e, 3);

        MenuLateral(e, "Cambiar mesa");
        // Typing 4 picks the destination table.
        Teclear(p, "4");

        // All 3 lines move to table 4, and table 3 is released.
        p.WaitForState(() => e.Estado.BuscarMesa(4)!.Lineas.Count == 3 && e.Estado.BuscarMesa(3)!.Terminal == 0, Espera);
        Assert.Empty(e.Estado.BuscarMesa(3)!.Lineas);
        // The moved lines keep the same total of 17.10.
        Assert.Equal(17.1, EstadoServidor.Importe(e.Estado.BuscarMesa(4)!.Lineas));
    }
}
