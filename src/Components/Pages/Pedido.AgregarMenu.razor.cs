/*
 * Adds a chosen menu to the current order and holds the small handlers that close this page's
 * dialogs. When the menu has components, it writes one parent line and then one line per
 * component, all appended to the shared `pedido` list. The parent line's unit price is the menu
 * `pvp` plus its share of the "Ex" extras, priced at `NivelSeleccionado`. Every component line is
 * priced at zero. After that, the customer discount and the table increment are applied, and this
 * happens even when no lines were added.
 */
using Maitre7.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Components.Layout;
using PrivoLor.Helpers;
using Microsoft.Extensions.Logging;
namespace PrivoLor.Components.Pages
{
    public partial class Pedido : BaseComponentWithReintento
    {
        /// <summary>
        /// These handlers only clear a visibility flag, so the dialog hides on the next render
        /// without any other state changing.
        /// </summary>
        private void CerrarConfirmacionEliminar() => _mostrarDialogoEliminar = false;
        private void CerrarDialogoSubgrupos() => _mostrarDialogoSubgrupos = false;
        private void CerrarDialogoMenu() => mostrarDialogoMenu = false;
        /// <summary>
        /// Completes any pending text-keyboard task with null so its awaiting caller resumes as
        /// cancelled; `TrySetResult` does nothing if that task has already finished, and `?.` skips
        /// the call when no task exists.
        /// </summary>
        private void CancelarDialogoTecladoTexto() { _mostrarDialogoTexto = false; _tcsTecladoTexto?.TrySetResult(null!); }
        private void CerrarDialogoUltimoPedido() => mostrarDialogoUltimoPedido = false;
        private void CerrarDialogoAnularPedido() => mostrarDialogoAnularPedido = false;
        private void CerrarDialogoCancelarPedido() => mostrarDialogoCancelarPedido = false;
        /// <summary>
        /// The tuple carries the menu code, name, ordered quantity, components, size label and base
        /// unit price; when `menus` is empty, no lines are added but discount and increment still
        /// run.
        /// </summary>
        private async Task AgregarProductosSeleccionadosDelMenu((
        double codigo,
        string nombre,
        int cantidad,
        List<MenuDTO> menus,
        string tamano,
        double pvp) menuSeleccionado)
        {
            /* 1) Línea padre + líneas hijas */
            if (menuSeleccionado.menus.Any())
            {
                // If the menu code is not found in `productos`, no parent line is written, yet the
                // component lines are still added below.
                var padre = productos.FirstOrDefault(p => p.Codigo == menuSeleccionado.codigo);
                // Gives 1 only when `DetallaMenuFactura` is 1; any other value, or a missing
                // parent, gives 2, and every child line reuses this value.
                int tipMenuPadre = padre?.DetallaMenuFactura == 1 ? 1 : 2;

                /* 1-b) Línea padre */
                if (padre != null)
                {
                    /* 1-a) Sumar precio real de los extras */
                    double extrasSuma = 0;
                    // Only components whose trimmed `TipoEscan` equals "Ex", ignoring case, add to
                    // the parent's price.
                    foreach (var comp in menuSeleccionado.menus)
                    {
                        /* Extras (“Ex”) */
                        if (!string.IsNullOrWhiteSpace(comp.TipoEscan) &&
                            comp.TipoEscan.Trim().Equals("Ex", StringComparison.OrdinalIgnoreCase))
                        {
                            // Picks one of four price columns by the current price level; any
                            // other level falls back to `Precio`.
                            double precioBase =
                                NivelSeleccionado switch
                                {
                                    CABECERA.NivelPrecios.Uno => comp.Precio,
                                    CABECERA.NivelPrecios.Dos => comp.Precio1,
                                    CABECERA.NivelPrecios.Tres => comp.Precio2,
                                    CABECERA.NivelPrecios.Cuatro => comp.Precio3,
                                    _ => comp.Precio
                                };

                            // `comp.Cantidad` is the extra's total count for the whole menu line,
                            // so the sum is the extras' total rather than a per-unit amount.
                            extrasSuma += precioBase * comp.Cantidad;
                        }
                    }

                    /* 1-b) Precio-unitario final del padre */
                    double precioPartesMenu = (menuSeleccionado.cantidad > 0)
                                                 ? extrasSuma / menuSeleccionado.cantidad
                                                 : 0;

                    // For example, with `pvp` 10, menu quantity 2 and one extra at 1.5 × 2,
                    // `extrasSuma` is 3, the per-unit share is 1.5, the unit price is 11.5 and
                    // `ImporteLinea` is 23; with quantity 0 the extras are dropped.
                    double precioFinalPadre = menuSeleccionado.pvp + precioPartesMenu;

                    // `Linea` is read from `pedido.Count` before `Add`, so line numbers continue
                    // consecutively, and `CodigoMenuPadre` 0 marks this line as top-level.
                    pedido.Add(new PedidoDTO
                    {
                        CodigoProducto = padre.Codigo,
                        Nombre = $"{menuSeleccionado.tamano} {menuSeleccionado.nombre}",
                        Cantidad = menuSeleccionado.cantidad,
                        Grupo = padre.Grupo,
                        PrecioUnitario = precioFinalPadre,
                        ImporteLinea = precioFinalPadre * menuSeleccionado.cantidad,
                        Linea = pedido.Count + 1,
                        PrecioNivel = NivelSeleccionado,
                        Tipo = "M",
                        TipMenu = tipMenuPadre,
                        CodigoMenuPadre = 0,
                        Cocina = padre.Cocina,
                        NrMesa = MesaNumero,
                        TipoIVA = padre.IvaVenta,
                        Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                        GrupoCocina = padre.GrupoCocina
                    });
                }

                /* 1-c) Líneas hijas (para cada componente del menú) */
                foreach (var comp in menuSeleccionado.menus)
                {
                    /* 1-a) Buscar en el listado de productos la fila “real”  */
                    var prodComp = productos
                                   .FirstOrDefault(p => p.Codigo == comp.CodigoProductoMenu);

                    // The type comes first from the catalogue product, then from `TipoEscan`, and
                    // defaults to "M" when both are null.
                    string tipoHijo = prodComp?.Tipo ?? comp.TipoEscan ?? "M";

                    // ----- GRUPO COCINA -----------------------------------
                    short grupoCocinaHijo =
                        comp.GrupoCocina != 0 ? comp.GrupoCocina : prodComp?.GrupoCocina ?? 0;
                    // ----- COCINA ------------------------------------------
                    string cocinaHijo = comp.Cocina;

                    // "N" children take their kitchen and kitchen group from the nearest earlier
                    // line, overriding the component's own values.
                    if (tipoHijo == "N")
                    {
                        // Because the parent is appended before its children, this is normally the
                        // parent line; if there is none, it is whatever earlier non-"N" line the
                        // order already holds.
                        var lineaPadreCocina = pedido.LastOrDefault(p => p.Tipo != "N");
                        // If the order has no non-"N" line, the component keeps its own kitchen
                        // and the group resolved above.
                        if (lineaPadreCocina != null)
                        {
                            cocinaHijo = lineaPadreCocina.Cocina;
                            grupoCocinaHijo = lineaPadreCocina.GrupoCocina;
                        }
                    }

                    /* 1-b) Añadir la línea-hija */
                    if (!string.IsNullOrWhiteSpace(comp.TipoEscan) &&
                        comp.TipoEscan.Trim().Equals("Ex", StringComparison.OrdinalIgnoreCase))
                    {
                        /* --- EXTRA: precio cero, ya sumado en el padre --- */
                        pedido.Add(new PedidoDTO
                        {
                            CodigoProducto = comp.CodigoProductoMenu,
                            Nombre = comp.NombreProductoMenu,
                            Grupo = comp.Grupo,
                            Cantidad = comp.Cantidad,
                            PrecioUnitario = 0,
                            ImporteLinea = 0,
                            Linea = pedido.Count + 1,
                            PrecioNivel = NivelSeleccionado,
                            Tipo = tipoHijo,
                            TipMenu = tipMenuPadre,
                            CodigoMenuPadre = comp.CodigoMenu,
                            Cocina = cocinaHijo,
                            NrMesa = MesaNumero,
                            TipoIVA = comp.TipoIVA,
                            Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                            GrupoCocina = grupoCocinaHijo
                        });
                    }
                    else
                    {
                        /* --- RESTO DE HIJOS: precio cero --- */
                        pedido.Add(new PedidoDTO
                        {
                            CodigoProducto = comp.CodigoProductoMenu,
                            Nombre = comp.NombreProductoMenu,
                            Grupo = comp.Grupo,
                            Cantidad = comp.Cantidad,
                            PrecioUnitario = 0,
                            ImporteLinea = 0,
                            Linea = pedido.Count + 1,
                            PrecioNivel = NivelSeleccionado,
                            Tipo = tipoHijo,
                            TipMenu = tipMenuPadre,
                            CodigoMenuPadre = comp.CodigoMenu,
                            Cocina = cocinaHijo,
                            NrMesa = MesaNumero,
                            TipoIVA = comp.TipoIVA,
                            Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                            GrupoCocina = grupoCocinaHijo
                        });
                    }
                }
            }

            /* ================================================================
                2)  Descuento y SERVICIO+IVA                                   */
            if (clienteSeleccionado.Descuento != 0)
                await AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento);

            // The discount runs first and the increment second, each only when its value is
            // non-zero, and both run after every new line is in `pedido`.
            if (mesaSeleccionada.Incremento != 0)
                await AplicarIncrementoDesdeCodigoAsync(mesaSeleccionada.Incremento);
        }
    }
}
