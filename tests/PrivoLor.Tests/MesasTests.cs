// Jobs 9-16 and 37-39: waiters, table list, floor plan, invoices from the list, table customer, QR
// orders, kitchen message and printers, settings, Bluetooth printer and logs.
using System.IO.Compression;
using Bunit;
using Xunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using PrivoLor.Components.Pages;

namespace PrivoLor.Tests;

public class MesasTests
{
    static readonly TimeSpan Espera = TimeSpan.FromSeconds(10);
    const string Mac = "AA:BB:CC:DD:EE:01";

    /// <summary>Started app with Ana (no PIN, every permission the list uses) as the current waiter.</summary>
    static async Task<(Entorno, List<string>)> ArrancarAsync()
    {
        var e = await Entorno.CrearAsync();
        e.Arrancar();
        e.EstadoGlobal.EstablecerCamareroActual(e.EstadoGlobal.Camareros.First(c => c.Nombre == "Ana"));
        var avisos = new List<string>();
        e.EstadoGlobal.OnNotificar += (mensaje, _) => avisos.Add(mensaje);
        return (e, avisos);
    }

    static IRenderedComponent<ListaMesas> Lista(Entorno e)
    {
        var lista = e.Bunit.Render<ListaMesas>();
        lista.WaitForElement("#mesa-3", Espera);
        return lista;
    }

    static void Menu(Entorno e, string texto) =>
        e.Bunit.Render(e.EstadoGlobal.MenuLateral!).FindAll(".mud-nav-link").First(a => a.TextContent.Contains(texto)).Click();

    static AngleSharp.Dom.IElement Boton<T>(IRenderedComponent<T> pagina, string texto) where T : IComponent =>
        pagina.FindAll("button").First(b => b.TextContent.Contains(texto));

    static void Teclear<T>(IRenderedComponent<T> pagina, string numero) where T : IComponent
    {
        foreach (var tecla in numero + "✔")
            pagina.FindAll(".keyboard-grid button").First(b => b.TextContent == tecla.ToString()).Click();
    }

    static string Uri(Entorno e) => e.Bunit.Services.GetRequiredService<NavigationManager>().Uri;

    [Fact]
    public async Task Camareros_pin_incorrecto_rechazado_correcto_entra_y_finalizar_cierra()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var _ = e;
        var pagina = e.Bunit.Render<Camareros>();
        pagina.WaitForAssertion(() => Assert.Equal(3, pagina.FindAll(".camarero-card").Count), Espera);
        pagina.FindAll(".camarero-card")[1].Click();
        Teclear(pagina, "1233");
        Assert.Contains("Contraseña incorrecta", avisos);
        pagina.WaitForElement(".keyboard-grid", Espera);
        Teclear(pagina, "1234");
        Assert.EndsWith("/listamesas", Uri(e));
        Assert.Equal("Luis", e.EstadoGlobal.CamareroActual!.Nombre);

