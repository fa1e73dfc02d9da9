/*
 * Implements the order page's actions: awaitable dialogs for numeric, text and size input, moving
 * lines while keeping note lines' kitchen in step, changing a line's kitchen group or hold flag,
 * sending or cancelling the order, and printing a table QR ticket. Each dialog helper stores a new
 * TaskCompletionSource in a field, raises a visibility flag and re-renders. A matching handler
 * later hides the dialog and completes that source, which resumes the waiting caller. Line
 * operations share the pedido list and LineaSeleccionada, which holds a line number (Linea) rather
 * than a list index, with -1 meaning no selection.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Serilog;
using System.Text;

namespace PrivoLor.Components.Pages
{
    public partial class Pedido : BaseComponentWithReintento
    {
        /// <summary>
        /// Shows the numeric keypad and waits until AceptarTecladoNumerico or
        /// CancelarTecladoNumerico completes tcsTeclado, so the caller gets the typed value or null
        /// on cancel.
        /// </summary>
        private async Task<double?> AbrirTecladoNumerico(string titulo = "Ingrese el precio manual")
        {
            tituloTecladoNumerico = titulo;
            mostrarTecladoNumerico = true;

            // A new source is created on each open, so the result of an earlier keypad cannot
            // resolve this call.
            tcsTeclado = new TaskCompletionSource<double?>();
            StateHasChanged();

            return await tcsTeclado.Task;
        }

        private async Task AceptarTecladoNumerico(double? valor)
        {
            mostrarTecladoNumerico = false;
            // Render and yield first, as with the sizes, so a keypad the caller opens next is a
            // fresh one and not this closed one.
            await InvokeAsync(StateHasChanged);
            await Task.Yield();
            // TrySetResult rather than SetResult, so a second press on an already completed keypad
            // does nothing instead of throwing.
            tcsTeclado?.TrySetResult(valor);
        }

        private async Task CancelarTecladoNumerico()
        {
            mostrarTecladoNumerico = false;
            await InvokeAsync(StateHasChanged);
            await Task.Yield();
            // Null tells the awaiting AbrirTecladoNumerico caller that no value was entered.
            tcsTeclado?.TrySetResult(null);
        }

        /// <summary>
        /// Offers only the product's active sizes and returns the chosen size's slot number, name
        /// and four prices, or null if the dialog is cancelled.
        /// </summary>
        private async Task<(int Tamaño, string Nombre, double Precio, double Precio1, double Precio2, double Precio3)?> SeleccionarTamañoProducto(ProductoDTO producto)
        {
            var tamanosDisponibles = new List<(int Tamaño, string Nombre, double Precio, double Precio1, double Precio2, double Precio3)>();

            // Slot 0 reads the base Precio..Precio3 fields, while slots 1 to 3 read the PrecioPn,
            // PrecioPn1, PrecioPn2 and PrecioPn3 fields of their own number.
            if (producto.Activa0)
                tamanosDisponibles.Add((0, producto.Tama0, producto.Precio, producto.Precio1, producto.Precio2, producto.Precio3));
            if (producto.Activa1)
                tamanosDisponibles.Add((1, producto.Tama1, producto.PrecioP1, producto.PrecioP11, producto.PrecioP12, producto.PrecioP13));
            if (producto.Activa2)
                tamanosDisponibles.Add((2, producto.Tama2, producto.PrecioP2, producto.PrecioP21, producto.PrecioP22, producto.PrecioP23));
            if (producto.Activa3)
                tamanosDisponibles.Add((3, producto.Tama3, producto.PrecioP3, producto.PrecioP31, producto.PrecioP32, producto.PrecioP33));

            // Only the names reach the dialog, with null names shown as empty, so the answer is
            // matched back by name. If no size is active, the dialog still opens with an empty
            // list.
            _opcionesTamanos = tamanosDisponibles
                .Select(t => t.Nombre ?? string.Empty)
                .ToList();

            _tcsTamanoSeleccionado = new TaskCompletionSource<string>();
            _mostrarDialogoTamanos = true;
            await InvokeAsync(StateHasChanged);

            var seleccionado = await _tcsTamanoSeleccionado.Task;
            // A null result comes from CancelarTamano.
            if (seleccionado is null) return null;

            // Casting to the nullable tuple makes FirstOrDefault return null when no name matches;
            // without it the default would be a zeroed tuple. If two sizes share a name, the lower
            // slot wins.
            return tamanosDisponibles
                .Cast<(int Tamaño, string Nombre, double Precio, double Precio1, double Precio2, double Precio3)?>()
                .FirstOrDefault(t => string.Equals(t!.Value.Nombre ?? string.Empty, seleccionado, StringComparison.Ordinal));
        }

        private async Task CancelarTamano()
        {
            _mostrarDialogoTamanos = false;
            await InvokeAsync(StateHasChanged);
            await Task.Yield();
            // Completing with null makes SeleccionarTamañoProducto return null.
            _tcsTamanoSeleccionado?.TrySetResult(null);
        }

        private async Task ConfirmarTamanoSeleccionado(string tamano)
        {
            _mostrarDialogoTamanos = false;
            await InvokeAsync(StateHasChanged);
            await Task.Yield();
            _tcsTamanoSeleccionado?.TrySetResult(tamano);
        }

        private void MoverLineaArriba()
        {
            // Moving a line up swaps its number with the line above it in the list (numbers may
            // have gaps), carries the lines that name either number as their parent, and re-sorts.
            if (LineaSeleccionada > 1)
            {
                // When no line has the selected number, IndexOf gets no match and the neighbour
                // lookup finds nothing, so the null check below leaves the order unchanged.
                var actual = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
                var anterior = pedido.ElementAtOrDefault(pedido.IndexOf(actual!) - 1);

                if (actual != null && anterior != null)
                {
                    IntercambiarLineas(actual, anterior);

                    // The list must be sorted again because the next move finds the neighbour by
                    // list position, not by number.
                    pedido = pedido.OrderBy(p => p.Linea).ToList(); // Reordena la lista
                                                                    // 🔒 Importante — recalcular cocina para líneas de nota tras el movimiento
                    ActualizarCocinaParaNotas();
                    // The selection follows the moved line to its new number, so repeated presses
                    // keep moving the same line.
                    LineaSeleccionada = actual.Linea;
                }
            }
        }
        private void MoverLineaAbajo()
        {
            // As moving up, with the line below it in the list. The bound compares the number with
            // the count of lines, as the Bajar button does.
            if (LineaSeleccionada < pedido.Count)
            {
                // Same lookup as moving up: the neighbour is the next element in list order.
                var actual = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
                var siguiente = pedido.ElementAtOrDefault(pedido.IndexOf(actual!) + 1);

                if (actual != null && siguiente != null)
                {
                    IntercambiarLineas(actual, siguiente);

                    pedido = pedido.OrderBy(p => p.Linea).ToList(); // Reordena la lista
                                                                    // 🔒 Importante — recalcular cocina para líneas de nota tras el movimiento
                    ActualizarCocinaParaNotas();
                    LineaSeleccionada = actual.Linea;
                }
            }
        }
        /// <summary>Swaps the two lines' numbers; the lines that name either as their parent follow it.</summary>
        private void IntercambiarLineas(PedidoDTO a, PedidoDTO b)
        {
            (a.Linea, b.Linea) = (b.Linea, a.Linea);
            // By this point the numbers are already swapped. With a=3 and b=2, a becomes 2 and b
            // becomes 3. A child pointing at 3 matches b.Linea and is set to a.Linea (2), and a
            // child pointing at 2 is set to 3, so each child stays with its own line.
            foreach (var hijo in pedido.Where(p => p.CodigoMenuPadre == a.Linea || p.CodigoMenuPadre == b.Linea))
                hijo.CodigoMenuPadre = hijo.CodigoMenuPadre == a.Linea ? b.Linea : a.Linea;
        }
        /// <summary>Gives the line a new number; the lines that name it as their parent (half-pizza children) follow it.</summary>
        private void RenumerarLinea(PedidoDTO item, int nuevaLinea)
        {
            // The children are moved before item.Linea changes, because the filter compares
            // against the old number.
            foreach (var hijo in pedido.Where(p => p.CodigoMenuPadre == item.Linea))
                hijo.CodigoMenuPadre = nuevaLinea;
            item.Linea = nuevaLinea;
        }
        /// <summary>
        /// Gives each note line ("N") the Cocina of the nearest earlier non-note line by number. If
        /// there is none, it takes the Cocina of the catalogue product with the same code, and
        /// otherwise leaves the value alone.
        /// </summary>
        private void ActualizarCocinaParaNotas()
        {
            var listaOrdenada = pedido.OrderBy(p => p.Linea).ToList();

            for (int i = 0; i < listaOrdenada.Count; i++)
            {
                var lineaActual = listaOrdenada[i];

                // Solo para líneas de tipo N (nota)
                if (lineaActual.Tipo == "N")
                {
                    // Buscar hacia atrás la última línea válida
                    var lineaPadre = listaOrdenada
                        .Take(i)
                        .LastOrDefault(p => p.Tipo != "N");

                    if (lineaPadre != null)
                    {
                        // Aplicar la misma cocina
                        lineaActual.Cocina = lineaPadre.Cocina;
                    }
                    else
                    {
                        // Si no hay línea válida, buscar en los productos
                        var productoConsultado = productos?.FirstOrDefault(p => p.Codigo == lineaActual.CodigoProducto);
                        if (productoConsultado != null)
                        {
                            // Only Cocina is copied; GrupoCocina is left as it was.
                            lineaActual.Cocina = productoConsultado.Cocina;
                        }
                        // 🔸 NO tocar grupoCocina si se ha encontrado en productos.
                    }
                }
            }
        }

        /// <summary>
        /// The mode is kept in _modoTexto for the text dialog, and the call waits until
        /// ProcesarTextoIngresado supplies the entered text.
        /// </summary>
        private async Task<string?> AbrirTecladoTexto(string modo)
        {
            _modoTexto = modo;
            _tcsTecladoTexto = new TaskCompletionSource<string>();
            _mostrarDialogoTexto = true;
            await InvokeAsync(StateHasChanged);
            return await _tcsTecladoTexto.Task;
        }

        private async Task ProcesarTextoIngresado(string texto)
        {
            _mostrarDialogoTexto = false;
            // The source is completed before the re-render, so the awaiting caller resumes with
            // the text right away.
            _tcsTecladoTexto?.SetResult(texto);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Entry point of the accept button. It refuses while a combined product is still being
        /// built.
        /// </summary>
        private async Task Accept()
        {
            if (productoCombinado is not null)
            {
                EstadoGlobalService.Notificar("Debes finalizar el combinado antes de aceptar.", "error");
                return;
            }

            // When BotonEnvia is 0, only the confirmation dialog is raised here; any other value
            // sends at once.
            if (EstadoGlobalService.Configuracion.BotonEnvia == 0)
            {
                mostrarDialogoConfirmarEnvio = true;
                return;
            }

            await AceptarEnvioPedido();
        }

        /// <summary>
        /// Sends the order to the server, frees the table and leaves the page. On a business
        /// failure (no exception) the lines are kept so the user can try again.
        /// </summary>
        private async Task AceptarEnvioPedido()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // KPIs del pedido (para trazar tomas y envíos)
            int totalLineas = pedido.Count;
            // These totals are taken before sending and are used only in the log entries. The
            // order is cleared later on success, so they keep the figures for the final log.
            double totalImporte = Math.Round(pedido.Sum(p => p.ImporteLinea), 2);
            // A line counts as having a kitchen only if Cocina contains at least one letter or
            // digit, so blank or punctuation-only values are not counted.
            int conCocina = pedido.Count(p => !string.IsNullOrWhiteSpace(p.Cocina)
                                              && p.Cocina.Any(char.IsLetterOrDigit));
            int especiales = pedido.Count(p => p.Tipo is "S" or "D" or "I");

            Logger.LogInformation(
                "🚀(Enviar_Inicio) Mesa:{Mesa} Cajero:{Cajero} Agrupa:{Agrupa} Comensales:{Com} Líneas:{Lin} Importe:{Imp:0.00} Cocina:{Coc} Esp(S/D/I):{Esp}",
                MesaNumero,
                EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                AgrupaoNo,
                comensales,
                totalLineas,
                totalImporte,
                conCocina,
                especiales
            );

            // 🌐 Sin Internet -> notificar y salir sin enviar
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                // This return comes before the try block, so the finally logging does not run;
                // that is why the stopwatch is stopped and the end is logged here.
                Logger.LogWarning("⛔(Enviar_SinInternet) Mesa:{Mesa} → pedido NO enviado por falta de conexión", MesaNumero);
                EstadoGlobalService.Notificar("❌ Sin conexión. No se ha podido enviar el pedido.", "error");
                sw.Stop();
                Logger.LogInformation("🏁(Enviar_Fin_SinInternet) Mesa:{Mesa} ms:{Ms} Líneas:{Lin} Importe:{Imp:0.00}", MesaNumero, sw.ElapsedMilliseconds, totalLineas, totalImporte);
                return;
            }

            try
            {
                mostrarDialogoConfirmarEnvio = false;
                isLoading = true;
                await InvokeAsync(StateHasChanged);

                // A non-zero value means an invoice was already printed for the table, so the user
                // is told it must be printed again after this change.
                int impresoFactura = await CargarConReintento(() => MesaServicio.ObtenerImpresoFacturaAsync(MesaNumero, localyTpv.Local));
                Logger.LogInformation("🧾(Factura_ImpresoPrevio) Mesa:{Mesa} Impreso:{Impreso}", MesaNumero, impresoFactura);

                if (impresoFactura != 0)
                {
                    EstadoGlobalService.Notificar("Será necesario imprimir de nuevo la factura", "info");
                    Logger.LogWarning("ℹ️(Factura_Reimpresion) Mesa:{Mesa} motivo:'impreso previo'", MesaNumero);
                }

                // Zero or negative diners are stored back as 1 before the send, and that value
                // stays in the field.
                if (comensales <= 0) comensales = 1;

                Logger.LogInformation("📤(Enviar_Llamada) Mesa:{Mesa} Tienda:{Tienda} TPV:{TPV} Agrupa:{Agrupa} Com:{Com}",
                    MesaNumero, localyTpv.Local, localyTpv.NrTPV, AgrupaoNo, comensales);

                var enviado = await EjecutarConReintento(() => PedidoServicio.EnviarPedidoAsync(pedido, AgrupaoNo, localyTpv, comensales));

                Logger.LogInformation("📬(Enviar_Resultado) Mesa:{Mesa} Enviado:{Ok}", MesaNumero, enviado);

                // The session is checked whether or not the send succeeded. If it is invalid, the
                // method returns without freeing the table or navigating, and the finally block
                // still clears the loading state.
                bool sesionValida = await CargarConReintento(() => ValidacionDispositivoHelper.ValidarSesionActivaConResultadoAsync(
                    IdentificadorService, InicioService, localyTpv, EstadoGlobalService));

                Logger.LogInformation("🔐(Sesion_Validada) Mesa:{Mesa} Valida:{Valida}", MesaNumero, sesionValida);
                if (!sesionValida)
                {
                    Logger.LogWarning("⛔(Sesion_Invalida) Mesa:{Mesa} -> cancelando flujo", MesaNumero);
                    return; 
                }

                // The result of freeing the table is only logged; the order is cleared and the
                // page navigates either way.
                if (enviado)
                {
                    // ⛳️ Desocupamos la mesa SOLO si el envío fue OK.
                    bool desocupada = await EjecutarConReintento(() => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv));
                    Logger.LogInformation("🧼(Mesa_Desocupada) Mesa:{Mesa} Ok:{Ok}", MesaNumero, desocupada);

                    EstadoGlobalService.Notificar("Pedido aceptado y enviado correctamente.", "success");
                    pedido.Clear();

                    // SalonActivo 0 returns to the table list for this table number, and any other
                    // value returns to the salons page.
                    var destino = EstadoGlobalService.SalonActivo == 0
                        ? $"/listamesas/{MesaNumero}"
                        : "/salones";

                    Logger.LogInformation("🧭(Navegar) Destino:'{Destino}'", destino);
                    // Passes forceLoad false and replace false to NavigationManager, so this is an
                    // in-app navigation that adds a history entry.
                    NavigationManager.NavigateTo(destino, false, false);
                }
                else
                {
                    // Falla “de negocio” (sin excepción) — mantenemos datos y advertimos
                    Logger.LogWarning("⚠️(Enviar_FalloSinExcepcion) Mesa:{Mesa} Líneas:{Lin} Importe:{Imp:0.00}", MesaNumero, totalLineas, totalImporte);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookups, the send, the session check or freeing the table
                // ends up here. The order lines are left in place.
                Logger.LogError(ex, "❌(Enviar_Error) Mesa:{Mesa} Líneas:{Lin} Importe:{Imp:0.00} Msg:{Msg}", MesaNumero, totalLineas, totalImporte, ex.Message);
                EstadoGlobalService.Notificar("Error al enviar el pedido.", "error");
            }
            finally
            {
                // Runs on every path inside the try, including the invalid-session return, so the
                // loading indicator never stays on.
                isLoading = false;
                await InvokeAsync(StateHasChanged);

                sw.Stop();
                Logger.LogInformation("🏁(Enviar_Fin) Mesa:{Mesa} ms:{Ms} Líneas:{Lin} Importe:{Imp:0.00}",
                    MesaNumero, sw.ElapsedMilliseconds, totalLineas, totalImporte);
            }
        }

        private Task CancelarEnvioPedido()
        {
            mostrarDialogoConfirmarEnvio = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Entry point of the cancel button. It asks for confirmation only if at least one line has
        /// a quantity above zero.
        /// </summary>
        private async Task Cancel()
        {
            // Verificar si hay líneas reales en el pedido
            if (pedido.Any(p => p.Cantidad > 0))
            {
                textoDialogoCancelar = $"¿Deseas cancelar el pedido de la mesa {MesaNumero}? Se perderán todos los productos añadidos.";
                textoBotonCancelar = "Cancelar pedido";
                mostrarDialogoCancelarPedido = true;
                return;
            }

            // Si solo hay subtotales o no hay líneas reales, cancelar directamente
            await CancelarPedidoConfirmado();
        }
        /// <summary>
        /// Frees the table and navigates away using the same destination rule as a successful send.
        /// It does not clear pedido and does not reset isLoading before leaving.
        /// </summary>
        private async Task CancelarPedidoConfirmado()
        {
            Logger.LogInformation("🛑(CancelarPedido_Inicio) Mesa:{Mesa} Cajero:{Cajero} Tienda:{Tienda} TPV:{TPV}",
                MesaNumero, EstadoGlobalService.CamareroActual?.Cajero ?? 0, localyTpv.Local, localyTpv.NrTPV);

            isLoading = true;
            await InvokeAsync(StateHasChanged);
            bool desocupada = await EjecutarConReintento(() => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv));
            Logger.LogInformation("🧼(CancelarPedido_MesaDesocupada) Mesa:{Mesa} Ok:{Ok}", MesaNumero, desocupada);

            if (EstadoGlobalService.SalonActivo == 0)
            {
                NavigationManager.NavigateTo($"/listamesas/{MesaNumero}", false, false);
            }
            else
            {
                NavigationManager.NavigateTo("/salones", false, false);
            }
            Logger.LogInformation("✅(CancelarPedido_Fin) Mesa:{Mesa} Navegar:{Destino}",
                MesaNumero, EstadoGlobalService.SalonActivo == 0 ? $"/listamesas/{MesaNumero}" : "/salones");
        }

        private async Task ImprimirQRMesa()
        {
            EstadoGlobalService.CerrarMenu();

            // Exceptions from this call or from printing are not caught in this method.
            var resultado = await MesaServicio.GenerarCodigoQRMesaAsync(MesaNumero, localyTpv);
            if (resultado.Success)
            {
                string codigoQR = resultado.Valor;
                // Only the stored value "80" selects the 80 mm layout; any other value, including
                // the default, uses the narrow layout with a smaller QR module size (6 instead of
                // 8).
                bool usar80mm = Preferences.Get("FormatoImpresion", "58") == "80";
                int qrSize = usar80mm ? 8 : 6;
                string qrTicket = FacturaPrinterService.GenerarQrEscPos(codigoQR, qrSize, "L");

                StringBuilder ticket = new();

                // Fixed printer control sequence placed at the start of the ticket.
                ticket.Append("\u001Bt\u0013");
                ticket.AppendLine();
                ticket.AppendLine();
                AlinearTexto(ticket, usar80mm, centrar: true);
                // The narrow paper gets a shorter line so the text fits.
                if (usar80mm)
                    ticket.AppendLine($"ESCANEA EL QR PARA REALIZAR EL PEDIDO");
                else
                    ticket.AppendLine("ESCANEA EL QR PARA PEDIR");
                ticket.AppendLine($"Mesa {MesaNumero}");
                ticket.AppendLine();
                ticket.Append(qrTicket);
                ticket.AppendLine();
                ticket.AppendLine($"Gracias por su visita");
                ticket.AppendLine();
                ticket.AppendLine();
                ticket.AppendLine();
                // Fixed printer control sequence that closes the ticket.
                ticket.Append("\u001DV\0");

                string textoImprimir = ticket.ToString();
                // Falls back to a default printer name when none has been saved.
                string nombreImpresora = Preferences.Get("NombreImpresora", "BlueTooth Printer");

                bool todoOk = await ImpresoraBluetoothService.ImprimirFacturaESC_POSAsync(textoImprimir, nombreImpresora);
                if (todoOk)
                {
                    EstadoGlobalService.Notificar("✅ QR impreso correctamente", "success");
                }
                else
                {
                    EstadoGlobalService.Notificar("❌ No se pudo imprimir el QR", "error");
                }

                // The QR dialog opens after a print attempt whether the print succeeded or failed.
                tituloDialogoQR = $"Código QR Mesa";
                textoDialogoQR = "Código QR generado para la mesa " + MesaNumero;
                textoBotonQR = "Entendido";

                mostrarDialogoCodigoQR = true;
                StateHasChanged();
            }
            else
            {
                // A failed QR generation shows the service's error message and opens no dialog.
                EstadoGlobalService.Notificar("❌ Error al generar código QR: " + resultado.MensajeError, "error");
            }
        }

        // Alinear texto en la impresora
        private void AlinearTexto(StringBuilder sb, bool usar80mm, bool centrar)
        {
            // Only the 80 mm layout honours centrar. The 58 mm layout always gets the same
            // sequence as a non-centred 80 mm line.
            if (usar80mm)
                sb.Append(centrar ? "\u001Ba\u0001" : "\u001Ba\0");
            else
                sb.Append("\u001Ba\0");
        }
        private void CerrarDialogoCodigoQR()
        {
            mostrarDialogoCodigoQR = false;
            StateHasChanged();
        }

        /// <summary>
        /// Empties the pending QR lines and hides their dialog; this method does not move those
        /// lines into pedido.
        /// </summary>
        private async Task AceptarPedidoDesdeQR()
        {
            lineasDesdeQR.Clear();
            mostrarDialogoQR = false;

            await InvokeAsync(StateHasChanged);
        }
        // Aplica un nuevo grupo de cocina a la línea seleccionada
        private void AplicarOrden(int nuevoGrupoCocina)
        {
            // -1 means no line is selected.
            if (LineaSeleccionada == -1)
            {
                EstadoGlobalService.Notificar("⚠️ No hay ninguna línea seleccionada.", "error");
                return;
            }

            var linea = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
            if (linea == null)
            {
                EstadoGlobalService.Notificar("⚠️ No se encontró la línea seleccionada.", "error");
                return;
            }

            // Note lines are skipped here because they take their group from the line they follow,
            // through the loop below.
            if (linea.Tipo == "N")
            {
                EstadoGlobalService.Notificar("⚠️ No se puede cambiar el grupo de cocina de una línea de nota.", "info");
                return;
            }

            // Cambiar el grupo de cocina de la línea seleccionada
            linea.GrupoCocina = (short)nuevoGrupoCocina;

            // Si hay notas debajo, también cambiar su grupo de cocina
            int siguienteLinea = linea.Linea + 1;
            while (siguienteLinea <= pedido.Count)
            {
                var siguiente = pedido.FirstOrDefault(p => p.Linea == siguienteLinea);
                if (siguiente == null || siguiente.Tipo != "N")
                    break;

                siguiente.GrupoCocina = (short)nuevoGrupoCocina;
                siguienteLinea++;
            }

            // Notificar cambio de grupo de cocina
            var nombreGrupo = NombresGrupoCocina.TryGetValue(nuevoGrupoCocina, out var nombre)
                                ? nombre
                                : $"Grupo {nuevoGrupoCocina}";

            EstadoGlobalService.Notificar($"📋 Grupo de cocina cambiado a {nombreGrupo} para \"{linea.Nombre}\"", "success");
            _mostrarMenu = false;
            StateHasChanged();
        }

        private void MarcarEnviaroNoCocina()
        {
            if (LineaSeleccionada == -1)
            {
                EstadoGlobalService.Notificar("Selecciona una línea del pedido primero.", "error");
                return;
            }

            var linea = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
            if (linea == null)
            {
                EstadoGlobalService.Notificar("No se encontró la línea seleccionada.", "error");
                return;
            }

            // No permitir cambiar el estado en líneas especiales
            if (linea.Tipo is "S" or "D" or "I")
            {
                EstadoGlobalService.Notificar("No se puede cambiar el envío de líneas de subtotal/descuento/incremento.", "info");
                return;
            }

            // Cambiar el estado
            linea.EsperaCocina = (short)(linea.EsperaCocina == 1 ? 0 : 1);

            // This text is used only in the log entry; the user sees the message built below.
            string estado = linea.EsperaCocina == 1 ? "❌ NO ENVIAR" : "✅ ENVIAR";
            string mensaje = linea.EsperaCocina == 1
                ? $"⏸️ \"{linea.Nombre}\" marcado como NO enviar a cocina."
                : $"▶️ \"{linea.Nombre}\" marcado para enviar a cocina.";

            EstadoGlobalService.Notificar(mensaje, "success");

            Logger.LogInformation(
                            "🔁 (MarcarEnviaroNoCocina) Mesa:{Mesa} Camarero:{Cajero} L{Linea} [{Codigo}] \"{Nombre}\" Tipo:{Tipo} EsperaCocina:{Estado}",
                            MesaNumero,
                            EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                            linea.Linea, linea.CodigoProducto, linea.Nombre, linea.Tipo, estado
                        );

            // Closes the line menu after the change, as AplicarOrden does.
            _mostrarMenu = false;
            StateHasChanged();
        }
    }
}
