/*
 * Renders the charging pages against a prepared table 3, drives them through their buttons and
 * keypad, and checks the charges, invoices and table lines left in the server state. Pulsar,
 * Teclear, Espera, Uri and EntornoAsync come from TotalTests. The card terminal tests queue the
 * reply the next started activity returns, through Activity.RespuestaSiguiente. Table 3 holds
 * Caña, Croquetas and Tortilla for a total of 17.10 €.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Bunit;
using Bunit.Extensions.WaitForHelpers;
using Microsoft.Maui.Storage;
using PrivoLor.Components.Pages;
using Servidor;
using static PrivoLor.Tests.TotalTests;

namespace PrivoLor.Tests;

/// <summary>Charging (Cobros), the split (Division, CobrosDivision) and the card terminal app.</summary>
public class CobrosTests
{
    /// <summary>
    /// Renders Cobros for a table and returns only once the table is taken by a terminal and the
    /// payment buttons are drawn; clicks made earlier find no buttons.
    /// </summary>
    static IRenderedComponent<Cobros> AbrirCobros(Entorno e, int mesa)
    {
        var p = e.Bunit.Render<Cobros>(ps => ps.Add(x => x.MesaNumero, mesa));
        p.WaitForState(() => e.Estado.BuscarMesa(mesa)!.Terminal != 0 && p.FindAll(".full-width-buttons").Count > 0, Espera);
        return p;
    }

    /// <summary>
    /// Selects the row holding the given text in the upper list, then presses ▼ so that line moves
    /// to the lower list, which is the part being split off.
    /// </summary>
    static IRenderedComponent<Division> AbrirDivision(Entorno e, int mesa, string linea)
    {
        var p = e.Bunit.Render<Division>(ps => ps.Add(x => x.MesaNumero, mesa));
        Pulsar(p, linea, ".lista-superior tbody tr");
        Pulsar(p, "▼");
        return p;
    }

    [Fact]
    public async Task Efectivo_ConEntregaYCambio_CierraLaFacturaDeLaMesa()
    {
        await using var e = await EntornoAsync();
        var p = AbrirCobros(e, 3);

        // Selects the amount-given field before typing, so the keypad input goes to the cash
        // handed over.
        Pulsar(p, "€", ".cobro-input-button");
        Teclear(p, "20");
        // 20 − 17.10 = 2.90, so the change shown confirms the amount was taken before Efectivo is
        // pressed.
        p.WaitForState(() => p.Markup.Contains("2.90 €"), Espera);
        Pulsar(p, "Efectivo");

        // Terminal dropping back to 0 shows the charge has ended and the table has been released.
        p.WaitForState(() => e.Estado.BuscarMesa(3)!.Terminal == 0, Espera);   // charged, then freed
        var cobro = Assert.Single(e.Estado.Cobros);
        // Invoice 121 is the one this charge creates; it is checked again below through the stored
        // invoice total.
        Assert.Equal((12, "CAJA", 17.1, 20d, 121), (cobro.TipoCobro, cobro.NombreCobro, cobro.ImporteFactura, cobro.Entregado, cobro.NrFactura));
        Assert.Equal(2.9, cobro.CambioFactura, 2);
        Assert.Empty(e.Estado.BuscarMesa(3)!.Lineas);
        Assert.Equal(17.1, e.Estado.Facturas.Single(f => f.Numero == 121).Total);
    }

    [Fact]
    public async Task Efectivo_EntregaInsuficiente_NoCobra()
    {
        await using var e = await EntornoAsync();
        var avisos = new List<string>();
        // Subscribing before the page opens catches every notice the charge raises.
        e.EstadoGlobal.OnNotificar += (m, _) => avisos.Add(m);
        var p = AbrirCobros(e, 3);

        Pulsar(p, "€", ".cobro-input-button");
        Teclear(p, "10");
        Pulsar(p, "Efectivo");

        // 17.10 − 10 = 7.10, which is the shortfall the notice names.
        Assert.Contains("⚠️ Faltan 7.10 € para completar el pago.", avisos);
        Assert.Empty(e.Estado.Cobros);
    }

    [Fact]
    public async Task Tarjeta_ConPropina_CobraElTotalYGuardaLaPropina()
    {
        await using var e = await EntornoAsync();
        var p = AbrirCobros(e, 3);

        Pulsar(p, "Tarjeta");
        Pulsar(p, "MASTERCARD", ".tarjeta-card");
        // 5 is below 17.10, so it is not taken as the amount and the keypad is shown again; 20
        // then leaves 20 − 17.10 = 2.90 as the tip.
        Teclear(p, "5"); // below the total: the keypad asks again
        Teclear(p, "20");

        p.WaitForState(() => e.Estado.BuscarMesa(3)!.Terminal == 0, Espera);   // charged, then freed
        var cobro = Assert.Single(e.Estado.Cobros);
        Assert.Equal((23, 2, 17.1), (cobro.TipoCobro, cobro.ClaveTarjeta, cobro.ImporteFactura));
        Assert.Equal(2.9, cobro.Propina!.Value, 2);
    }

    [Fact]
    public async Task Credito_PideElClienteYLeCargaLaFactura()
    {
        await using var e = await EntornoAsync();
        var p = AbrirCobros(e, 3);

        // Credit first asks for a customer, then Aceptar confirms it; the customer's code 1 ends
        // up on both the charge and invoice 121.
        Pulsar(p, "Crédito");
        Pulsar(p, "Construcciones Pérez", ".cliente-scrollable tr");
        Pulsar(p, "Aceptar", ".modal-footer-fixed button");

        p.WaitForState(() => e.Estado.Cobros.Count == 1, Espera);
        Assert.Equal((24, 1d), (e.Estado.Cobros[0].TipoCobro, e.Estado.Cobros[0].Cliente));
        Assert.Equal(1, e.Estado.Facturas.Single(f => f.Numero == 121).Cliente);
    }

    /// <summary>
    /// Each payment type must end with a ticket for the invoice just charged, printed to the saved
    /// printer, with the type label next to 17.10.
    /// </summary>
    [Theory]
    [InlineData("Efectivo", "CAJA")]
    [InlineData("Tarjeta", "VISA")]
    [InlineData("Crédito", "CREDITO")]
    public async Task TicketBaiPorBluetooth_ElTicketTrasElCobroEsElDeLaFacturaCobrada(string cobro, string etiqueta)
    {
        // The antes hook turns on the terminal parameter before the app starts, so the charge
        // prints the extended ticket.
        await using var e = await EntornoAsync(antes: s => s.BuscarTerminal(1, 1)!.Parametro.EsTbai = true);
        // The saved printer address becomes the output file name, with colons changed to dashes,
        // under the Bluetooth folder.
        Preferences.Set("MacImpresora", "AA:BB:CC:DD:EE:01");
        var p = AbrirCobros(e, 3);

        Pulsar(p, cobro);
        if (cobro == "Tarjeta") Pulsar(p, "VISA", ".tarjeta-card");
        if (cobro == "Crédito") Pulsar(p, "Construcciones Pérez", ".cliente-scrollable tr");
        if (cobro == "Crédito") Pulsar(p, "Aceptar", ".modal-footer-fixed button");

        // The return to the table list marks the end of the charge and of the printing.
        p.WaitForState(() => Uri(e).EndsWith("/listamesas/3"), Espera);
        var ticket = File.ReadAllText(Path.Combine(e.Carpeta, "Bluetooth", "AA-BB-CC-DD-EE-01.bin"));
        Assert.Contains("numserie=A121", ticket);
        Assert.Contains("A/121", ticket);
        Assert.Contains("Croquetas", ticket);
        Assert.Matches(etiqueta + @" +17\.10", ticket);
        // After printing, the table's printed flag and invoice number are cleared and the last
        // invoice number has moved to 121.
        Assert.Equal((0, 0, 121), (e.Estado.BuscarMesa(3)!.Impresa, e.Estado.BuscarMesa(3)!.Datos.NrFactura, e.Estado.UltimaFactura));
    }

    [Fact]
    public async Task Cancelar_LiberaLaMesaSinCobrar()
    {
        await using var e = await EntornoAsync();
        var p = AbrirCobros(e, 3);

        Pulsar(p, "Cancela");

        // Cancelling goes back to the table list with the table released and nothing charged.
        p.WaitForState(() => Uri(e).EndsWith("/listamesas/3"), Espera);
        Assert.Equal(0, e.Estado.BuscarMesa(3)!.Terminal);
        Assert.Empty(e.Estado.Cobros);
    }

    [Fact]
    public async Task Division_CobraSoloLasLineasSeleccionadas()
    {
        await using var e = await EntornoAsync();
        var p = AbrirDivision(e, 3, "Tortilla");
        // Only Tortilla was moved down, so the lower total is its 6.50.
        Assert.Contains("6.50", p.Find(".division-total-inferior").TextContent);

        Pulsar(p, "Cobro", ".buttons-container button");
        Pulsar(p, "Efectivo");

        p.WaitForState(() => e.Estado.Cobros.Count == 1, Espera);
        Assert.Equal(["Tortilla"], e.Estado.Facturas.Single().Lineas.Select(l => l.Nombre));
        // The charged line leaves the table, while Caña and Croquetas stay for a later charge.
        Assert.Equal(["Caña", "Croquetas"], e.Estado.BuscarMesa(3)!.Lineas.Select(l => l.Nombre));
        // The split overlay has to close once its charge is done.
        p.WaitForState(() => p.FindAll(".overlay-cobrosdivision").Count == 0, Espera);
    }

    [Fact]
    public async Task Division_EnviaLasLineasSeleccionadasAOtraMesa()
    {
        await using var e = await EntornoAsync();
        var p = AbrirDivision(e, 3, "Croquetas");

        Pulsar(p, "Mesa", ".buttons-container button");
        // The keypad takes the number of the table the selected lines are sent to.
        Teclear(p, "4");

        p.WaitForState(() => e.Estado.BuscarMesa(4)!.Lineas.Count == 1, Espera);
        var croquetas = e.Estado.BuscarMesa(4)!.Lineas[0];   // the moved line keeps the original's data
        Assert.Equal(("Croquetas", "A", "1", 1, 7d), (croquetas.Nombre, croquetas.Tipo, croquetas.Cocina, croquetas.PrecioNivel, croquetas.PrecioReal));
        // 17.10 − 7 for Croquetas leaves 10.10 on table 3.
        Assert.Equal(10.1, e.Estado.BuscarMesa(3)!.Lineas.Sum(l => l.ImporteLinea), 2);
    }

    [Fact]
    public async Task Datafono_NoPagado_AvisaYNoCobra()
    {
        // Terminal 2 charges card payments through the card terminal app and does not print the
        // invoice when charging; Impresa = 1 stands in for that print, since without it Cobros
        // returns at once without taking the table.
        await using var e = await EntornoAsync(tpv: 2);
        e.Estado.BuscarMesa(3)!.Impresa = 1;
        var avisos = new List<string>();
        e.EstadoGlobal.OnNotificar += (m, _) => avisos.Add(m);
        var p = AbrirCobros(e, 3);

        Pulsar(p, "Tarjeta");

        // No reply is queued here, and the asserted notice shows the answer is read as a
        // cancellation by the user.
        p.WaitForState(() => avisos.Any(a => a.StartsWith("❌ DOJO")), Espera);
        Assert.Equal("❌ DOJO: Cancelado por el usuario", avisos.Last(a => a.StartsWith("❌ DOJO")));
        Assert.Empty(e.Estado.Cobros);
        Assert.Equal(3, e.Estado.BuscarMesa(3)!.Lineas.Count);
        // The cancellation is also written to the terminal app's log file under the files folder.
        Assert.Contains("Cancelado por el usuario", File.ReadAllText(Directory.GetFiles(Path.Combine(e.Carpeta, "files"), "Dojo-*.txt").Single()));
    }

    [Fact]
    public async Task Datafono_Autorizado_CobraYRegistraLaOperacion()
    {
        await using var e = await EntornoAsync(tpv: 2);
        e.Estado.BuscarMesa(3)!.Impresa = 1;
        var p = AbrirCobros(e, 3);
        // The reply echoes the base amount the app requested in cents (1710), so the charge
        // matches the bill, and a gratuity of 150 cents becomes a tip of 1.50.
        Activity.RespuestaSiguiente = (intent, _) => (Result.Ok, new Intent()
            .PutExtra("com.dojo.pos.extra.TRANSACTION_RESULT", "AUTHORISED")
            .PutExtra("com.dojo.pos.extra.BASE_AMOUNT", intent.GetIntExtra("com.dojo.pos.extra.BASE_AMOUNT", 0))
            .PutExtra("com.dojo.pos.extra.GRATUITY_AMOUNT", 150)
            .PutExtra("com.dojo.pos.extra.TRANSACTION_ID", "TX-77")
            .PutExtra("com.dojo.pos.extra.AUTH_CODE", "A123"));

        Pulsar(p, "Tarjeta");

        p.WaitForState(() => e.Estado.Cobros.Count == 1, Espera);
        var cobro = e.Estado.Cobros[0];
        Assert.Equal((true, (short)23, 17.1, (double?)1.5), (cobro.EsDojo, cobro.TipoCobro, cobro.ImporteFactura, cobro.Propina));
        var operacion = e.Estado.OperacionesDojo.Single();
        Assert.Equal(("TX-77", "A123", 3), (operacion.NumeroOperacionBanco, operacion.CodigoAutorizacion, operacion.NrMesa));
    }

    [Fact]
    public async Task Datafono_PagoParcial_QuedaComoEntregaACuentaEnLaMesa()
    {
        await using var e = await EntornoAsync(tpv: 2);
        e.Estado.BuscarMesa(3)!.Impresa = 1;
        var p = AbrirCobros(e, 3);
        var pago = new Bundle();
        pago.PutInt("com.dojo.pos.extra.BASE_AMOUNT", 1000);
        pago.PutInt("com.dojo.pos.extra.GRATUITY_AMOUNT", 100);
        // A split-bill reply carrying one payment of 1000 cents plus a 100-cent gratuity, out of a
        // total base of 1710 cents.
        Activity.RespuestaSiguiente = (_, _) => (Result.Ok, new Intent()
            .PutExtra("com.dojo.pos.extra.SPLIT_BILL", true)
            .PutExtra("com.dojo.pos.extra.PAYMENT_KEYS", new List<string> { "pago1" })
            .PutExtra("pago1", pago)
            .PutExtra("com.dojo.pos.extra.TOTAL_BASE_AMOUNT", 1710));

        Pulsar(p, "Tarjeta");

        var mesa = e.Estado.BuscarMesa(3)!;
        // A partial payment does not close the bill; it adds a fourth line to the table instead.
        p.WaitForState(() => mesa.Lineas.Count == 4, Espera);
        var aCuenta = mesa.Lineas[3];
        // The line carries −(10 + 1) = −11 with the 1 € tip recorded apart, so the table's
        // remaining amount is 17.10 − 11 = 6.10.
        Assert.Equal((999999999970d, "A cuenta en tarjeta", -11d, 1d), (aCuenta.CodigoProducto, aCuenta.Nombre, aCuenta.ImporteLinea, aCuenta.Propina));
        Assert.Equal(6.1, EstadoServidor.Importe(mesa.Lineas), 2);
        Assert.Empty(e.Estado.Cobros);
        p.WaitForState(() => Uri(e).EndsWith("/listamesas/3"), Espera);
        Assert.Equal(0, mesa.Terminal);   // left free for whoever charges the rest
    }

    [Fact]
    public async Task SinFacturaImpresa_VuelveSinOcuparLaMesa()
    {
        // Without Impresa set, the page returns to the table list straight away.
        await using var e = await EntornoAsync(tpv: 2);   // terminal 2 does not print the invoice when charging
        var p = e.Bunit.Render<Cobros>(ps => ps.Add(x => x.MesaNumero, 3));

        p.WaitForState(() => Uri(e).EndsWith("/listamesas/3"), Espera);
        // The failed wait proves the table was not taken at any point in those three seconds.
        Assert.Throws<WaitForFailedException>(() => p.WaitForState(() => e.Estado.BuscarMesa(3)!.Terminal != 0, TimeSpan.FromSeconds(3)));
    }
}
