/*
 * Part of the Total page component: injected services, page state, and the handler that confirms
 * the cancel dialog. BtnConfirmarCancelar closes the dialog, shows a loading state, and sends the
 * added lines as an order through the retry wrapper. On success it frees the table, clears the
 * lines and navigates away. The loading flag is reset in finally whatever the outcome, and start,
 * result and end are logged with line count, amount and kitchen lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Android.Bluetooth;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Helpers;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using MudBlazor;

namespace PrivoLor.Components.Pages
{
	public partial class Total : BaseComponentWithReintento

	{
		[Inject] private WifiAlertService WifiAlert { get; set; } = default!;
		[Inject] private IWifiInfoService WifiInfoService { get; set; } = default!;
		[Inject]
		private IFacturaPrinterService FacturaPrinterService { get; set; } =
			default!;
		[Inject]
		private IImpresoraBluetoothService ImpresoraBluetoothService { get; set; } =
			default!;
		[Inject]
		private IIdentificadorDispositivoService IdentificadorService { get; set; } =
			default!;
		[Inject]
		private IInicioService InicioService { get; set; } = default!;
		[Inject]
		private IStockService StockService { get; set; } = default!;
		[Inject]
		private IMesaServicio MesaServicio { get; set; } = default!;
		[Inject]
		private IPedidoServicio PedidoServicio { get; set; } = default!;
		[Inject]
		private NavigationManager NavigationManager { get; set; } = default!;
		[Inject]
		private IEstadoGlobalService EstadoGlobalService { get; set; } = default!;

		private bool cargando = true;
		private LocalyTpvDTO localyTpv = new();

		// Collections
		private List<PedidoDTO> pedido { get; set; } = [];
		/// <summary>
		/// Lines added on this page; the cancel handler sends them as the order and clears them
		/// only after a successful send.
		/// </summary>
		private List<PedidoDTO> productosAgregados { get; set; } = [];
		private IEnumerable<ProductoDTO> productos = [];

		// Estado local
		private int LineaSeleccionada { get; set; } = -1;
		private int _nivelSeleccionado = 1;

		private Dictionary<int, int> ventasPorGrupoAsociado = new();

		// =======================
		// Campos de instancia
		// =======================
		private ClienteDTO clienteSeleccionado = new();
		private MesaDTO mesaSeleccionada = new();

		// Acumulador UNIDADES vendidas por precio 3
		private Dictionary<int, int> unidadesVendidasConPrecio3 = [];
		private string tituloTecladoNumerico = "Ingrese el precio manual";

		// LOS 1 O 2 BOTONES QUE SALEN EN EL DIÁLOGO DE IMPRIMIR FACTURA
		string textoDialogoFactura = "";
		string textoBotonAceptarFactura = "Imprimir";
		string textoConfirmacion = "";
		string textoDialogoEliminarProducto = "";
		// MENÚ
		private string nombreMenuSeleccionado = "";
		private int maximoProductosSeleccionados = 1;
		private string enlazarSeleccionado = "";

        // MUD BLAZOR
        private string tituloInvitar = "";
		private string textoInvitar = "";
		private string textoBotonInvitar = "";
		
		private string tituloCancelar = "";
		private string textoCancelar = "";
		private string botonCancelar = "";
		
		private string tituloDialogoValidacion = "";
		private string textoDialogoValidacion = "";
		private string textoBotonValidacion = "";

		/// <summary>
		/// Summary figures are taken before the send so that the start, failure and end logs report
		/// the same values even after the list is cleared.
		/// </summary>
		private async Task BtnConfirmarCancelar()
{
    var sw = Stopwatch.StartNew();

    int lineas = productosAgregados?.Count ?? 0;
    // Null-safe total of line amounts rounded to two decimals, for example 3.456 + 1.2 = 4.656
    // becomes 4.66; an empty or null list gives 0.
    double importe = Math.Round(productosAgregados?.Sum(p => p.ImporteLinea) ?? 0d, 2);
    // Counts lines whose Cocina holds at least one letter or digit, so "K1" counts while blank, "
    // " or "-" do not.
    int conCocina = productosAgregados?.Count(p => !string.IsNullOrWhiteSpace(p.Cocina) && p.Cocina.Any(char.IsLetterOrDigit)) ?? 0;

    Logger.LogInformation("🧹(Cancelar_Inicio) Mesa:{Mesa} Cajero:{Cajero} Líneas:{Lin} Importe:{Imp:0.00} Cocina:{Coc}",
        MesaNumero, EstadoGlobalService.CamareroActual?.Cajero ?? 0, lineas, importe, conCocina);

    try
    {
        // Rendering twice lets the dialog close before the loading indicator appears.
        mostrarDialogoCancelar = false;
        await InvokeAsync(StateHasChanged);

        isLoading = true;
        await InvokeAsync(StateHasChanged);

        // Falls back to "Agrupa" when the preference has never been stored.
        var agrupacion = Preferences.Get("AGRUPACION_PEDIDO", "Agrupa");
        // Guarantees at least one cover: a null table or a Cubiertos of 0 or less gives 1, while 4
        // stays 4.
        var cubiertos = (short)(mesaSeleccionada?.Cubiertos > 0 ? mesaSeleccionada.Cubiertos : 1);

        // Warns about weak signal before the network call rather than after a timeout.
        WifiAlert.AvisarSiSenalMala("Total_ConfirmarCancelar_EnviarPedido");

        Logger.LogInformation("📤(Cancelar_Enviar_Llamada) Mesa:{Mesa} Tienda:{Tienda} TPV:{TPV} Agrupa:{Agrupa} Cubiertos:{Cub} Líneas:{Lin}",
            MesaNumero, localyTpv.Local, localyTpv.NrTPV, agrupacion, cubiertos, lineas);

        // The wrapper returns false for a failed send; exceptions that escape it reach the catch
        // below.
        bool exito = await EjecutarConReintento(
            () => PedidoServicio.EnviarPedidoAsync(productosAgregados!, agrupacion, localyTpv, cubiertos),
            operacionNombre: "ConfirmarCancelar");

        Logger.LogInformation("📬(Cancelar_Enviar_Resultado) Mesa:{Mesa} Exito:{Ok}", MesaNumero, exito);

        if (exito)
        {
            // The free-table result is only logged, and the success path continues even if it is
            // false.
            var desocup = await EjecutarConReintento(
                () => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv),
                operacionNombre: "ConfirmarCancelar");

            Logger.LogInformation("🧼(Cancelar_Mesa_Desocupada) Mesa:{Mesa} Ok:{Ok}", MesaNumero, desocup);

            EstadoGlobalService.Notificar("✅ Pedido aceptado y enviado correctamente.", "success");

            // The list is cleared only here, so a failed send keeps the lines on screen to try
            // again.
            productosAgregados!.Clear();
            // With SalonActivo 0 and MesaNumero 12 the destination is "/listamesas/12"; any other
            // salon value goes to "/salones".
            var destino = EstadoGlobalService.SalonActivo == 0
                ? $"/listamesas/{MesaNumero}"
                : "/salones";

            Logger.LogInformation("🧭(Cancelar_Navegar) Destino:'{Destino}'", destino);
            NavigationManager.NavigateTo(destino);
        }
        else
        {
            // No user notification on this path, only a warning log.
            Logger.LogWarning("⚠️(Cancelar_FalloSinExcepcion) Mesa:{Mesa} Líneas:{Lin} Importe:{Imp:0.00}", MesaNumero, lineas, importe);
        }
    }
    catch (Exception ex)
    {
        Logger.LogError(ex, "❌(Cancelar_Error) Mesa:{Mesa} Líneas:{Lin} Importe:{Imp:0.00} Msg:{Msg}",
            MesaNumero, lineas, importe, ex.Message);
        EstadoGlobalService.Notificar("❌ Error al cancelar/enviar los cambios del pedido.", "error");
    }
    finally
    {
        // Runs on success, failure and exception alike, so the loading indicator never stays on.
        isLoading = false;
        await InvokeAsync(StateHasChanged);

        sw.Stop();
        Logger.LogInformation("🏁(Cancelar_Fin) Mesa:{Mesa} ms:{Ms} Líneas:{Lin} Importe:{Imp:0.00}",
            MesaNumero, sw.ElapsedMilliseconds, lineas, importe);
    }
}
	}
}
