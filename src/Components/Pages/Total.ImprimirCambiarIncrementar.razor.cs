/*
 * Handles three actions on an open table's bill: printing the invoice, moving the order to another
 * table, and adding one unit to the selected line. Printing refuses while productosAgregados is
 * not empty or another terminal holds the table. It then picks one of four routes: a TicketBAI
 * proforma, server printing when no Bluetooth printer is stored, a Verifactu route (prepare on the
 * server, wait for the QR, print by Bluetooth), or plain Bluetooth printing. Moving a table either
 * runs at once or parks the destination in mesaDestinoPendiente for ConfirmarCambioMesa after a
 * dialog. The isLoading and cargando flags, pushed with StateHasChanged, drive the busy indicator.
 */
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using PrivoLor.Services;
using PrivoLor.Helpers;
using Microsoft.Maui.Storage;

namespace PrivoLor.Components.Pages
{
    public partial class Total : BaseComponentWithReintento
    {
        /// <summary>
        /// Prints the current table's invoice and, on success, frees the table and leaves the page.
        /// It is guarded by pending-change and terminal-ownership checks before any printing
        /// starts.
        /// </summary>
        private async Task ConfirmarImprimirFactura()
        {
            cargando = true;
            // Validación: Si hay productos sin confirmar, bloquear y avisar
            if (productosAgregados.Any())
            {
                // productosAgregados holds lines not yet accepted or cancelled, so printing is
                // refused while any exist. The confirmation dialog is also closed so the user
                // lands back on the bill.
                EstadoGlobalService.Notificar("Antes de imprimir la factura debe Aceptar o Cancelar los cambios realizados en la cuenta", "info");
                cargando = false;
                mostrarDialogoConfirmacionFactura = false;
                return;
            }
            // 🔒 Protección terminal: rechazar si la mesa está abierta en otro TPV
            var terminalOcupando = await CargarConReintento(
                () => MesaServicio.ObtenerTerminalOcupacionAsync(MesaNumero, localyTpv),
                operacionNombre: "ConfirmarImprimirFactura");
            cargando = false;
            // Zero means no terminal reports the table, and the current terminal's own number also
            // passes. For example, terminalOcupando 3 with NrTPV 2 blocks and navigates away,
            // while 0 or 2 continue.
            if (terminalOcupando != 0 && terminalOcupando != localyTpv.NrTPV)
            {
                EstadoGlobalService.Notificar($"⚠️ Mesa abierta por el terminal {terminalOcupando}. Cierre allí antes de imprimir.", "error");
                // SalonActivo 0 returns to the table list for this table, and any other value
                // returns to the salons view. The same rule is used after a successful print and
                // after a table move.
                if (EstadoGlobalService.SalonActivo == 0)
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}", false, false);
                else
                    NavigationManager.NavigateTo("/salones", false, false);
                return;
            }
            mostrarDialogoConfirmacionFactura = false;
            isLoading = true;
            // Forces a render so the dialog closes and the loading state shows before the awaited
            // print calls.
            StateHasChanged(); // 👈 Forzar actualización inmediata de UI

            // Obtener datos de Bluetooth
            string macImpresora = Preferences.Get("MacImpresora", "");
            string nombreImpresora = Preferences.Get("NombreImpresora", "");
            // A stored MAC or a stored name alone is enough to choose a Bluetooth route.
            bool hayBT = !string.IsNullOrWhiteSpace(macImpresora) || !string.IsNullOrWhiteSpace(nombreImpresora);
            bool esTbai = EstadoGlobalService.Configuracion.EsTbai;
            // Verifactu applies only when TicketBAI is off, because the esTbai branch is tested
            // first and wins when both are set.
            bool flujoVerifactu = EstadoGlobalService.Configuracion.TieneVerifactu && !esTbai;

