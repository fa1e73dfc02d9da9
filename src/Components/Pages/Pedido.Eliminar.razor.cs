using PrivoLor.Helpers;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using MudBlazor;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace PrivoLor.Components.Pages
{
    public partial class Pedido : BaseComponentWithReintento
    {
        /// <summary>
        /// Confirma la eliminación de la línea pendiente (productoPendienteEliminar):
        ///  - Registra el log "(Eliminar_Click)" con codigo/nombre/tipo/cantidad/precio/importe/camarero/mesa.
        ///  - Para productos por PESO (Peso==1): si LimiteDia==1 borra el lote de peso y actualiza el stock,
        ///    graba el histórico si procede y quita la línea.
        ///  - Productos con Tipo=="S" (Subtotal), "D" (Descuento) o "I" (Incremento) no se eliminan.
        ///  - Pizza Mitad y Mitad: se elimina el conjunto padre + hijos.
        ///  - Para el resto de productos: devuelve el stock si LimiteDia==1 y resta una unidad o quita la línea.
        /// Tras eliminar aplica Descuento + Incremento y refresca la UI.
        /// </summary>
        private async Task ConfirmarEliminacionProducto()
        {
            if (productoPendienteEliminar != null)
            {
                // The pending line is copied and the field cleared before any await, so a second
                // confirmation while stock or history calls are running finds null and does
                // nothing. If nothing is pending, the whole method does nothing.
                var productoSeleccionado = productoPendienteEliminar;
                _mostrarDialogoEliminar = false;
                productoPendienteEliminar = null;

                Logger.LogInformation(
                    "🗑️(Eliminar_Click) Mesa:{Mesa} Camarero:{Cajero} L{Linea} [{Codigo}] \"{Nombre}\" Tipo:{Tipo} Cant:{Cant:0.###} PU:{PU:0.00} Importe:{Imp:0.00}",
                    MesaNumero, EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                    productoSeleccionado.Linea,
                    productoSeleccionado.CodigoProducto, productoSeleccionado.Nombre,
                    productoSeleccionado.Tipo, productoSeleccionado.Cantidad, productoSeleccionado.PrecioUnitario, productoSeleccionado.ImporteLinea);
                // ─────────────────────────────────────────────────
                // CASO ESPECIAL: PRODUCTO POR PESO
                // Si LimiteDia==1 se borra el lote de peso y se actualiza el stock antes de retirar
                // la línea del listbox; después se graba el histórico (si procede) y se quita la línea.
                // ─────────────────────────────────────────────────
                if (productoSeleccionado.Peso == 1)
                {
                    // Si la línea es la base de un producto combinado (p.ej. doble) se reinicia el estado
                    // del combinado pendiente y productoCombinado, y se vuelve al grupo original.
                    if (AgregarPedidoHelper.EsLineaBaseDeCombinado(productoSeleccionado, _agregarState))
                    {
                        Logger.LogInformation("↩️(Reset_Combinado) Eliminar base combinado L{Linea} [{Codigo}] \"{Nombre}\"",
                            productoSeleccionado.Linea, productoSeleccionado.CodigoProducto, productoSeleccionado.Nombre);
                        AgregarPedidoHelper.ResetCombinado(_agregarState);
                        productoCombinado = null;
                        // A GrupoOriginal of 0 means there is no group to go back to, so the
                        // current group is left as it is.
                        if (_agregarState.GrupoOriginal != 0)
                            GrupoActual = _agregarState.GrupoOriginal;
                    }

                    if (productoSeleccionado.LimiteDia == 1)
                    {
                        Logger.LogInformation("↩️(Stock_Devolver_Peso) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\"",
                            MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto, productoSeleccionado.Nombre);
                        await EjecutarConReintento(() =>
                            StockService.DevolverStock(
                                productoSeleccionado.Codigo), null, "ConfirmarEliminacionProducto");
                    }

                    if (DebeGrabarHistoricoTeclaC())
                    {
                        // A separate return record is built so that the history entry does not
                        // share the order line that is about to be removed.
                        var devPeso = new Maitre7Shared.Models.DTOs.PedidoDTO
                        {
                            CodigoProducto = productoSeleccionado.CodigoProducto,
                            Nombre = productoSeleccionado.Nombre,
                            Grupo = productoSeleccionado.Grupo,
                            GrupoAsociado = productoSeleccionado.GrupoAsociado,
                            Tipo = productoSeleccionado.Tipo,
                            PrecioUnitario = productoSeleccionado.PrecioUnitario,
                            PrecioReal = productoSeleccionado.PrecioReal,
                            ImporteLinea = productoSeleccionado.ImporteLinea,
                            TipoIVA = productoSeleccionado.TipoIVA,
                            NrMesa = productoSeleccionado.NrMesa,
                            NrTienda = productoSeleccionado.NrTienda,
                            Camarero = productoSeleccionado.Camarero,
                            Cantidad = -Math.Abs(Math.Round(productoSeleccionado.Cantidad, 3)),
                            TipoDevolucion = "Comanda",
                        };
                        var okHistorico = await EjecutarConReintento(() => PedidoServicio.InsertarDevolucionAsync(devPeso, localyTpv), null, "ConfirmarEliminacionProducto");
                        Logger.LogInformation("🧾(HistoricoDevolucion {Ok}) Mesa:{Mesa} L? [{Codigo}] \"{Nombre}\" Cant:{Cant:0.###} PU:{PU:0.00} Imp:{Imp:0.00} Tipo:{Tipo}",
                            okHistorico == true ? "OK" : "ERR", MesaNumero, devPeso.CodigoProducto, devPeso.Nombre,
                            devPeso.Cantidad, devPeso.PrecioUnitario, devPeso.ImporteLinea, devPeso.Tipo);
                    }

                    int lineaABorrar = productoSeleccionado.Linea;
                    Logger.LogInformation("🗑️(Linea_Eliminada_Peso) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\" Cant:{Cant:0.###}",
                        MesaNumero,
                        productoSeleccionado.Linea,
                        productoSeleccionado.CodigoProducto,
                        productoSeleccionado.Nombre,
                        productoSeleccionado.Cantidad);
                    // Removal is by reference, so only this exact line object leaves the list.
                    pedido.Remove(productoSeleccionado);

                    // Renumeración de líneas para eliminar huecos
                    int numeroLinea = 1;
                    // Lines are renumbered 1..N in list order so there are no gaps. The selection
                    // below depends on this numbering.
                    foreach (var item in pedido)
                        RenumerarLinea(item, numeroLinea++);
                    // The selection compares renumbered lines with the old number, which picks the
                    // line just above the deleted one. For example, deleting line 3 of 5 selects
                    // 2. Deleting line 1 falls back to the new last line, and an empty order gives
                    // -1.
                    LineaSeleccionada = pedido.OrderByDescending(p => p.Linea).FirstOrDefault(p => p.Linea < lineaABorrar)?.Linea ?? pedido.LastOrDefault()?.Linea ?? -1;

                    // Discount and surcharge are reapplied because the totals have changed. The
                    // discount is applied first, then the surcharge.
                    if (clienteSeleccionado.Descuento != 0) await AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento);
                    if (mesaSeleccionada.Incremento != 0) await AplicarIncrementoDesdeCodigoAsync(mesaSeleccionada.Incremento);
                    StateHasChanged();
                    return;
                }

                // Producto S, D o I (Subtotal, Descuento, Incremento): quitan fijos — no se pueden eliminar de la comanda
                if (productoSeleccionado.Tipo == "S" || productoSeleccionado.Tipo == "D" || productoSeleccionado.Tipo == "I")
                {
                    Logger.LogWarning("⛔(Eliminar_Bloqueado) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\" Tipo:{Tipo} (líneas de Subtotal/Descuento/Incremento no se eliminan)",
                        MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto,
                        productoSeleccionado.Nombre, productoSeleccionado.Tipo);
                    // The dialog and the pending line were already cleared above, so the user only
                    // sees this notice.
                    EstadoGlobalService.Notificar("No esta permitido Eliminar lineas de descuento / incremento fijos en cliente o mesa", "error");
                }
                else
                {
                    bool esMitadMitad = false;
                    int lineaPadre = 0;
                    double codigoProductoPadre = 0;
                    // The name match ignores surrounding spaces and letter case. Selecting the
                    // parent itself makes it the anchor of the block.
                    if (string.Equals(productoSeleccionado.Nombre?.Trim(), "Pizza Mitad y Mitad", StringComparison.OrdinalIgnoreCase))
                    {
                        esMitadMitad = true;
                        lineaPadre = productoSeleccionado.Linea;
                        codigoProductoPadre = productoSeleccionado.CodigoProducto;
                    }
                    else if (productoSeleccionado.CodigoMenuPadre != 0)
                    {
                        // The parent is the nearest earlier parent line (CodigoMenuPadre 0) that the
                        // reference names: by its Linea (half-pizza children) or its code (menu children).
                        var padre = pedido
                            .Where(p => p.Linea < productoSeleccionado.Linea && p.CodigoMenuPadre == 0)
                            .OrderByDescending(p => p.Linea)
                            .FirstOrDefault(p => p.Linea == productoSeleccionado.CodigoMenuPadre || p.Codigo == productoSeleccionado.CodigoMenuPadre);
                        if (padre != null)
                        {
                            esMitadMitad = true;
                            lineaPadre = padre.Linea;
                            codigoProductoPadre = padre.CodigoProducto;
                        }
                        else
                        {
                            // Fallback: hijo cuyo padre no se localiza → buscar el padre mitad inmediato anterior
                            var padreInferido = pedido
                                .Where(p => p.Linea < productoSeleccionado.Linea)
                                .Where(p => p.CodigoMenuPadre == 0) // solo padres
                                .Where(p => string.Equals(p.Nombre?.Trim(), "Pizza Mitad y Mitad", StringComparison.OrdinalIgnoreCase))
                                .OrderByDescending(p => p.Linea)
                                .FirstOrDefault();
                            if (padreInferido != null)
                            {
                                esMitadMitad = true;
                                lineaPadre = padreInferido.Linea;
                                codigoProductoPadre = padreInferido.CodigoProducto;
                            }
                        }
                    }

                    if (esMitadMitad)
                    {
                        // [MITAD/MITAD ELIMINAR] ELIMINAR CONJUNTO COMPLETO: padre + TODOS los hijos del mismo padre (CodigoMenuPadre = Linea del padre, o código del menú)
                        // + las líneas de restar-mitad (Codigo=2001, CodigoMenuPadre=2001) dentro del bloque del padre.
                        var padre = pedido.FirstOrDefault(p => p.Linea == lineaPadre);

                        // Fin del bloque: primera línea posterior al padre que vuelve a ser un producto padre.
                        var siguienteFueraDeBloque = pedido
                            .Where(p => p.Linea > lineaPadre && p.CodigoMenuPadre == 0)
                            .OrderBy(p => p.Linea)
                            .FirstOrDefault();
                        // With no later parent line, the block runs to the end of the order
                        // (int.MaxValue), so every restar-mitad line after the parent is included.
                        var lineaFinBloque = siguienteFueraDeBloque?.Linea ?? int.MaxValue;

                        // Half-pizza children carry the parent's Linea in CodigoMenuPadre; menu children carry the menu's code.
                        var hijosMitadMitad = pedido
                            .Where(p => p.Linea != lineaPadre && p.CodigoProducto != codigoProductoPadre)
                            .Where(p => p.CodigoMenuPadre != 0)
                            .Where(p => p.CodigoMenuPadre == lineaPadre || (p.CodigoMenuPadre == codigoProductoPadre && p.Linea > lineaPadre && p.Linea < lineaFinBloque))
                            .ToList();

                        // Líneas de restar-mitad (Codigo=2001 + CodigoMenuPadre=2001).
                        var hijos2001 = pedido
                            .Where(p => p.Linea != lineaPadre && p.CodigoProducto != codigoProductoPadre)
                            .Where(p => p.Codigo == 2001 && p.CodigoMenuPadre == 2001 && p.Linea > lineaPadre && p.Linea < lineaFinBloque)
                            .ToList();

                        // Distinct keeps a line that matches both queries from being removed,
                        // restocked or recorded twice.
                        var lineasAEliminar = hijosMitadMitad.Concat(hijos2001).Distinct().OrderBy(p => p.Linea).ToList();
                        // This count includes the parent when it was found and is used only for
                        // the log.
                        var totalLineas = lineasAEliminar.Count + (padre != null ? 1 : 0);

                        // ⚠️ [MITAD/MITAD] Al eliminar padre + hijos, restaurar stock del padre y de todos los hijos (igual que el caso genérico)
                        var primeraLineaEliminada = Math.Min(padre?.Linea ?? int.MaxValue,
                            lineasAEliminar.Any() ? lineasAEliminar.Min(h => h.Linea) : int.MaxValue);

                        Logger.LogInformation(
                            "🗑️(MitadMitad_Eliminar_Conjunto) Mesa:{Mesa} PadreLinea:{LinPadre} PadreCod:{CodPadre} TotalLineas:{Tot}",
                            MesaNumero, lineaPadre, codigoProductoPadre, totalLineas);
                        // Stock is returned for the parent and every child before any line leaves
                        // the order. Each call goes through the retry wrapper.
                        if (padre?.LimiteDia == 1)
                        {
                            Logger.LogInformation("↩️(Stock_Devolver Padre) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\"",
                                MesaNumero, padre!.Linea, padre.CodigoProducto, padre.Nombre);
                            await EjecutarConReintento(() => StockService.DevolverStock(padre.Codigo), null, "ConfirmarEliminacionProducto");
                        }
                        foreach (var h in lineasAEliminar)
                        {
                            if (h.LimiteDia == 1)
                            {
                                Logger.LogInformation("↩️(Stock_Devolver Hijo) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\"",
                                    MesaNumero, h.Linea, h.CodigoProducto, h.Nombre);
                                await EjecutarConReintento(() => StockService.DevolverStock(h.Codigo), null, "ConfirmarEliminacionProducto");
                            }
                        }

                        // History is written before removal, while padre and the children still
                        // hold their values.
                        if (DebeGrabarHistoricoTeclaC())
                        {
                            if (padre != null)
                                await GrabarEliminacionConsumoDesdePedidoAsync(padre);
                            foreach (var h in lineasAEliminar)
                                await GrabarEliminacionConsumoDesdePedidoAsync(h);
                        }

                        // The parent may be missing if no line carries lineaPadre, and then only
                        // the children are removed.
                        if (padre != null)
                        {
                            Logger.LogInformation("🗑️(Linea_Eliminada Padre) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\" PU:{PU:0.00} Importe:{Imp:0.00}",
                                MesaNumero, padre.Linea, padre.CodigoProducto, padre.Nombre, padre.PrecioUnitario, padre.ImporteLinea);
                            pedido.Remove(padre);
                        }
                        foreach (var h in lineasAEliminar)
                        {
                            Logger.LogInformation("🗑️(Linea_Eliminada Hijo) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\" Tipo:{Tipo} PU:{PU:0.00} Importe:{Imp:0.00}",
                                MesaNumero, h.Linea, h.CodigoProducto, h.Nombre, h.Tipo, h.PrecioUnitario, h.ImporteLinea);
                            pedido.Remove(h);
                        }

                        // Renumeración de líneas para eliminar huecos
                        int numeroLinea = 1;
                        foreach (var item in pedido)
                            RenumerarLinea(item, numeroLinea++);

                        // Selección de línea tras la eliminación: la última línea (mayor Linea) con Linea < primeraLineaEliminada.
                        var lineaTrasBorrado = pedido
                            .Where(p => p.Linea < primeraLineaEliminada)
                            .OrderByDescending(p => p.Linea)
                            .FirstOrDefault();
                        LineaSeleccionada = lineaTrasBorrado?.Linea ?? pedido.LastOrDefault()?.Linea ?? -1;
                        // This is the same reapplication as in the other branches, done after the
                        // lines have been renumbered.
                        if (clienteSeleccionado.Descuento != 0) await AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento);
                        if (mesaSeleccionada.Incremento != 0) await AplicarIncrementoDesdeCodigoAsync(mesaSeleccionada.Incremento);

                        StateHasChanged();
                    }
                    else
                    {
                        // Flujo genérico para cualquier otro producto
                        if (productoSeleccionado.LimiteDia == 1)
                        {
                            Logger.LogInformation("↩️(Stock_Devolver) Mesa:{Mesa} L{Linea} [{Codigo}] \"{Nombre}\"",
                                MesaNumero, productoSeleccionado.Linea, productoSeleccionado.CodigoProducto, productoSeleccionado.Nombre);
                            await EjecutarConReintento(() => StockService.DevolverStock(productoSeleccionado.Codigo), null, "ConfirmarEliminacionProducto");
                        }

                        // Si el producto eliminado es un extra (Tipo "Ex"), su precio ya está sumado al último producto
                        // anterior que no es extra, nota, subtotal, descuento ni incremento: hay que restarlo de éste.
                        if (productoSeleccionado.Tipo == "Ex")
                        {
                            var anterior = pedido
                                .OrderByDescending(p => p.Linea)
                                .FirstOrDefault(p => p.Linea < productoSeleccionado.Linea && (p.Tipo ?? "").Trim().ToUpperInvariant() is not ("EX" or "N" or "D" or "I" or "S"));
                            if (anterior != null)
                            {
                                var precioAntesEx = anterior.PrecioUnitario;
                                var importeAntesEx = anterior.ImporteLinea;
                                // Both values are floored at 0, so an extra worth more than the
                                // line never makes it negative. For example, PU 10.00 with an
                                // extra of 1.50 becomes 8.50. That line is found by line number
                                // before the extra is removed or renumbered.
                                anterior.PrecioUnitario = Math.Max(0, anterior.PrecioUnitario - productoSeleccionado.PrecioReal);
                                anterior.ImporteLinea = Math.Max(0, anterior.ImporteLinea - productoSeleccionado.PrecioReal);
                                Logger.LogInformation("➖(Extra→Restado) Mesa:{Mesa} L{LineaPrev} [{CodPrev}] \"{NomPrev}\" -{Extra:0.00} PU:{PU0:0.00}->{PU1:0.00} Importe:{Imp0:0.00}->{Imp1:0.00}",
                                    MesaNumero, anterior.Linea, anterior.CodigoProducto, anterior.Nombre,
                                    productoSeleccionado.PrecioReal, precioAntesEx, anterior.PrecioUnitario, importeAntesEx, anterior.ImporteLinea);
                            }
                        }

                        if (productoSeleccionado.Cantidad > 1)
                        {
                            var cantidadAnterior = productoSeleccionado.Cantidad;
                            var importeAntes = productoSeleccionado.ImporteLinea;
                            productoSeleccionado.Cantidad -= 1;
                            // The amount is rebuilt from the unit price rather than subtracted.
                            // For example, 3 × 2.50 = 7.50 becomes 2 × 2.50 = 5.00. Any quantity
                            // above 1 only loses one unit, so 1.5 becomes 0.5 and the line stays.
                            productoSeleccionado.ImporteLinea = productoSeleccionado.Cantidad * productoSeleccionado.PrecioUnitario;
                            Logger.LogInformation("🔽(Cantidad--) Mesa:{Mesa} Camarero:{Cajero} L{Linea} [{Codigo}] \"{Nombre}\" Cant:{De}->{A} PU:{PU:0.00} Importe:{Imp0:0.00}->{Imp1:0.00}",
                                MesaNumero, EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                                productoSeleccionado.Linea, productoSeleccionado.CodigoProducto, productoSeleccionado.Nombre,
                                cantidadAnterior, productoSeleccionado.Cantidad, productoSeleccionado.PrecioUnitario, importeAntes, productoSeleccionado.ImporteLinea);
                        }
                        else
                        {
                            // Si la línea es la base de un producto combinado (p.ej. doble), antes de quitarla de la UI
                            // se reinicia el estado del combinado pendiente y productoCombinado.
                            if (AgregarPedidoHelper.EsLineaBaseDeCombinado(productoSeleccionado, _agregarState))
                            {
                                Logger.LogInformation("↩️(Reset_Combinado) Eliminar base combinado L{Linea} [{Codigo}] \"{Nombre}\"",
                                    productoSeleccionado.Linea, productoSeleccionado.CodigoProducto, productoSeleccionado.Nombre);
                                AgregarPedidoHelper.ResetCombinado(_agregarState);
                                productoCombinado = null;
                                if (_agregarState.GrupoOriginal != 0)
                                    GrupoActual = _agregarState.GrupoOriginal;
                            }

                            // Capturo la línea ANTES de borrar, borro del pedido, renumero las líneas 1..N
                            // y selecciono la línea previa; si no existe, queda sin selección (-1).
                            int lineaABorrar = productoSeleccionado.Linea;
                            Logger.LogInformation("🗑️(Linea_Eliminada) Mesa:{Mesa} Camarero:{Cajero} L{Linea} [{Codigo}] \"{Nombre}\" Cant:{Cant:0.###} PU:{PU:0.00} Importe:{Imp:0.00} Tipo:{Tipo}",
                                MesaNumero, EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                                productoSeleccionado.Linea,
                                productoSeleccionado.CodigoProducto, productoSeleccionado.Nombre,
                                productoSeleccionado.Cantidad, productoSeleccionado.PrecioUnitario, productoSeleccionado.ImporteLinea,
                                productoSeleccionado.Tipo);
                            // The line number was captured above, because renumbering changes
                            // Linea on the remaining lines.
                            pedido.Remove(productoSeleccionado);

                            // Renumeración de líneas para eliminar huecos
                            int numeroLinea = 1;
                            foreach (var item in pedido)
                                RenumerarLinea(item, numeroLinea++);

                            // Seleccionar la línea del producto anterior a la borrada.
                            var productoPreviaEliminacion = pedido
                                .OrderByDescending(p => p.Linea)
                                .FirstOrDefault(p => p.Linea < lineaABorrar);

                            // Unlike the weighed and half-and-half branches, there is no fallback
                            // to the last line here. Deleting line 1 leaves nothing selected (-1)
                            // even if other lines remain.
                            LineaSeleccionada = productoPreviaEliminacion?.Linea ?? -1;
                        }

                        // HISTÓRICO/CONSUMO: eliminación de línea
                        if (DebeGrabarHistoricoTeclaC())
                        {
                            // Cantidad is always -1 here, whether the line was decremented or
                            // removed, so the amount is that of one unit (PrecioUnitario), not the
                            // line's amount left after the decrement step above.
                            var devolucion = new Maitre7Shared.Models.DTOs.PedidoDTO
                            {
                                CodigoProducto = productoSeleccionado.CodigoProducto,
                                Nombre = productoSeleccionado.Nombre,
                                Grupo = productoSeleccionado.Grupo,
                                GrupoAsociado = productoSeleccionado.GrupoAsociado,
                                Tipo = productoSeleccionado.Tipo,
                                PrecioUnitario = productoSeleccionado.PrecioUnitario,
                                PrecioReal = productoSeleccionado.PrecioReal,
                                ImporteLinea = productoSeleccionado.PrecioUnitario,
                                TipoIVA = productoSeleccionado.TipoIVA,
                                NrMesa = productoSeleccionado.NrMesa,
                                NrTienda = productoSeleccionado.NrTienda,
                                Camarero = productoSeleccionado.Camarero,
                                Cantidad = -1,
                                TipoDevolucion = "Comanda"
                            };

                            var okHistorico = await EjecutarConReintento(() => PedidoServicio.InsertarDevolucionAsync(devolucion, localyTpv), null, "ConfirmarEliminacionProducto");
                            Logger.LogInformation("🧾(HistoricoDevolucion {Ok}) Mesa:{Mesa} L? [{Codigo}] \"{Nombre}\" Cant:-1 PU:{PU:0.00} Imp:{Imp:0.00} Tipo:{Tipo}",
                                okHistorico == true ? "OK" : "ERR", MesaNumero, devolucion.CodigoProducto, devolucion.Nombre,
                                devolucion.PrecioUnitario, devolucion.ImporteLinea, devolucion.Tipo);
                        }

                        // Totals are recalculated whether the line was decremented or removed.
                        if (clienteSeleccionado.Descuento != 0) await AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento);
                        if (mesaSeleccionada.Incremento != 0) await AplicarIncrementoDesdeCodigoAsync(mesaSeleccionada.Incremento);
                        StateHasChanged();
                    }
                }
            }
        }

        // Histórico de devoluciones: la línea retirada entera, en negativo.
        private Task<bool> GrabarEliminacionConsumoDesdePedidoAsync(PedidoDTO linea)
        {
            var devolucion = new PedidoDTO
            {
                CodigoProducto = linea.CodigoProducto, Nombre = linea.Nombre, Grupo = linea.Grupo, Tipo = linea.Tipo,
                PrecioUnitario = linea.PrecioUnitario, PrecioReal = linea.PrecioReal, ImporteLinea = linea.ImporteLinea,
                TipoIVA = linea.TipoIVA, NrMesa = linea.NrMesa, NrTienda = linea.NrTienda, Camarero = linea.Camarero,
                Cantidad = -Math.Abs(linea.Cantidad), TipoDevolucion = "Comanda"
            };
            return EjecutarConReintento(() => PedidoServicio.InsertarDevolucionAsync(devolucion, localyTpv), null, "ConfirmarEliminacionProducto");
        }
    }
}