        Menu(e, "Finalizar");
        Assert.Contains(0, e.Salidas);
    }

    [Fact]
    public async Task Lista_de_mesas_demo_filtros_suma_seleccion_teclado_y_refresco()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var _ = e;
        var lista = Lista(e);
        Assert.Equal(10, lista.FindAll("tbody tr").Count);
        Assert.Contains(avisos, a => a.Contains("modo DEMO"));

        Menu(e, "Mesas ocupadas");
        Assert.Equal("mesa-3", lista.Find("tbody tr").Id);
        Menu(e, "Mesas facturadas");
        Assert.Empty(lista.FindAll("tbody tr"));
        Menu(e, "Todas las mesas");
        Menu(e, "Suma");
        Assert.Contains(avisos, a => a.Contains("Total de mesas ocupadas") && a.Contains("17"));

        lista.Find("#mesa-3").Click();
        Assert.Contains("mesa-seleccionada", lista.Find("#mesa-3").ClassName);
        Assert.False(lista.Find(".btn-app-warning").HasAttribute("disabled"));

        lista.Find(".mesa-selector").Click();
        Teclear(lista, "99");
        Assert.Contains("❌ La mesa 99 no existe.", avisos);
        lista.Find(".mesa-selector").Click();
        Teclear(lista, "7");
        lista.WaitForAssertion(() => Assert.Contains(e.Bunit.JSInterop.Invocations,
            i => i.Identifier == "scrollToMesa" && (string)i.Arguments[0]! == "mesa-7"), Espera);
        Assert.Contains("Mesa nro: 7", lista.Find(".mesa-selector").TextContent);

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
        Assert.StartsWith("top:20px; left:280px", salones.Find("#mesa-3").GetAttribute("style"));
        Assert.Contains("ocupada", salones.Find("#mesa-3").ClassName);
        salones.WaitForAssertion(() => Assert.Contains(e.Bunit.JSInterop.Invocations, i => i.Identifier == "setupLongPress"), Espera);

        Menu(e, "Terraza");
        salones.WaitForElement("#mesa-10", Espera);
        Assert.Empty(salones.FindAll("#mesa-3"));
        Assert.Contains("VIP", salones.Find("#mesa-10").TextContent);

        await salones.InvokeAsync(() => salones.Instance.IrAComandaDesdeJS(10));
        Assert.EndsWith("/comanda/10", Uri(e));
        await salones.InvokeAsync(() => salones.Instance.IrATotalDesdeJS(9));
        Assert.EndsWith("/total/9/0", Uri(e));
    }

    [Fact]
    public async Task Proforma_y_factura_impresas_por_el_servidor()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        var lista = Lista(e);
        lista.Find("#mesa-3").Click();
        Boton(lista, "Proforma").Click();
        lista.WaitForElement(".modal-content .btn-app-primary", Espera).Click();
        lista.WaitForAssertion(() => Assert.Contains(e.Estado.Impresiones, r => r.Contains("PROFORMA-1-3")), Espera);

        lista.WaitForElement("#mesa-3", Espera).Click();
        Boton(lista, "Factura").Click();
        lista.WaitForElement(".modal-content .btn-app-primary", Espera).Click();
        lista.WaitForAssertion(() => Assert.Equal(121, e.Estado.BuscarMesa(3)!.Datos.NrFactura), Espera);
        Assert.Contains(e.Estado.Impresiones, r => r.Contains("FACTURA-1-3"));
        lista.WaitForAssertion(() => Assert.Contains("🧾", lista.Find("#mesa-3 .factura-icon").TextContent), Espera);
    }

    [Fact]
    public async Task Factura_por_bluetooth_espera_el_qr_verifactu_lo_imprime_y_marca_la_mesa()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var __ = e;
        Preferences.Set("MacImpresora", Mac);
        Preferences.Set("NombreImpresora", "Impresora BT");
        var lista = Lista(e);
        lista.Find("#mesa-3").Click();
        Boton(lista, "Factura").Click();
        lista.WaitForElement(".modal-content .btn-app-primary", Espera).Click();

        var mesa = e.Estado.BuscarMesa(3)!;
        lista.WaitForAssertion(() => Assert.Equal(1, mesa.Impresa), TimeSpan.FromSeconds(15));
        Assert.Equal(121, mesa.Datos.NrFactura);
        Assert.Contains("✅ QR Verifactu recibido correctamente", avisos);
        var ticket = File.ReadAllText(Path.Combine(e.Carpeta, "Bluetooth", "AA-BB-CC-DD-EE-01.bin"), System.Text.Encoding.Latin1);
        Assert.Contains("verifactu?nif=B00000000&numserie=A121", ticket);
        Assert.DoesNotContain(e.Estado.Impresiones, r => r.Contains("FACTURA"));
    }

    [Fact]
    public async Task Factura_de_mesa_abierta_en_otro_terminal_no_se_imprime()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var __ = e;
        e.Estado.BuscarMesa(3)!.Terminal = 2;
        var lista = Lista(e);
        lista.Find("#mesa-3").Click();
        Boton(lista, "Factura").Click();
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
        var lista = Lista(e);
        lista.Find("#mesa-1 .cliente-icon").Click();
        Assert.Contains("María López", lista.Find(".modal-content").TextContent);
        Boton(lista, "Quitar cliente").Click();

        lista.WaitForAssertion(() => Assert.Contains("Cliente eliminado correctamente", avisos), Espera);
        Assert.Equal<double?>(0, e.Estado.BuscarMesa(1)!.Datos.Cliente);
        lista.WaitForAssertion(() => Assert.Empty(lista.Find("#mesa-1").QuerySelectorAll(".cliente-icon")), Espera);
    }

    [Fact]
    public async Task Pedido_qr_de_una_mesa_se_cancela()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        var lista = Lista(e);
        lista.Find("#mesa-5 .icon-pyc").Click();
        Boton(lista, "Sí, cancelar QR").Click();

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
        Menu(e, "Mensaje a cocina");
        Boton(lista, "Enviar").Click();
        Assert.Empty(e.Estado.MensajesCocina);

        lista.Find("textarea").Input("Sin gluten en la mesa 3");
        Boton(lista, "Enviar").Click();
        lista.WaitForAssertion(() => Assert.Contains("📢 Mensaje enviado correctamente a cocina.", avisos), Espera);
        var mensaje = Assert.Single(e.Estado.MensajesCocina);
        Assert.Equal("Sin gluten en la mesa 3", mensaje.Mensaje);
        Assert.Equal(1, mensaje.Cajero);
    }

    [Fact]
    public async Task Impresora_de_factura_2_e_impresoras_de_cocina()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        var lista = Lista(e);
        Menu(e, "Impresora factura");
        Assert.Equal(2, Preferences.Get("IMPRESORA_FACTURA", 1));
        Assert.Contains("Factura  2", lista.Find(".btn-app-info").TextContent);

        Menu(e, "Impresoras cocina");
        lista.Find(".impresora-item input").Change(false);
        Boton(lista, "Aceptar").Click();
        lista.WaitForAssertion(() => Assert.Equal('0', e.Estado.BuscarTerminal(1, 1)!.Parametro.EmpImpresionCocina[11]), Espera);
        Assert.Equal("0000000000001100000100000000000000000", e.EstadoGlobal.Configuracion.EmpImpresionCocina);
    }

    [Fact]
    public async Task Configuracion_tamano_de_letra_y_cambio_de_terminal()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        var pagina = e.Bunit.Render<Configuracion>();
        pagina.WaitForAssertion(() => Assert.Equal(2, pagina.FindAll("select").Count), Espera);
        pagina.FindAll("select")[0].Change("17");
        Boton(pagina, "Guardar tamaño").Click();
        pagina.WaitForAssertion(() => Assert.EndsWith("/camareros", Uri(e)), Espera);
        Assert.Equal(17, e.Estado.BuscarTerminal(1, 1)!.Parametro.TamanoLetra);
        Assert.Equal(17, Preferences.Get("TamanoLetra", 0));
        Assert.Equal(17, e.EstadoGlobal.Configuracion.TamanoLetra);

        pagina.FindAll("select")[1].Change("2");
        Boton(pagina, "Cambiar terminal").Click();
        pagina.WaitForAssertion(() => Assert.Contains("Reinicio necesario", pagina.Markup), Espera);
        Assert.Equal(2, Preferences.Get("CODIGOCOMANDERO_NRTPV", 0));
        Assert.Equal(await SecureStorage.GetAsync("IdentificadorDispositivo"), e.Estado.BuscarTerminal(1, 2)!.Identificador);
    }

    [Fact]
    public async Task Impresora_bluetooth_emparejada_prueba_y_guardado()
    {
        var (e, _) = await ArrancarAsync();
        await using var __ = e;
        var pagina = e.Bunit.Render<ConfiguracionImpBT>();
        pagina.WaitForAssertion(() => Assert.Contains("Impresora BT — " + Mac, pagina.Markup), Espera);
        pagina.FindAll("select")[1].Change("58");
        Boton(pagina, "Probar impresión").Click();
        pagina.WaitForAssertion(() => Assert.True(File.Exists(Path.Combine(e.Carpeta, "Bluetooth", "AA-BB-CC-DD-EE-01.bin"))), Espera);

        Boton(pagina, "Guardar impresora").Click();
        Assert.Equal(Mac, Preferences.Get("MacImpresora", ""));
        Assert.Equal("Impresora BT", Preferences.Get("NombreImpresora", ""));
        Assert.Equal("58", Preferences.Get("FormatoImpresion", ""));
    }

    [Fact]
    public async Task Enviar_logs_comprime_los_del_ultimo_mes_y_los_comparte()
    {
        var (e, avisos) = await ArrancarAsync();
        await using var __ = e;
        e.Bunit.Services.GetRequiredService<ILogger<EnviarLogs>>().LogInformation("Prueba de log");
        var pagina = e.Bunit.Render<EnviarLogs>();
        Boton(pagina, "Compartir logs").Click();

        pagina.WaitForAssertion(() => Assert.Contains("Selecciona la app para enviar el ZIP.", avisos), Espera);
        var zip = Assert.Single(Directory.GetFiles(Path.Combine(e.Carpeta, "Compartido"), "logs-*-1-1.zip"));
        using var archivo = ZipFile.OpenRead(zip);
        Assert.Contains(archivo.Entries, entrada => entrada.Name.StartsWith("log-") && entrada.Name.EndsWith(".txt"));
    }
}