            // Obtener impresora de factura
            int impresoraFactura = Preferences.Get("IMPRESORA_FACTURA", 1);
            // exito records the server-side result and printedOk only the Bluetooth result. In the
            // Verifactu route exito can be true while printedOk is false.
            bool exito = false;
            bool printedOk = false;
            try
            {
                // TicketBAI sends a proforma with line type "P" whether or not a Bluetooth printer
                // is stored.
                if (esTbai)
                {
                    exito = await EjecutarConReintento(
                        () => MesaServicio.ImprimirProformaAsync(MesaNumero, localyTpv, EstadoGlobalService.CamareroActual.Cajero, impresoraFactura, tipoLinea: "P"),
                        operacionNombre: "ConfirmarImprimirFactura");
                }
                else if (!hayBT)
                {
                    // With no Bluetooth printer stored, the server produces the invoice with type
                    // "F" on printer impresoraFactura (default 1 when the preference is absent).
                    exito = await EjecutarConReintento(
                        () => MesaServicio.ImprimirFacturaAsync(MesaNumero, localyTpv, EstadoGlobalService.CamareroActual.Cajero, impresoraFactura, tipoLinea: "F"),
                        operacionNombre: "ConfirmarImprimirFactura");
                }
                else if (flujoVerifactu)
                {
                    // ✅ Flujo oficial Verifactu en TPV con impresora BT:
                    // 1) Preparar factura en BD con tipo "*" (sin imprimir)
                    // 2) Esperar que el QR Verifactu esté disponible
                    // 3) Imprimir por BT incluyendo ese QR
                    exito = await EjecutarConReintento(
                        () => MesaServicio.ImprimirFacturaAsync(MesaNumero, localyTpv, EstadoGlobalService.CamareroActual.Cajero, impresoraFactura, tipoLinea: "*"),
                        operacionNombre: "ConfirmarImprimirFactura");
                    // The QR is awaited only when the server accepted the "*" preparation.
                    // Otherwise exito stays false and nothing is printed.
                    if (exito)
                    {
                        // A blank or whitespace result from the helper is treated as a timeout.
                        var qrVF = await FuncionesComunesHelper.EsperarYObtenerQrVFAsync(MesaServicio, Logger, MesaNumero, localyTpv.Local);
                        if (string.IsNullOrWhiteSpace(qrVF))
                        {
                            EstadoGlobalService.Notificar("⏳ Tiempo de espera agotado. No se recibió QR Verifactu.", "error");
                            isLoading = false;
                            StateHasChanged();
                            // This return skips freeing and navigating, so the table stays
                            // occupied. The finally block still clears isLoading.
                            return;
                        }

                        EstadoGlobalService.Notificar("✅ QR Verifactu recibido correctamente", "success");
                        Logger.LogInformation("📦(Total) QRVF recibido: {QrVF}", qrVF);
                        // The default "80" selects the 80 format, and any other stored value
                        // selects the alternative.
                        bool usarFormato80 = Preferences.Get("FormatoImpresion", "80") == "80";
                        var textoFactura = await FacturaPrinterService.GenerarFacturaAsync(MesaNumero, localyTpv, usarFormato80, null, null, qrVF);
                        printedOk = await FuncionesComunesHelper.ImprimirBtAsync(
                            textoFactura, macImpresora, nombreImpresora,
                            ImpresoraBluetoothService, EstadoGlobalService, Logger, mesaSeleccionada: MesaNumero);
                        // The table is marked as printed only after the Bluetooth helper reports
                        // success.
                        if (printedOk)
                            await FuncionesComunesHelper.MarcarMesaBtComoImpresaAsync(MesaNumero, localyTpv, MesaServicio, Logger);
                    }
                }
                else
                {
                    // BT no Verifactu: flujo original → imprimir desde (Total)
                    bool usarFormato80 = Preferences.Get("FormatoImpresion", "80") == "80";
                    // Unlike the Verifactu route, no QR is passed to the generator here.
                    var textoFactura = await FacturaPrinterService.GenerarFacturaAsync(MesaNumero, localyTpv, usarFormato80);

                    printedOk = await FuncionesComunesHelper.ImprimirBtAsync(
                        textoFactura, macImpresora, nombreImpresora,
                        ImpresoraBluetoothService, EstadoGlobalService, Logger, mesaSeleccionada: MesaNumero);
                    if (printedOk)
                        await FuncionesComunesHelper.MarcarMesaBtComoImpresaAsync(MesaNumero, localyTpv, MesaServicio, Logger);

                    // Here exito mirrors printedOk, so a failed Bluetooth print skips freeing and
                    // navigation. In the Verifactu route a failed print still frees the table
                    // because exito is already true.
                    exito = printedOk;
                }
            }
            finally
            {
                // Runs even if a call throws, so the loading state never sticks. The exception
                // still propagates afterwards.
                isLoading = false;
                StateHasChanged(); // 👈 Asegura que la vista se actualiza si hubo error
            }

