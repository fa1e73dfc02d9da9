/*
 * Removes the selected line from a table's order, or, on a printed invoice, cancels one unit of it
 * with a negative line. EliminarProducto finds the line in pedido by LineaSeleccionada and runs
 * permission, pending-replacement, served-state and printed-invoice checks; a failing check
 * notifies the user and returns. Subtotal, discount and increment lines are removed as linked
 * pairs and mirrored in productosAgregados. Other lines may need a cancellation reason, return
 * stock and undo an extra's surcharge, then get a negative line or are reduced or removed. The
 * Precio3 counters are clamped before and after, and percentage lines are recalculated at the end.
 */
using Maitre7Shared.Models.DTOs;
using MudBlazor;
using PrivoLor.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace PrivoLor.Components.Pages
{
    public partial class Total : BaseComponentWithReintento
    {
        private async Task EliminarProducto()
        {
            Logger.LogInformation("🗑️(Del_Click) Mesa:{Mesa} LineaSel:{LineaSel}", MesaNumero, LineaSeleccionada);

            // The line is looked up by its Linea number, not by list position. When nothing
            // matches, including a LineaSeleccionada of -1 left by an earlier removal, the method
            // logs and returns without touching any list.
            var productoSeleccionado = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
            if (productoSeleccionado == null)
            {
                Logger.LogWarning("⛔(Del_SinSeleccion) Mesa:{Mesa} LineaSel:{LineaSel}", MesaNumero, LineaSeleccionada);
                return;
            }

            // ⛔ bloqueo cocina
            if (!PuedeDecrementarIncrementoLocal(productoSeleccionado) &&
                !EstadoGlobalService.TienePermiso("AnularPedidoCocina"))
            {
                // Reached only when PuedeDecrementarIncrementoLocal returns false for this line
                // and the user also lacks AnularPedidoCocina; either one passing lets the removal
                // go on to the next check.
                Logger.LogWarning("⛔(Del_Bloq_SinPermisoCocina) Mesa:{Mesa} L{Linea} [{Codigo}]", MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto);
                EstadoGlobalService.Notificar("No tienes permiso para eliminar productos enviados a cocina.", "error");
                return;
            }

            // ⛔ bloqueo devoluciones
            if (!EstadoGlobalService.TienePermiso("DevolucionesVentas"))
            {
                // DevolucionesVentas is required for every removal, so a line that passed the
                // kitchen check above can still be blocked here.
                Logger.LogWarning("⛔(Del_Bloq_SinPermisoDevol) Mesa:{Mesa}", MesaNumero);
                EstadoGlobalService.Notificar("No tienes permiso para eliminar productos.", "error");
                return;
            }

            // ⛔ bloqueo: trozo pendiente de servir (peso=1 con ReemplazoPendiente)
            {
                // Scans the pending list, not the selected line. Any weighted line (Peso 1) in
                // productosAgregados still flagged ReemplazoPendiente blocks the removal of
                // whichever line is selected. A null productosAgregados is treated as empty here.
                var trozosPendientes = (productosAgregados ?? new List<PedidoDTO>())
                    .Where(p => p.Peso == 1 && p.ReemplazoPendiente)
                    .Select(p => new { p.Linea, p.Nombre, p.CodigoProducto, p.Cantidad })
                    .ToList();

                if (trozosPendientes.Count > 0)
                {
                    // Every blocking line is logged on its own, but the user gets a single
                    // notification after the loop.
                    foreach (var tp in trozosPendientes)
                    {
                        Logger.LogWarning("⛔(Cancelar_Bloq_EliminarPesoPendiente) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\" Cant:{Cant:0.###}",
                            MesaNumero, tp.Linea, tp.CodigoProducto, tp.Nombre, tp.Cantidad);
                    }
                    EstadoGlobalService.Notificar("Este producto de peso está marcado como ‘Reemplazar’ y pendiente de enviar a cocina. Envíalo a cocina o cancela el reemplazo antes de eliminarlo.", "error");
                    return;
                }
            }

            // INICIO
            Logger.LogInformation("🗑️(Del_Inicio) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\" Tipo:{Tipo} Cant:{Cant:0.###} PU:{PU:0.00} Importe:{Imp:0.00} NrFactura:{NrFac}",
                MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto, productoSeleccionado.Nombre,
                productoSeleccionado.Tipo, productoSeleccionado.Cantidad * -1, productoSeleccionado.PrecioUnitario * -1,
                productoSeleccionado.ImporteLinea * -1, nrFactura);

            // Desmarcar servido
            if (productoSeleccionado.Servido)
            {
                // A served line either blocks the removal, when EsServidoRecientemente returns
                // true, or has its served state reverted through RevertirServidoDeBaseDeDatos. The
                // reversion happens before the printed-invoice and reason checks below, which can
                // still return.
                if (EsServidoRecientemente(productoSeleccionado))
                {
                    Logger.LogWarning("⛔(Del_Bloq_ServidoReciente) Mesa:{Mesa} L{Linea}", MesaNumero, productoSeleccionado.Linea);
                    EstadoGlobalService.Notificar("Este producto ha sido marcado como servido. Desmárcalo primero para poder eliminarlo.", "error");
                    return;
                }
                else
                {
                    Logger.LogInformation("↩️(Del_RevertirServidoDB) Mesa:{Mesa} L{Linea}", MesaNumero, productoSeleccionado.Linea);
                    RevertirServidoDeBaseDeDatos(productoSeleccionado);
                    EstadoGlobalService.Notificar("Producto desmarcado como servido para permitir la eliminación.", "info");
                }
            }

            // Control factura impresa por cantidad eliminable
            if (DebeTratarComoFacturaImpresa)
            {
                // Linea and CodigoProducto together identify the original line and its
                // cancellations in the sums below.
                int linea = productoSeleccionado.Linea;
                double codigo = productoSeleccionado.CodigoProducto;

                // On a printed invoice, lines are never deleted; they are cancelled with negative
                // lines that point back through LineaOriginal. For example, an original quantity
                // of 3 with 2 negatives already sent and 1 still pending in productosAgregados
                // gives 3 eliminated, so the check below blocks it.
                var cantidadOriginal = pedido
                    .Where(p => !p.LineaNegativa && p.CodigoProducto == codigo && p.Linea == linea)
                    .Sum(p => Math.Abs(p.Cantidad));

                var cantidadEliminadaVisible = productosAgregados
                    .Where(p => p.LineaNegativa && p.CodigoProducto == codigo && p.LineaOriginal == linea)
                    .Sum(p => Math.Abs(p.Cantidad));

                // Each pending cancellation is also a negative line in pedido, so the pending
                // quantity is taken off pedido's negatives. This keeps a cancellation that sits in
                // both lists from being counted twice, while the sent ones still count.
                var cantidadEliminadaOculta = pedido
                    .Where(p => p.LineaNegativa && p.CodigoProducto == codigo && p.LineaOriginal == linea)
                    .Sum(p => Math.Abs(p.Cantidad)) - cantidadEliminadaVisible;

                // Adding the two parts gives back the negative quantity recorded in pedido for
                // this line. For example, with 2 negatives in pedido, 1 of them still pending,
                // visible is 1 and oculta is 1, so 2 are counted.
                var cantidadEliminada = cantidadEliminadaVisible + cantidadEliminadaOculta;

                Logger.LogInformation("📏(Del_ControlFactura) Mesa:{Mesa} L{Linea} Cod:{Codigo} Orig:{Orig} Eliminadas:{Elim}", MesaNumero, linea, codigo, cantidadOriginal, cantidadEliminada);

                // On a printed invoice, subtotal, discount and increment lines are rejected before
                // the quantity check. As a result, the S and D/I cases further down only run when
                // the invoice is not treated as printed.
                if (productoSeleccionado.Tipo == "S" || productoSeleccionado.Tipo == "D" || productoSeleccionado.Tipo == "I")
                {
                    Logger.LogWarning("⛔(Del_Bloq_TipoEnFactura) Mesa:{Mesa} L{Linea} Tipo:{Tipo}", MesaNumero, linea, productoSeleccionado.Tipo);
                    EstadoGlobalService.Notificar("No se puede eliminar un descuento o incremento de una factura impresa. Si no desea descuento debe cobrarla y realizar una devolución. Disculpe las molestaias", "error");
                    return;
                }

                // One unit is cancelled per call. For example, an original quantity of 2 with 1
                // already cancelled passes and gets a second negative line below; with 2 cancelled
                // it stops here.
                if (cantidadEliminada >= cantidadOriginal)
                {
                    Logger.LogWarning("⛔(Del_Bloq_YaEliminado) Mesa:{Mesa} L{Linea} Cod:{Codigo}", MesaNumero, linea, codigo);
                    EstadoGlobalService.Notificar("Este producto ya ha sido completamente eliminado.", "error");
                    return;
                }
            }

            // Ajuste cupos Precio3 previo
            Logger.LogDebug("🔧(Del_AjusteCupos_Precio3) Mesa:{Mesa}", MesaNumero);
            // Clamps each Precio3 counter to the sales count of the same associated group; keys
            // missing from ventasPorGrupoAsociado keep their value. For example, 5 units at
            // Precio3 against 3 group sales becomes 3. The keys are copied to a list first so the
            // loop walks a snapshot while the dictionary is written.
            foreach (var key in unidadesVendidasConPrecio3.Keys.ToList())
            {
                if (ventasPorGrupoAsociado.ContainsKey(key))
                {
                    unidadesVendidasConPrecio3[key] = Math.Min(unidadesVendidasConPrecio3[key], ventasPorGrupoAsociado[key]);
                }
            }

            // CASO subtotal
            if (productoSeleccionado.Tipo == "S")
            {
                Logger.LogInformation("🧮(Del_Subtotal) Mesa:{Mesa} L{Linea}", MesaNumero, productoSeleccionado.Linea);

                // A subtotal cannot be removed while the selected client carries a nonzero
                // discount or the table a nonzero increment.
                if (clienteSeleccionado.Descuento != 0)
                {
                    Logger.LogWarning("⛔(Del_Subtotal_Bloq_DescCliente) Mesa:{Mesa}", MesaNumero);
                    EstadoGlobalService.Notificar("No puedes eliminar el subtotal porque el cliente tiene un descuento aplicado automáticamente.", "error");
                    return;
                }

                if (mesaSeleccionada.Incremento != 0)
                {
                    Logger.LogWarning("⛔(Del_Subtotal_Bloq_IncMesa) Mesa:{Mesa}", MesaNumero);
                    EstadoGlobalService.Notificar("No puedes eliminar el subtotal porque la mesa tiene un incremento aplicado automáticamente.", "error");
                    return;
                }

                var siguienteTipo = pedido.FirstOrDefault(p => p.Linea == productoSeleccionado.Linea + 1 && (p.Tipo == "D" || p.Tipo == "I"));
                pedido.Remove(productoSeleccionado);
                // productosAgregados acts as a toggle for subtotal lines. With no pending S entry,
                // a cancellation entry with quantity -1 is queued; if an S entry is already
                // pending, all S entries are dropped instead and nothing new is queued.
                if (!productosAgregados.Any(p => p.Tipo == "S"))
                {
                    // Unlike the printed-invoice negative line further down, this entry copies
                    // only identity, price and waiter fields, and sets ImporteLinea to the unit
                    // price.
                    productosAgregados.Add(new PedidoDTO
                    {
                        CodigoProducto = productoSeleccionado.CodigoProducto,
                        Cantidad = -1,
                        Nombre = productoSeleccionado.Nombre,
                        PrecioUnitario = productoSeleccionado.PrecioUnitario,
                        ImporteLinea = productoSeleccionado.PrecioUnitario,
                        Linea = productoSeleccionado.Linea,
                        Tipo = productoSeleccionado.Tipo,
                        NrMesa = MesaNumero,
                        NrTienda = productoSeleccionado.NrTienda,
                        Camarero = productoSeleccionado.Camarero
                    });
                }
                else
                {
                    productosAgregados.RemoveAll(p => p.Tipo == "S");
                }

                if (siguienteTipo != null)
                {
                    pedido.Remove(siguienteTipo);
                    if (!productosAgregados.Any(p => p.Tipo == "D" || p.Tipo == "I"))
                    {
                        productosAgregados.Add(new PedidoDTO
                        {
                            CodigoProducto = siguienteTipo.CodigoProducto,
                            Cantidad = -1,
                            Nombre = siguienteTipo.Nombre,
                            PrecioUnitario = siguienteTipo.PrecioUnitario,
                            ImporteLinea = siguienteTipo.PrecioUnitario,
                            Linea = siguienteTipo.Linea,
                            Tipo = siguienteTipo.Tipo,
                            NrMesa = MesaNumero,
                            NrTienda = siguienteTipo.NrTienda,
                            Camarero = siguienteTipo.Camarero
                        });
                    }
                    else
                    {
                        productosAgregados.RemoveAll(p => p.Tipo == "D" || p.Tipo == "I");
                    }
                }

                Logger.LogInformation("✅(Del_Subtotal_OK) Mesa:{Mesa}", MesaNumero);
                // Clears the selection and re-renders. This case returns before the stock, reason,
                // counter and recalculation steps further down.
                LineaSeleccionada = -1;
                StateHasChanged();
                return;
            }

            // CASO descuento/incremento
            if (productoSeleccionado.Tipo == "D" || productoSeleccionado.Tipo == "I")
            {
                Logger.LogInformation("🧮(Del_DescInc) Mesa:{Mesa} L{Linea} Tipo:{Tipo}", MesaNumero, productoSeleccionado.Linea, productoSeleccionado.Tipo);

                // Same client-discount and table-increment guards as for the subtotal case.
                if (clienteSeleccionado.Descuento != 0)
                {
                    Logger.LogWarning("⛔(Del_DescInc_Bloq_DescCliente) Mesa:{Mesa}", MesaNumero);
                    EstadoGlobalService.Notificar("No puedes eliminar el descuento porque el cliente tiene uno asignado automáticamente.", "error");
                    return;
                }

                if (mesaSeleccionada.Incremento != 0)
                {
                    Logger.LogWarning("⛔(Del_DescInc_Bloq_IncMesa) Mesa:{Mesa}", MesaNumero);
                    EstadoGlobalService.Notificar("No puedes eliminar el subtotal porque la mesa tiene un incremento aplicado automáticamente.", "error");
                    return;
                }

                pedido.Remove(productoSeleccionado);
                if (!productosAgregados.Any(p => p.Tipo == "D" || p.Tipo == "I"))
                {
                    productosAgregados.Add(new PedidoDTO
                    {
                        CodigoProducto = productoSeleccionado.CodigoProducto,
                        Cantidad = -1,
                        Nombre = productoSeleccionado.Nombre,
                        PrecioUnitario = productoSeleccionado.PrecioUnitario,
                        ImporteLinea = productoSeleccionado.PrecioUnitario,
                        Linea = productoSeleccionado.Linea,
                        Tipo = productoSeleccionado.Tipo,
                        NrMesa = MesaNumero,
                        NrTienda = productoSeleccionado.NrTienda,
                        Camarero = productoSeleccionado.Camarero
                    });
                }
                else
                {
                    productosAgregados.RemoveAll(p => p.Tipo == "D" || p.Tipo == "I");
                }

                // The subtotal paired with this line is the S line numbered exactly one before it;
                // if present, it is removed and toggled in productosAgregados too.
                var subtotalPrevio = pedido.FirstOrDefault(p => p.Linea == productoSeleccionado.Linea - 1 && p.Tipo == "S");
                if (subtotalPrevio != null)
                {
                    pedido.Remove(subtotalPrevio);
                    if (!productosAgregados.Any(p => p.Tipo == "S"))
                    {
                        productosAgregados.Add(new PedidoDTO
                        {
                            CodigoProducto = subtotalPrevio.CodigoProducto,
                            Cantidad = -1,
                            Nombre = subtotalPrevio.Nombre,
                            PrecioUnitario = subtotalPrevio.PrecioUnitario,
                            ImporteLinea = subtotalPrevio.PrecioUnitario,
                            Linea = subtotalPrevio.Linea,
                            Tipo = subtotalPrevio.Tipo,
                            NrMesa = MesaNumero,
                            NrTienda = subtotalPrevio.NrTienda,
                            Camarero = subtotalPrevio.Camarero
                        });
                    }
                    else
                    {
                        productosAgregados.RemoveAll(p => p.Tipo == "S");
                    }
                }

                Logger.LogInformation("✅(Del_DescInc_OK) Mesa:{Mesa}", MesaNumero);
                // Clears the selection and re-renders; like the subtotal case, this skips the
                // remaining steps.
                LineaSeleccionada = -1;
                StateHasChanged();
                return;
            }

            // Normal / motivo
            if (EstadoGlobalService.Configuracion.TieneVerifactu && !EstadoGlobalService.Configuracion.EsTbai && EstadoGlobalService.Configuracion.EstaActivo("ImprimirNotaCobroProforma"))
            {
                // A cancellation reason is needed only when TieneVerifactu is on, EsTbai is off
                // and ImprimirNotaCobroProforma is active. A configured MotivoAnulacion of 0 means
                // the user picks the reason in a dialog; any other value selects fixed text
                // through MotivoAnulacionHelper.
                if (EstadoGlobalService.Configuracion.MotivoAnulacion == 0)
                {
                    var motivoSeleccionado = await PedirMotivoAnulacionAsync();
                    // An empty or whitespace answer aborts the removal, and no line is changed
                    // from this point on.
                    if (string.IsNullOrWhiteSpace(motivoSeleccionado))
                    {
                        Logger.LogInformation("❌(Del_Cancelado_SinMotivo) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\"", MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto, productoSeleccionado.Nombre);
                        return;
                    }
                    // The trimmed reason is kept in a field so the negative line built below can
                    // carry it. It is cleared again at the end of the method.
                    _motivoAnulacionActualTexto = motivoSeleccionado.Trim();
                    Logger.LogInformation("ℹ️(Del_MotivoSeleccionado_Dialog) Mesa:{Mesa} L{Linea} Motivo:'{Motivo}'", MesaNumero, productoSeleccionado.Linea, _motivoAnulacionActualTexto);
                }
                else
                {
                    _motivoAnulacionActualTexto = MotivoAnulacionHelper.ObtenerTexto(EstadoGlobalService.Configuracion.MotivoAnulacion);
                    Logger.LogInformation("ℹ️(Del_MotivoSeleccionado_Fijo) Mesa:{Mesa} L{Linea} MotivoIdx:{Idx} Motivo:'{Motivo}'",
                        MesaNumero, productoSeleccionado.Linea, EstadoGlobalService.Configuracion.MotivoAnulacion, _motivoAnulacionActualTexto);
                }
            }
            else
            {
                // When no reason is required, the field is reset so a negative line carries an
                // empty MotivoAnulacion.
                _motivoAnulacionActualTexto = string.Empty;
            }

            // Lines with LimiteDia 1 have StockService.DevolverStock awaited for their product
            // code before the order is changed. This runs on both the printed and the normal path.
            if (productoSeleccionado.LimiteDia == 1)
            {
                Logger.LogInformation("↩️(Del_Stock_Devolver) Mesa:{Mesa} L{Linea} [{Codigo}]", MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto);
                await StockService.DevolverStock(productoSeleccionado.CodigoProducto);
            }

            if (productoSeleccionado.Tipo == "Ex")
            {
                var productoPrevio = pedido.OrderByDescending(p => p.Linea).FirstOrDefault(p => p.Linea < productoSeleccionado.Linea && p.Tipo != "Ex");
                if (productoPrevio != null)
                {
                    var precioAntes = productoPrevio.PrecioUnitario;
                    var importeAntes = productoPrevio.ImporteLinea;
                    // Both values are floored at zero. For example, unit price 10.00 and amount
                    // 20.00 with an extra of 1.50 become 8.50 and 18.50; an extra of 25.00 would
                    // leave both at 0.
                    productoPrevio.PrecioUnitario = Math.Max(0, productoPrevio.PrecioUnitario - productoSeleccionado.PrecioReal);
                    productoPrevio.ImporteLinea = Math.Max(0, productoPrevio.ImporteLinea - productoSeleccionado.PrecioReal);
                    Logger.LogInformation("➖(Del_Extra_RestadoPrevio) Mesa:{Mesa} L{LineaPrev} [{CodPrev}] -{Extra:0.00} PU:{PU0:0.00}->{PU1:0.00} Imp:{I0:0.00}->{I1:0.00}",
                        MesaNumero, productoPrevio.Linea, productoPrevio.CodigoProducto, productoSeleccionado.PrecioReal, precioAntes, productoPrevio.PrecioUnitario, importeAntes, productoPrevio.ImporteLinea);
                }
            }

            if (DebeTratarComoFacturaImpresa)
            {
                // A weighted line (Peso 1) is cancelled in full, with a negated quantity and an
                // amount rounded to two decimals; for example, 0.75 at 12.40 gives -0.75 and
                // -9.30. Any other line is cancelled one unit at a time, with -1 and the negated
                // unit price. The new line gets the next free number, or 1 on an empty order.
                // LineaOriginal points back to the original line for the quantity check above.
                var lineaNegativa = new PedidoDTO
                {
                    CodigoProducto = productoSeleccionado.CodigoProducto,
                    Cantidad = productoSeleccionado.Peso == 1 ? Math.Abs(productoSeleccionado.Cantidad) * -1 : -1,
                    Nombre = productoSeleccionado.Nombre,
                    PrecioUnitario = productoSeleccionado.PrecioUnitario,
                    ImporteLinea = productoSeleccionado.Peso == 1 ? Math.Round(productoSeleccionado.PrecioUnitario * Math.Abs(productoSeleccionado.Cantidad) * -1, 2) : -productoSeleccionado.PrecioUnitario,
                    Linea = pedido.Any() ? pedido.Max(p => p.Linea) + 1 : 1,
                    PrecioNivel = productoSeleccionado.PrecioNivel,
                    Tipo = productoSeleccionado.Tipo,
                    TipMenu = productoSeleccionado.TipMenu,
                    CodigoMenuPadre = productoSeleccionado.CodigoMenuPadre,
                    Peso = productoSeleccionado.Peso,
                    Grupo = productoSeleccionado.Grupo,
                    GrupoAsociado = productoSeleccionado.GrupoAsociado,
                    EsAsociado = productoSeleccionado.EsAsociado,
                    PrecioReal = productoSeleccionado.PrecioReal,
                    NrMesa = productoSeleccionado.NrMesa,
                    NrTienda = productoSeleccionado.NrTienda,
                    TipoIVA = productoSeleccionado.TipoIVA,
                    Cocina = productoSeleccionado.Cocina,
                    Articulo2 = productoSeleccionado.Articulo2,
                    Camarero = productoSeleccionado.Camarero,
                    Tamano = productoSeleccionado.Tamano,
                    GrupoCocina = productoSeleccionado.GrupoCocina,
                    LineaNegativa = true,
                    LineaOriginal = productoSeleccionado.Linea,
                    MotivoAnulacion = _motivoAnulacionActualTexto
                };
                // Adding the negative line to pedido makes it count toward the cancelled quantity
                // the next time this line is checked.
                pedido.Add(lineaNegativa);
                // The original line, not the negative one, is passed to
                // AgregarOActualizarProductoEnLista with -1.
                AgregarOActualizarProductoEnLista(productoSeleccionado, -1);
                Logger.LogInformation("🧾(Del_LineaNeg_Anadida) Mesa:{Mesa} L{Linea} Orig:{LOrig} [{Codigo}] Cant:{Cant:0.###} PU:{PU:0.00} Imp:{Imp:0.00}",
                    MesaNumero, lineaNegativa.Linea, lineaNegativa.LineaOriginal, lineaNegativa.CodigoProducto, lineaNegativa.Cantidad, lineaNegativa.PrecioUnitario, lineaNegativa.ImporteLinea);
            }

            if (!DebeTratarComoFacturaImpresa)
            {
                // Without a printed invoice, a weighted line is removed whole, since its quantity
                // is a weight and not a unit count. The selection then moves to the highest
                // remaining Linea below it, or -1 when none is left.
                if (productoSeleccionado.Peso == 1)
                {
                    AgregarOActualizarProductoEnLista(productoSeleccionado, -1);
                    Logger.LogInformation("🗑️(Del_RemoveLinea_Peso) Mesa:{Mesa} L{Linea} [{Codigo}] CantTotal:{Cant:0.###}", MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto, productoSeleccionado.Cantidad);
                    pedido.Remove(productoSeleccionado);

                    var lineaPrevia = pedido.OrderByDescending(p => p.Linea).FirstOrDefault(p => p.Linea < productoSeleccionado.Linea);
                    LineaSeleccionada = lineaPrevia?.Linea ?? -1;
                }
                else if (productoSeleccionado.Cantidad > 1)
                {
                    // Takes one unit off and recomputes the amount from the unit price; for
                    // example, 3 at 2.50 becomes 2 and 5.00. Here
                    // AgregarOActualizarProductoEnLista is called after the line has changed,
                    // whereas the removal branches call it before the line leaves pedido.
                    var cantidadAnterior = productoSeleccionado.Cantidad;
                    var importeAnterior = productoSeleccionado.ImporteLinea;
                    productoSeleccionado.Cantidad--;
                    productoSeleccionado.ImporteLinea = productoSeleccionado.Cantidad * productoSeleccionado.PrecioUnitario;
                    AgregarOActualizarProductoEnLista(productoSeleccionado, -1);
                    Logger.LogInformation("🔽(Del_Qtty--) Mesa:{Mesa} L{Linea} [{Codigo}] Cant:{C0}->{C1} Imp:{I0:0.00}->{I1:0.00}",
                        MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto, cantidadAnterior, productoSeleccionado.Cantidad, importeAnterior, productoSeleccionado.ImporteLinea);
                }
                else
                {
                    // A quantity of 1 or less removes the line, then moves the selection the same
                    // way as for weighted lines.
                    AgregarOActualizarProductoEnLista(productoSeleccionado, -1);
                    pedido.Remove(productoSeleccionado);

                    var lineaPrevia = pedido.OrderByDescending(p => p.Linea).FirstOrDefault(p => p.Linea < productoSeleccionado.Linea);
                    LineaSeleccionada = lineaPrevia?.Linea ?? -1;

                    Logger.LogInformation("🗑️(Del_RemoveLinea) Mesa:{Mesa} L{Linea} [{Codigo}]", MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto);
                }
            }

            // Ajuste cupos final
            Logger.LogDebug("🔧(Del_AjusteCupos_Final) Mesa:{Mesa}", MesaNumero);
            // The same clamp is run again because the order has now changed.
            foreach (var key in unidadesVendidasConPrecio3.Keys.ToList())
            {
                if (ventasPorGrupoAsociado.ContainsKey(key))
                {
                    unidadesVendidasConPrecio3[key] = Math.Min(unidadesVendidasConPrecio3[key], ventasPorGrupoAsociado[key]);
                }
            }

            // Recalcular descuento/incremento
            if (pedido.Any(p => p.Tipo == "D"))
            {
                Logger.LogInformation("🔁(Del_RecalcDescuento) Mesa:{Mesa}", MesaNumero);
                // Recalculation runs only for the types still present in pedido: discount first,
                // then increment.
                AplicarRecalculoPorcentaje("D");
            }
            if (pedido.Any(p => p.Tipo == "I"))
            {
                Logger.LogInformation("🔁(Del_RecalcIncremento) Mesa:{Mesa}", MesaNumero);
                AplicarRecalculoPorcentaje("I");
            }

            // Clears the reason so it cannot leak into a later removal.
            _motivoAnulacionActualTexto = string.Empty;
            Logger.LogInformation("✅(Del_Fin) Mesa:{Mesa}", MesaNumero);
        }
    }
}
