/*
 * Keeps the pending edits list productosAgregados in line with the order lines in pedido. It
 * builds three kinds of entries: positive, negative and zero-quantity kitchen markers. It also
 * checks associated-price units before a send, leaves the table, gates invoice printing and picks
 * the price level. Dialogs are driven by boolean fields, with StateHasChanged called afterwards so
 * the component rerenders. The cancellation reason is awaited through a TaskCompletionSource:
 * PedirMotivoAnulacionAsync hands out the task, and the selection or cancel handler completes it.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.Extensions.Logging;
using PrivoLor.Services;

namespace PrivoLor.Components.Pages
{
    public partial class Total : BaseComponentWithReintento
    {
        #region Métodos Comunes

        /// <summary>
        /// Walks each group that has associated lines in pedido and compares the units sold at
        /// associated price with the allowed count in ventasPorGrupoAsociado. It stops at the first
        /// group that exceeds it, fills the validation dialog and returns false; it returns true
        /// only when every group passes.
        /// </summary>
        private bool ValidarUnidadesVendidasAntesDeEnviar()
        {
            // Runs before the loop because every check below reads ventasPorGrupoAsociado.
            RecalcularVentasPorGrupoAsociado();

            // Distinct makes each group checked once, even when it appears on several associated
            // lines.
            foreach (var grupo in pedido.Where(p => p.EsAsociado).Select(p => p.Grupo).Distinct())
            {
                // Each line's Cantidad is cast to int before summing, so fractional quantities are
                // truncated: lines of 1.5 and 2 count as 3, not 3.5.
                int cantidadAsociados = pedido.Where(p => p.Grupo == grupo && p.EsAsociado).Sum(p => (int)p.Cantidad);
                int ventasGrupoAsociado = 0;

                // A group with no entry in the dictionary keeps 0 allowed units, so any associated
                // unit in that group fails the check.
                if (ventasPorGrupoAsociado.ContainsKey(grupo))
                {
                    ventasGrupoAsociado = ventasPorGrupoAsociado[grupo];
                }

                if (cantidadAsociados > ventasGrupoAsociado)
                {
                    // The number of associated units the user must delete: 3 associated units
                    // against 2 principal products gives restar 1.
                    int restar = cantidadAsociados - ventasGrupoAsociado;

                    tituloDialogoValidacion = "Productos Asociados";

                    textoDialogoValidacion = $"Hay {cantidadAsociados} unidades vendidas con precio especial, pero solo hay {ventasGrupoAsociado} productos principales que permiten este descuento. Borre {restar} producto/s asociado/s para poder enviar la comanda.";

                    textoBotonValidacion = "Entendido";
                    // Raising the flag and rerendering shows the dialog; returning false tells the
                    // caller not to send.
                    _mostrarDialogoValidacionUnidades = true;
                    StateHasChanged();
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Only hides the validation dialog; the order and productosAgregados stay as they were.
        /// </summary>
        private void CerrarDialogoValidacionUnidades()
        {
            _mostrarDialogoValidacionUnidades = false;
            StateHasChanged();
        }

        /// <summary>
        /// Frees the table through the retry wrapper, then navigates. A SalonActivo of 0 goes to
        /// /listamesas with the table number; any other value goes to /salones.
        /// </summary>
        private async Task AbandonarYSalirDeMesa()
        {
            // The dialog is hidden before the await, so it is not left open while the table is
            // being freed.
            _mostrarDialogoValidacionUnidades = false;
            await EjecutarConReintento(() => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv),
                operacionNombre: "AbandonarYSalirDeMesa");

            if (EstadoGlobalService.SalonActivo == 0)
            {
                // Si salonActivo es 0, vamos a la mesa específica
                NavigationManager.NavigateTo($"/listamesas/{MesaNumero}", forceLoad: false);
            }
            else
            {
                // Si salonActivo no es 0, vamos a la lista de salones
                NavigationManager.NavigateTo("/salones", forceLoad: false);
            }
        }


        /// <summary>
        /// Applies a quantity change for one line to productosAgregados. Peso 1 products get their
        /// old entries for the line replaced by a single entry carrying the full quantity. Other
        /// products add cantidadCambio onto the existing entry with the same code and line, or
        /// start a new entry.
        /// </summary>
        private void AgregarOActualizarProductoEnLista(PedidoDTO productoSeleccionado, double cantidadCambio)
        {

            // For Peso 1, cantidadCambio only selects the sign; the amount itself is taken from
            // productoSeleccionado.Cantidad.
            if (productoSeleccionado.Peso == 1)
            {
                    // Both branches first drop every entry with this line and code, so at most one
                    // entry per line and code remains.
                    if (cantidadCambio < 0)
                    {
                        //  Eliminar todas las entradas existentes de este producto
                        productosAgregados.RemoveAll(p => p.Linea == productoSeleccionado.Linea && p.CodigoProducto == productoSeleccionado.CodigoProducto);

                        // Quitar productos de la lista de productos agregados con cantidad cero
                        double cantidadNegativa = Math.Round(productoSeleccionado.Cantidad, 3);

                        // A quantity that rounds to zero adds nothing; the RemoveAll above has
                        // already cleared the previous entry.
                        if (cantidadNegativa == 0)
                        {
                            return;
                        }

                        // The negative entry negates the rounded quantity and recomputes the
                        // amount from it, rounded to cents. For example, Cantidad 0.75 at 12.00
                        // gives Cantidad -0.75 and ImporteLinea -9.00. LineaOriginal points back
                        // to the reduced line, and the current cancellation reason is attached.
                        var productoNegativo = new PedidoDTO()
                        {
                            CodigoProducto = productoSeleccionado.CodigoProducto,
                            Cantidad = -cantidadNegativa,
                            Nombre = productoSeleccionado.Nombre,
                            PrecioUnitario = productoSeleccionado.PrecioUnitario,
                            ImporteLinea = Math.Round(-cantidadNegativa * productoSeleccionado.PrecioUnitario, 2),
                            Linea = productoSeleccionado.Linea,
                            PrecioNivel = productoSeleccionado.PrecioNivel,
                            Tipo = productoSeleccionado.Tipo,
                            TipMenu = productoSeleccionado.TipMenu,
                            CodigoMenuPadre = productoSeleccionado.CodigoMenuPadre,
                            Peso = productoSeleccionado.Peso,
                            Grupo = productoSeleccionado.Grupo,
                            GrupoAsociado = productoSeleccionado.GrupoAsociado,
                            EsAsociado = productoSeleccionado.EsAsociado,
                            PrecioReal = productoSeleccionado.PrecioReal,
                            NrMesa = MesaNumero,
                            NrTienda = productoSeleccionado.NrTienda,
                            TipoIVA = productoSeleccionado.TipoIVA,
                            Cocina = productoSeleccionado.Cocina,
                            Articulo2 = productoSeleccionado.Articulo2,
                            Camarero = EstadoGlobalService.CamareroActual!.Cajero,
                            Tamano = productoSeleccionado.Tamano,     
                            GrupoCocina = productoSeleccionado.GrupoCocina,
                            LineaNegativa = DebeTratarComoFacturaImpresa,
                            LineaOriginal = productoSeleccionado.Linea,
                            EsperaCocina = productoSeleccionado.EsperaCocina,
                            TipoDevolucion = string.Empty,
                            ReemplazoPendiente = false,
                            MotivoAnulacion = _motivoAnulacionActualTexto
                        };
                        //  Agregar una única entrada negativa
                        productosAgregados.Add(productoNegativo);
                    }
                    else
                    {
                        //  Eliminar todas las entradas existentes de este producto
                        productosAgregados.RemoveAll(p => p.Linea == productoSeleccionado.Linea && p.CodigoProducto == productoSeleccionado.CodigoProducto);


                        // Quitar productos de la lista de productos agregados con cantidad cero
                        if (Math.Round(productoSeleccionado.Cantidad, 3) == 0)
                        {
                            // Zero quantity leaves the line with no entry at all.
                            return;
                        }
                     
                        //  Agregar una única entrada positiva
                        var productoPositivo = new PedidoDTO()
                        {
                            CodigoProducto = productoSeleccionado.CodigoProducto,
                            Cantidad = Math.Round(productoSeleccionado.Cantidad, 3),
                            Nombre = productoSeleccionado.Nombre,
                            PrecioUnitario = productoSeleccionado.PrecioUnitario,
                            ImporteLinea = Math.Round(productoSeleccionado.ImporteLinea, 2),
                            Linea = productoSeleccionado.Linea,
                            PrecioNivel = productoSeleccionado.PrecioNivel,
                            Tipo = productoSeleccionado.Tipo,
                            TipMenu = productoSeleccionado.TipMenu,
                            CodigoMenuPadre = productoSeleccionado.CodigoMenuPadre,
                            Peso = productoSeleccionado.Peso,
                            Grupo = productoSeleccionado.Grupo,
                            GrupoAsociado = productoSeleccionado.GrupoAsociado,
                            EsAsociado = productoSeleccionado.EsAsociado,
                            PrecioReal = productoSeleccionado.PrecioReal,
                            NrMesa = MesaNumero,
                            NrTienda = productoSeleccionado.NrTienda,
                            TipoIVA = productoSeleccionado.TipoIVA,
                            Cocina = productoSeleccionado.Cocina,
                            Articulo2 = productoSeleccionado.Articulo2,
                            Camarero = EstadoGlobalService.CamareroActual!.Cajero,
                            Tamano = productoSeleccionado.Tamano,
                            GrupoCocina = productoSeleccionado.GrupoCocina,
                            LineaNegativa = DebeTratarComoFacturaImpresa,
                            LineaOriginal = 0,
                            EsperaCocina = productoSeleccionado.EsperaCocina,
                            TipoDevolucion = string.Empty,
                            ReemplazoPendiente = true
                        };

                        // Exactly one positive entry now stands for this line and code.
                        productosAgregados.Add(productoPositivo);
                    }

                    // Peso 1 products never reach the accumulation path below.
                    return;
                }
            

                // The match is on both product code and line, so the same product on two lines
                // keeps two separate entries. A kitchen marker (EsperaCocina 2) is left apart, so
                // edits never accumulate on it.
                var existing = productosAgregados.FirstOrDefault(p => p.CodigoProducto == productoSeleccionado.CodigoProducto && p.Linea == productoSeleccionado.Linea && p.EsperaCocina != 2);

            // An existing entry absorbs the change instead of a second entry being added for the
            // same line.
            if (existing != null)
            {

                // Example: an existing 2 with a change of -1 at 3.50 gives Cantidad 1 and
                // ImporteLinea 3.50. The amount is recomputed from the rounded quantity and the
                // current unit price, without rounding.
                double nuevaCantidad = existing.Cantidad + cantidadCambio;
                existing.Cantidad = Math.Round(nuevaCantidad, 3); // Usar Math.Round para precisión
                // The unit price is overwritten, so the amount always follows the latest price
                // given for the line.
                existing.PrecioUnitario = productoSeleccionado.PrecioUnitario; // Asegura que el precio unitario está actualizado
                existing.ImporteLinea = existing.Cantidad * existing.PrecioUnitario;

                // An entry that comes back to zero is removed, so +1 followed by -1 leaves no
                // entry in the list.
                if (Math.Round(existing.Cantidad, 3) == 0)
                {
                    productosAgregados.Remove(existing);
                }
                return;
            }
            else
            {
                // New entry path: the sign of the change decides whether this is a return and what
                // metadata it carries.
                bool esNegativo = cantidadCambio < 0;                              
                bool esProductoEspecial = productoSeleccionado.Tipo is "D" or "I" or "S";

                bool activadoHistorico = EstadoGlobalService.Configuracion.EstaActivo("HistoricoDevoluciones");
                // True only for a negative change of a non-special product when either condition
                // holds. One is that HistoricoDevoluciones is active. The other is that
                // TieneVerifactu is set, EsTbai is not, and ImprimirNotaCobroProforma is active.
                bool guardarEnNotaCobroEnCocina = esNegativo && !esProductoEspecial && (activadoHistorico || (EstadoGlobalService.Configuracion.TieneVerifactu && 
                                                                                                              !EstadoGlobalService.Configuracion.EsTbai &&
                                                                                                              EstadoGlobalService.Configuracion.EstaActivo("ImprimirNotaCobroProforma")));

                // 🔍 Decidir FacImpresa o EnviadoCocina o vacio
                string tipoDevolucion = esNegativo && !esProductoEspecial && guardarEnNotaCobroEnCocina
                    ? (DebeTratarComoFacturaImpresa ? "FacImpresa" : "EnviadoCocina")
                    : string.Empty;

                // Si no existe, se crea una nueva línea

                var nuevoPedido = new PedidoDTO
                {
                    CodigoProducto = productoSeleccionado.CodigoProducto,
                    Cantidad = Math.Round(cantidadCambio, 3),
                    Nombre = productoSeleccionado.Nombre,
                    PrecioUnitario = productoSeleccionado.PrecioUnitario,
                    ImporteLinea = cantidadCambio * productoSeleccionado.PrecioUnitario,
                    Linea = productoSeleccionado.Linea,
                    PrecioNivel = productoSeleccionado.PrecioNivel,
                    Tipo = productoSeleccionado.Tipo,
                    TipMenu = productoSeleccionado.TipMenu,
                    CodigoMenuPadre = productoSeleccionado.CodigoMenuPadre,
                    Peso = productoSeleccionado.Peso,
                    Grupo = productoSeleccionado.Grupo,
                    GrupoAsociado = productoSeleccionado.GrupoAsociado,
                    EsAsociado = productoSeleccionado.EsAsociado,
                    PrecioReal = productoSeleccionado.PrecioReal,
                    NrMesa = MesaNumero,
                    NrTienda = productoSeleccionado.NrTienda,
                    TipoIVA = productoSeleccionado.TipoIVA,
                    Cocina = productoSeleccionado.Cocina,
                    Articulo2 = productoSeleccionado.Articulo2,
                    Camarero = EstadoGlobalService.CamareroActual!.Cajero,
                    Tamano = productoSeleccionado.Tamano,
                    GrupoCocina = productoSeleccionado.GrupoCocina,
                    LineaNegativa = DebeTratarComoFacturaImpresa,
                    LineaOriginal = cantidadCambio < 0 ? productoSeleccionado.Linea : 0,
                    EsperaCocina = productoSeleccionado.EsperaCocina,
                    TipoDevolucion = tipoDevolucion,
                    MotivoAnulacion = esNegativo ? _motivoAnulacionActualTexto : string.Empty
                };

                // A change that rounds to zero is dropped, e.g. 0.0004. Cantidad is stored rounded
                // to three decimals, while ImporteLinea uses the unrounded change.
                if (Math.Round(nuevoPedido.Cantidad, 3) != 0)
                {
                    productosAgregados.Add(nuevoPedido);
                }
            }
        }


        /// <summary>
        /// Gates invoice printing. It closes the menu, refuses a total that rounds to zero cents
        /// and runs the shared validation. On success it only raises the confirmation dialog flags;
        /// no printing happens in this method.
        /// </summary>
        private async Task ImprimirFacturaDinamica()
        {
            // The menu is closed before any check, so it is also closed when printing is refused.
            EstadoGlobalService.CerrarMenu();

            // ✅ No permitir imprimir factura si el total es 0
            if (Math.Round(TotalPedidoFinal, 2) == 0)
            {
                // The comparison is on the total rounded to cents, so 0.004 is refused while 0.005
                // rounds to 0.01 and passes.
                Logger.LogWarning("⛔(Factura_Bloqueada_TotalCero) Mesa:{Mesa}", MesaNumero);
                EstadoGlobalService.Notificar("No se puede imprimir una factura con importe 0.", "info");
                return;
            }

            // Validar primero
            var valido = await FuncionesComunesHelper.ValidarAntesDeImprimirAsync(
                "Factura", MesaNumero, localyTpv, EstadoGlobalService, NavigationManager,
                MesaServicio, IdentificadorService, InicioService);

            // The validation result is logged before it is acted on, so refused attempts also
            // leave a trace.
            Logger.LogInformation("🧾(Factura_Validacion_Dinamica) Mesa:{Mesa} Valido:{Valido}",
                MesaNumero, valido);

            // A failed validation returns silently here.
            if (!valido)
            {
                Logger.LogWarning("⛔(Factura_Bloqueada_Dinamica) Mesa:{Mesa} motivo:'Validación no superada'",
                    MesaNumero);
                return;
            }

            // Mostrar confirmación
            textoDialogoFactura = $"¿Deseas imprimir la factura para la mesa {MesaNumero}?";
            // Both the visibility flag and the waiting flag are set together; the dialog's answer
            // is handled outside this method.
            textoBotonAceptarFactura = "Imprimir";
            mostrarDialogoConfirmacionFactura = true;
            esperandoConfirmacionFactura = true;

            Logger.LogInformation("🧾(Factura_Confirmacion_Mostrar_Dinamica) Mesa:{Mesa} Mostrar:{Mostrar}",
                MesaNumero, mostrarDialogoConfirmacionFactura);
        }

        //mediante boton
        private void MarcarParaEnviar(int linea)
        {
            // The line is looked up in pedido, not in productosAgregados; an unknown line number
            // is ignored without a message.
            var productoSeleccionado = pedido.FirstOrDefault(p => p.Linea == linea);
            if (productoSeleccionado == null)
            {
                return; 
            }

            // Only lines with EsperaCocina 1 can be marked. A line with any other value, including
            // 0 set by an earlier call, gets the "already marked" notice.
            if (productoSeleccionado.EsperaCocina != 1)
            {
                EstadoGlobalService.Notificar("Esta línea ya está marcada para enviar.", "info");
                return;
            }

            // Earlier zero-quantity, zero-amount entries for this line and code are removed first,
            // so at most one marker per line stays in the list.
            productosAgregados.RemoveAll(p => p.Linea == linea && p.Cantidad == 0 && p.ImporteLinea == 0 && p.CodigoProducto == productoSeleccionado.CodigoProducto);

            // The marker has Cantidad 0, ImporteLinea 0 and EsperaCocina 2, so it flags the line
            // for the kitchen without changing the line's quantity or the bill total.
            var pedidoMarcado = new PedidoDTO
            {
                Linea = productoSeleccionado.Linea,
                CodigoProducto = productoSeleccionado.CodigoProducto,
                Nombre = productoSeleccionado.Nombre,
                Tipo = productoSeleccionado.Tipo,

                Grupo = productoSeleccionado.Grupo,
                GrupoAsociado = productoSeleccionado.GrupoAsociado,
                EsAsociado = productoSeleccionado.EsAsociado,

                PrecioNivel = productoSeleccionado.PrecioNivel,
                PrecioUnitario = productoSeleccionado.PrecioUnitario,
                ImporteLinea = 0,

                Cantidad = 0,
                NrMesa = MesaNumero,
                NrTienda = productoSeleccionado.NrTienda,
                Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                TipoIVA = productoSeleccionado.TipoIVA,

                Cocina = productoSeleccionado.Cocina,
                GrupoCocina = productoSeleccionado.GrupoCocina,
                Tamano = productoSeleccionado.Tamano,
                EsperaCocina = 2,
                Servido = productoSeleccionado.Servido
            };

       

            // Camarero in the marker falls back to 0 when there is no current waiter. The quantity
            // builders above instead dereference CamareroActual with the null-forgiving operator.
            productosAgregados.Add(pedidoMarcado);

            // Setting the order line to 0 makes a repeat call hit the check above and be refused.
            productoSeleccionado.EsperaCocina = 0;

            EstadoGlobalService.Notificar("Producto marcado para enviar a cocina.", "success");

            // Closes the popover before rerendering so the updated line is shown without it.
            CerrarPopover();
            
            StateHasChanged();

        }

        /// <summary>
        /// Starts a cancellation-reason request. It creates a fresh TaskCompletionSource, shows the
        /// dialog and returns the task. The task completes with the chosen reason, or with null if
        /// the user cancels.
        /// </summary>
        private Task<string?> PedirMotivoAnulacionAsync()
        {
            _tcsMotivoAnulacion = new TaskCompletionSource<string?>();
            _mostrarDialogoMotivoAnulacion = true;
            // The rerender is queued through InvokeAsync and not awaited, so the caller gets the
            // pending task at once.
            _ = InvokeAsync(StateHasChanged);
            return _tcsMotivoAnulacion.Task;
        }

        private Task OnMotivoAnulacionSeleccionadoAsync(string motivo)
        {
            // Hides the dialog before completing the task, so code resuming after the await sees
            // it closed.
            _mostrarDialogoMotivoAnulacion = false;
            // The null-conditional TrySetResult makes a call with no pending request, or a
            // repeated one, do nothing. Clearing the field ends the request.
            _tcsMotivoAnulacion?.TrySetResult(motivo);
            _tcsMotivoAnulacion = null;
            return InvokeAsync(StateHasChanged);
        }

        private Task OnCancelarMotivoAnulacionAsync()
        {
            // Mirrors the selection handler, but completes with null, which is how the awaiting
            // code learns the user cancelled.
            _mostrarDialogoMotivoAnulacion = false;
            _tcsMotivoAnulacion?.TrySetResult(null);
            _tcsMotivoAnulacion = null;
            return InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Chooses NivelSeleccionado by priority. The order is the table's client, the table, its
        /// room, the current waiter, then the first general parameter, with 1 as the fallback. Only
        /// levels 1 to 4 are accepted; anything else passes to the next source.
        /// </summary>
        private async Task EstablecerNivelPorPrioridad()
        {
            // 1) Intentamos leer datos de la mesa y el cliente usando el método con reintento
            var clienteCodigoDB = await CargarConReintento(() =>
                MesaServicio.ObtenerClienteMesaAsync(MesaNumero, localyTpv.Local), operacionNombre: "EstablecerNivelPorPrioridad");

            // 2) Si hay cliente en la mesa, intentamos su nivel
            if (clienteCodigoDB > 0)
            {
                // Si el cliente local es distinto del código leído en DB, lo buscamos
                if (clienteSeleccionado.Cliente != clienteCodigoDB)
                {
                     // A client missing from the cached list gives an empty one, whose level
                     // 0 makes the check below fall through to the table.
                     clienteSeleccionado = EstadoGlobalService.Clientes.FirstOrDefault(c => c.Cliente == clienteCodigoDB) ?? new();
                }

                // Si el cliente existe y tiene un nivel de precio entre 1..4, lo usamos
                if (clienteSeleccionado?.NivPrecio is >= 1 and <= 4)
                {
                    // A client with a valid level wins even when the table or room also has one.
                    NivelSeleccionado = clienteSeleccionado.NivPrecio;
                    return;
                }
            }


            // 3) Si no hay cliente o su NivPrecio no es válido, chequeamos la DIRECCION de la mesa (1..4)
            if (mesaSeleccionada?.NivPrecio is >= 1 and <= 4)
            {
                // Reached when there is no client on the table, or when the client's level is
                // outside 1 to 4.
                NivelSeleccionado = mesaSeleccionada.NivPrecio;
                return;
            }

            // 4) Si no se pudo, chequeamos el PRECIOS del salón

            var salon = EstadoGlobalService.Salones.FirstOrDefault(s => s.NrSalon == mesaSeleccionada?.NrSalon);

            // The room is found by the table's NrSalon; a room missing from the list simply skips
            // this step.
            if (salon?.NivPrecio is >= 1 and <= 4)
            {
                NivelSeleccionado = salon.NivPrecio;
                return;
            }

            // 5) Si no se pudo, chequeamos el PRECIOS del camarero

            if (EstadoGlobalService.CamareroActual?.NivPrecio is >= 1 and <= 4)
            {
                // The waiter's level is used only when table, client and room gave nothing usable.
                NivelSeleccionado = EstadoGlobalService.CamareroActual.NivPrecio;
                return;
            }

            // 6) Si llegamos aquí, probamos el parámetro general
            var parametro = EstadoGlobalService.Parametros.FirstOrDefault();
            // EmpTarifa is accepted only from 1 to 3 and shifted by one, so EmpTarifa 2 gives
            // level 3. A value of 0 or anything outside 1 to 3 falls through to level 1.
            if (parametro?.EmpTarifa is >= 1 and <= 3)
            {
                // EmpTarifa + 1 => 1..4
                NivelSeleccionado = parametro.EmpTarifa + 1;
                return;
            }

            // 7) Si tampoco, por defecto Nivel 1
            NivelSeleccionado = 1;
        }

        #endregion
    }

}