            if (exito)
            {
                // TicketBAI and server-printed routes report generic success. Bluetooth routes
                // report printedOk; for example, Verifactu with printedOk false shows the
                // Bluetooth failure message with level "error".
                if (!hayBT || esTbai)
                {
                    EstadoGlobalService.Notificar(esTbai
                        ? "🧾 TicketBAI: proforma enviada correctamente"
                        : "🧾 Factura generada con éxito", "success");
                }
                else
                {
                    EstadoGlobalService.Notificar(flujoVerifactu
                        ? (printedOk ? "🧾 Factura Verifactu impresa correctamente" : "❌ No se pudo imprimir por Bluetooth")
                        : (printedOk ? "🧾 Factura impresa por Bluetooth" : "❌ No se pudo imprimir por Bluetooth"),
                        printedOk ? "success" : "error");
                }
                // Frees the table only after a successful route, then leaves the bill.
                await EjecutarConReintento(() => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv),
                    operacionNombre: "ConfirmarImprimirFactura");
                if (EstadoGlobalService.SalonActivo == 0)
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                else
                    NavigationManager.NavigateTo("/salones");
            }
        }
        
        /// <summary>
        /// Moves this table's order to a number typed on the keypad. An occupied destination needs
        /// confirmation and an already invoiced one is refused.
        /// </summary>
        private async Task CambiarMesaAsync()
        {
            // Closes the menu before the keypad opens.
            EstadoGlobalService.CerrarMenu();
            int mesaOrigen = MesaNumero;
            var resultado = await AbrirTecladoNumerico("Mesa Destino");
            // A null result means the keypad was cancelled.
            if (resultado == null) return;
            // Moving a table onto itself is rejected before any server call.
            if ((int)resultado.Value == mesaOrigen)
            {
                EstadoGlobalService.Notificar("La mesa de destino no puede ser la misma que la mesa de origen.", "info");
                return;
            }

            // Validación: Si hay productos sin confirmar, bloquear y avisar
            if (productosAgregados.Count() > 0)
            {
                // As with printing, unaccepted lines block the move.
                EstadoGlobalService.Notificar("Antes de cambiar de mesa debe Aceptar o Cancelar los cambios realizados en la cuenta", "info");
                return;
            }

            // Stored in a field because the confirmation path continues in ConfirmarCambioMesa
            // after this method has returned.
            mesaDestinoPendiente = (int)resultado.Value;

            // The local and terminal numbers are reread from preferences (defaults 1 and 0).
            int numLocal = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1);
            int numTpv = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0);
            // This replaces the shared localyTpv that later calls in the component use, including
            // EjecutarCambioMesa.
            localyTpv = new LocalyTpvDTO { Local = numLocal, NrTPV = numTpv };
            isLoading = true;
            StateHasChanged();
            var ocupada = await CargarConReintento(
                () => MesaServicio.EsMesaOcupadaAsync(mesaDestinoPendiente, localyTpv),
                operacionNombre: "CambiarMesaAsync");
            isLoading = false;
            StateHasChanged();

            // An occupied destination first has its invoice checked, then needs confirmation.
            if (ocupada)
            {
                int numeroFactura = await CargarConReintento(
                    () => MesaServicio.ObtenerNumeroFacturaAsync(mesaDestinoPendiente, localyTpv.Local),
                    operacionNombre: "CambiarMesaAsync");
                // An invoice number above zero means the destination already has an invoice, so
                // the move is refused outright.
                if (numeroFactura > 0)
                {
                    EstadoGlobalService.Notificar($"❌ No se puede cambiar. La mesa {mesaDestinoPendiente} ya tiene una factura generada.","error");
                    return;
                }

                textoConfirmacion = $"⚠️ La mesa {mesaDestinoPendiente} ya está ocupada. ¿Deseas continuar con el traslado?";
                mostrarDialogoConfirmacion = true;
                // The move is left to ConfirmarCambioMesa, fired from the dialog.
                return; // ⛔ No ejecutar hasta confirmación
            }

            // A free destination needs no confirmation.
            await EjecutarCambioMesa(mesaOrigen, mesaDestinoPendiente);
        }

        /// <summary>
        /// Sends one move request carrying the waiter, the Verifactu flag and the kitchen-monitor
        /// flag. On success it frees the origin table and leaves the page.
        /// </summary>
        private async Task EjecutarCambioMesa(int origen, int destino)
        {
            var CambioMesa = new CambioMesaDTO
            {
                localyTpv = localyTpv,
                MesaOrigen = origen,
                MesaDestino = destino,
                Camarero = EstadoGlobalService.CamareroActual.Cajero,
                TieneVeriFactu = EstadoGlobalService.Configuracion.TieneVerifactu,
                TieneMonitor = EstadoGlobalService.TieneMonitorCocina
            };

            // The loading state wraps only the move request, not the follow-up free call.
            isLoading = true;
            StateHasChanged();

            var exito = await EjecutarConReintento(
                () => MesaServicio.CambioMesasAsync(CambioMesa),
                operacionNombre: "EjecutarCambioMesa");

            isLoading = false;
            StateHasChanged();

            if (exito)
            {
                // Only the origin is freed, and only after the server accepted the move.
                await EjecutarConReintento(
                    () => MesaServicio.DesocuparMesaAsync(origen, localyTpv),
                    operacionNombre: "EjecutarCambioMesa");
                // The success message is shown before navigation.
                EstadoGlobalService.Notificar($"✅ Mesa {origen} trasladada a {destino}.","success");
                // Navigation uses MesaNumero, the page's table, not the destination argument.
                if (EstadoGlobalService.SalonActivo == 0)
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                else
                    NavigationManager.NavigateTo("/salones");
            }
        }

        /// <summary>
        /// Dialog accept handler for an occupied destination. It uses MesaNumero as origin and the
        /// destination parked by CambiarMesaAsync.
        /// </summary>
        private async Task ConfirmarCambioMesa()
        {
            // The dialog is hidden before the move so it does not stay open during the request.
            mostrarDialogoConfirmacion = false;
            await EjecutarCambioMesa(MesaNumero, mesaDestinoPendiente);
        }

        /// <summary>
        /// Flips the popover flag; the markup reads _isPopoverOpen on the next render.
        /// </summary>
        private void TogglePopover()
        {
            _isPopoverOpen = !_isPopoverOpen;
        }

        /// <summary>
        /// Adds one unit to the line whose Linea equals LineaSeleccionada. It passes guards in
        /// order: selection, kitchen wait, served state, line type, weighed product, daily stock.
        /// It then updates group counters, records the change and recalculates percentage lines.
        /// </summary>
        private async Task IncrementarCantidad()
        {
            // Lines are matched by Linea alone within pedido.
            var productoSeleccionado = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
            if (productoSeleccionado == null)
            {
                Logger.LogWarning(
                    "⛔(Inc_Qtty_SinSeleccion) Mesa:{Mesa} LineaSel:{LineaSel}",
                    MesaNumero, LineaSeleccionada);
                return; // Sale de la ejecución si no hay producto
            }
            Logger.LogInformation(
                "➕(Inc_Qtty_Click) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\" Tipo:{Tipo} Cant:{Cant:0.###} PU:{PU:0.00}",
                MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto,
                productoSeleccionado.Nombre, productoSeleccionado.Tipo,
                productoSeleccionado.Cantidad, productoSeleccionado.PrecioUnitario);
            // A line still waiting in the kitchen must be sent before its quantity can change.
            if (productoSeleccionado.EsperaCocina == 1)
            {
                Logger.LogWarning(
                    "⛔(Inc_Qtty_Bloq_EsperaCocina) Mesa:{Mesa} L{Linea} [{Codigo}] EsperaCocina:1",
                    MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto);
                EstadoGlobalService.Notificar("⏱️ Este producto no se puede incrementar porque tiene espera en cocina. Envialo primero a cocina.", "info");
                return;
            }

            // A served line is blocked if it was served recently. Otherwise its served flag is
            // reverted in the database and the increment continues.
            if (productoSeleccionado.Servido)
            {
                if (EsServidoRecientemente(productoSeleccionado))
                {
                    Logger.LogWarning(
                        "⛔(Inc_Qtty_Bloq_ServidoReciente) Mesa:{Mesa} L{Linea}",
                        MesaNumero, productoSeleccionado.Linea);
                    EstadoGlobalService.Notificar("Este producto ha sido marcado como servido. Desmárcalo primero para poder modificarlo.", "error");
                    return;
                }
                else
                {
                    Logger.LogInformation(
                        "↩️(Inc_Qtty_RevertirServidoDB) Mesa:{Mesa} L{Linea}",
                        MesaNumero, productoSeleccionado.Linea);
                    RevertirServidoDeBaseDeDatos(productoSeleccionado);
                    EstadoGlobalService.Notificar("Producto desmarcado como servido para permitir el incremento.", "info");
                }
            }

            // Types "D", "I" and "S" are the discount, increment and subtotal lines named in the
            // message, and none can be increased.
            if (productoSeleccionado.Tipo == "D" || productoSeleccionado.Tipo == "I" || productoSeleccionado.Tipo == "S")
            {
                Logger.LogWarning(
                    "⛔(Inc_Qtty_Bloq_Tipo) Mesa:{Mesa} L{Linea} Tipo:{Tipo}",
                    MesaNumero, productoSeleccionado.Linea, productoSeleccionado.Tipo);
                EstadoGlobalService.Notificar("No esta permitido incrementar una linea de descuento, incremento o subtotal", "error");
                return;
            }

            // Looks up the line's product in the catalogue by code.
            var esProductoPeso = productos.FirstOrDefault(p => p.Codigo == productoSeleccionado.CodigoProducto);
            // The assignment copies the catalogue Peso onto the line before comparing, so the
            // line's Peso changes even when it is not 1. For example, a catalogue Peso of 1 is
            // copied and then blocks. A product missing from the catalogue leaves Peso untouched.
            if (esProductoPeso != null && ((productoSeleccionado.Peso = (int)esProductoPeso.Peso) == 1))
            {
                Logger.LogWarning(
                    "⛔(Inc_Qtty_Bloq_Peso) Mesa:{Mesa} L{Linea} [{Codigo}] esProductoPeso",
                    MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto);
                EstadoGlobalService.Notificar("No está permitido incrementar un producto de peso", "error");
                return; // Sale de la ejecución si el producto es de peso
            }

            Logger.LogDebug(
                "🔧(Inc_Qtty_AjusteCupos_Precio3) Mesa:{Mesa}",
                MesaNumero);
            // Keys are copied with ToList because values are written inside the loop. Each group's
            // price-3 count is capped at its associated sales count; for example, 5 against 3
            // becomes 3. Groups absent from ventasPorGrupoAsociado keep their count.
            foreach (var grupo in unidadesVendidasConPrecio3.Keys.ToList())
            {
                if (ventasPorGrupoAsociado.ContainsKey(grupo))
                {
                    unidadesVendidasConPrecio3[grupo] = Math.Min(unidadesVendidasConPrecio3[grupo], ventasPorGrupoAsociado[grupo]);
                }
            }

            // Validación de stock basada en límite diario
            if (productoSeleccionado.LimiteDia == 1)
            {
                // Stock is queried only for products with a daily limit.
                var stockDisponible = await CargarConReintento(
                    () => StockService.ObtenerStockDisponible(productoSeleccionado.CodigoProducto),
                    operacionNombre: "IncrementarCantidad");
                Logger.LogInformation(
                    "📦(Inc_Qtty_Stock) Mesa:{Mesa} L{Linea} [{Codigo}] StockDisp:{Stock}",
                    MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto, stockDisponible);
                // Only a negative value blocks, so a stock of exactly 0 still allows the
                // increment.
                if (stockDisponible < 0)
                {
                    Logger.LogWarning(
                        "⛔(Inc_Qtty_SinStock) Mesa:{Mesa} L{Linea} [{Codigo}]",
                        MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto);
                    EstadoGlobalService.Notificar("⚠️ No hay stock disponible para este producto.", "error");
                    return; // Sale de la ejecución si no hay stock disponible
                }
            }

            // Incrementar las ventas para el GrupoAsociado si es mayor que 0
            if (productoSeleccionado.GrupoAsociado != 0)
            {
                // Counts one more sale for the associated group, starting at 1 when the group has
                // no entry yet.
                ventasPorGrupoAsociado[productoSeleccionado.GrupoAsociado] =
                   ventasPorGrupoAsociado.TryGetValue(productoSeleccionado.GrupoAsociado, out int c1) ? c1 + 1 : 1;
                Logger.LogDebug(
                    "📊(Inc_Qtty_CupoAsociados++) Mesa:{Mesa} GrupoAsoc:{Grupo} NuevoCupo:{Cupo}",
                    MesaNumero, productoSeleccionado.GrupoAsociado, ventasPorGrupoAsociado[productoSeleccionado.GrupoAsociado]);
            }

            // ✅ Incrementar cantidad
            var prevCant = productoSeleccionado.Cantidad;
            var prevImporte = productoSeleccionado.ImporteLinea;
            // The line total is recomputed from the new quantity, replacing the previous value.
            // For example, 2 × 1.50 becomes 3 × 1.50 = 4.50.
            productoSeleccionado.Cantidad++;
            productoSeleccionado.ImporteLinea = productoSeleccionado.Cantidad * productoSeleccionado.PrecioUnitario;
            Logger.LogInformation(
                "✅(Inc_Qtty_OK) Mesa:{Mesa} L{Linea} [{Codigo}] Cant:{C0}->{C1} Importe:{I0:0.00}->{I1:0.00}",
                MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto,
                prevCant, productoSeleccionado.Cantidad, prevImporte, productoSeleccionado.ImporteLinea);

            // Actualizar en la lista de productos agregados sin reemplazar toda la lista
            AgregarOActualizarProductoEnLista(productoSeleccionado, 1);

            // Si es asociado precio 3, incrementamos el conteo de unidades vendidas para ese grupo
            if (productoSeleccionado.EsAsociado)
            {
                // The price-3 counter is keyed by Grupo, while the earlier counter uses
                // GrupoAsociado.
                unidadesVendidasConPrecio3[productoSeleccionado.Grupo] =
                    unidadesVendidasConPrecio3.TryGetValue(productoSeleccionado.Grupo, out int c2) ? c2 + 1 : 1;
                Logger.LogDebug(
                    "📊(Inc_Qtty_AsociadoPrecio3++) Mesa:{Mesa} Grupo:{Grupo} TotalGrupo:{Tot}",
                    MesaNumero, productoSeleccionado.Grupo, unidadesVendidasConPrecio3[productoSeleccionado.Grupo]);
            }

            // 🔄 Recalcular porcentaje de descuento o recargo si aplica
            if (pedido.Any(p => p.Tipo == "D"))
            {
                Logger.LogInformation(
                    "🔁(Inc_Qtty_RecalcDescuento) Mesa:{Mesa}", MesaNumero);
                // Runs after the quantity change so the percentage lines use the new totals.
                // Discount is recalculated before increment when both exist.
                AplicarRecalculoPorcentaje("D");
            }
            if (pedido.Any(p => p.Tipo == "I"))
            {
                Logger.LogInformation(
                    "🔁(Inc_Qtty_RecalcIncremento) Mesa:{Mesa}", MesaNumero);
                AplicarRecalculoPorcentaje("I");
            }
        }
        /// <summary>
        /// Returns true only when productosAgregados holds an entry with the same Linea and product
        /// code, a positive quantity and LineaNegativa false. A null argument returns false.
        /// </summary>
        private bool PuedeDecrementarIncrementoLocal(PedidoDTO productoSeleccionado)
        {
            if (productoSeleccionado is null) return false;

            // ¿Existe en BD y no es negativa?
            return productosAgregados.Any(p =>
                p.Linea == productoSeleccionado.Linea &&
                p.CodigoProducto == productoSeleccionado.CodigoProducto &&
                p.Cantidad > 0 &&
                !p.LineaNegativa);
        }

    }
}
