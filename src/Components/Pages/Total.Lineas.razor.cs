/*
 * Handles line-level actions on a table's order, working on two lists: `pedido`, the lines as
 * shown, and `productosAgregados`, the pending change records that are kept until the user accepts
 * or cancels. Selecting a line sets `LineaSeleccionada`, which the invite, replace and delete
 * actions then act on. Weighed products get their weight from a numeric keypad dialog, which
 * `AbrirTecladoNumerico` awaits through a `TaskCompletionSource` that the keypad's accept or
 * cancel handler completes. The file also rebuilds a percentage discount or increment with its
 * subtotal, marks lines as served, and frees the table before leaving or going to payment.
 */
using Maitre7Shared.Models.DTOs;
using PrivoLor.Helpers;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace PrivoLor.Components.Pages
{
    public partial class Total : BaseComponentWithReintento
    {
        #region Métodos del componente

        /// <summary>
        /// True only when the line is served and a pending record exists for the same line number
        /// that is served, has zero quantity and has zero amount. `AlternarServido` adds a record
        /// of exactly that shape, so this picks out serve marks made in this session rather than
        /// ones loaded with the order.
        /// </summary>
        private bool EsServidoRecientemente(PedidoDTO producto)
        {
            return producto.Servido && productosAgregados.Any(p =>
                p.Linea == producto.Linea &&
                p.Servido &&
                p.Cantidad == 0 &&
                p.ImporteLinea == 0);
        }

        /// <summary>
        /// Clears the served flag and strips every leading '·' from the name; a null name stays
        /// null. The pending records are not touched here.
        /// </summary>
        private void RevertirServidoDeBaseDeDatos(PedidoDTO producto)
        {
            producto.Servido = false;
            producto.Nombre = producto.Nombre?.TrimStart('·');
        }

        private void EnlazarLineasNegativasConOriginales(List<PedidoDTO> pedido)
        {
            foreach (var lineaNegativa in pedido.Where(p => p.LineaNegativa))
            {
                var lineaOriginal = pedido
                    .Where(p => !p.LineaNegativa && p.CodigoProducto == lineaNegativa.CodigoProducto)
                    .OrderBy(p => Math.Abs(p.Linea - lineaNegativa.Linea))
                    .FirstOrDefault();

                if (lineaOriginal != null)
                {
                    lineaNegativa.LineaOriginal = lineaOriginal.Linea;
                }
            }
        }

        /// <summary>
        /// The dialog is closed first. The pending product's line is copied into
        /// `LineaSeleccionada` because `EliminarProducto` takes no argument and works from the
        /// selection. The pending reference is cleared before the await.
        /// </summary>
        private async Task ConfirmarEliminarProducto()
        {
            mostrarDialogoConfirmacionEliminarProducto = false;

            if (productoPendienteEliminar != null)
            {
                LineaSeleccionada = productoPendienteEliminar.Linea;
                productoPendienteEliminar = null;
                await EliminarProducto();
            }
        }

        // Función para seleccionar una línea
        private async Task SeleccionarLinea(int linea)
        {
            // The selection is stored even when no line has that number; in that case nothing else
            // changes.
            LineaSeleccionada = linea;

            var selected = pedido.FirstOrDefault(p => p.Linea == linea);
            if (selected == null)
                return;

            EsLineaNegativaSeleccionada = selected.LineaNegativa;
            // Weighed products (`Peso == 1`) have the increment button disabled, since their
            // quantity comes from the keypad.
            IsIncrementDisabled = selected.Peso == 1;

            // Asks for a weight when a weighed line has no quantity yet, or still holds the 0.001
            // placeholder with zero price and amount. That placeholder is what the zero-weight
            // branch below writes, so such a line prompts again on its next selection. The 0.0001
            // tolerance avoids an exact floating-point comparison.
            if (selected.Peso == 1 && (
                selected.Cantidad == 0 ||
                (Math.Abs(selected.Cantidad - 0.001) < 0.0001 && selected.PrecioUnitario == 0 && selected.ImporteLinea == 0)))
            {
                var nuevoPeso = await AbrirTecladoNumerico("Ingrese el peso");
                // A cancelled keypad returns null; the method then exits, skipping the menu
                // handling below.
                if (nuevoPeso == null)
                    return;

                var cantidadAnterior = selected.Cantidad;
                // The weight is kept to three decimals, so 0.7504 becomes 0.750.
                var pesoNuevo = Math.Round(nuevoPeso.Value, 3);

                if (pesoNuevo == 0)
                {
                    // A zero weight is stored as the 0.001 placeholder with zero price and amount,
                    // so the line stays in the order at no cost.
                    selected.Cantidad = 0.001;
                    selected.PrecioUnitario = 0;
                    selected.ImporteLinea = 0;
                    // Only the change in quantity is passed on. For example, going from 0 to the
                    // placeholder gives a difference of 0.001, while re-entering zero on a
                    // placeholder line gives 0 and records nothing.
                    var diferencia = Math.Round(selected.Cantidad - cantidadAnterior, 3);
                    if (diferencia != 0)
                        AgregarOActualizarProductoEnLista(selected, diferencia);
                }
                else
                {
                    var precio = selected.PrecioUnitario;
                    // With no unit price on the line, the price is taken from the catalogue
                    // product at the line's price level. Levels outside 1–4 use `Precio`, and if
                    // the product is not found the price stays 0.
                    if (precio == 0)
                    {
                        var producto = productos?.FirstOrDefault(p => p.Codigo == selected.CodigoProducto);
                        if (producto != null)
                        {
                            precio = selected.PrecioNivel switch
                            {
                                1 => producto.Precio,
                                2 => producto.Precio1,
                                3 => producto.Precio2,
                                4 => producto.Precio3,
                                _ => producto.Precio
                            };
                        }
                    }

                    selected.Cantidad = pesoNuevo;
                    selected.PrecioUnitario = precio;
                    // The amount is rounded to cents; for example, 0.750 × 12.40 gives 9.30.
                    selected.ImporteLinea = Math.Round(pesoNuevo * precio, 2);

                    // For example, a placeholder of 0.001 followed by a weight of 0.750 passes a
                    // difference of 0.749.
                    var diferencia = Math.Round(selected.Cantidad - cantidadAnterior, 3);
                    if (diferencia != 0)
                        AgregarOActualizarProductoEnLista(selected, diferencia);
                }
            }

            // A line with this product code reopens the menu dialog in edit mode for that line.
            // The dialog gets the parent menu code as the selected product and the line's own code
            // as the menu code, and one item may be chosen.
            if (selected.CodigoProducto == 999988.0)
            {
                codigoProductoSeleccionado = selected.CodigoMenuPadre;
                nombreMenuSeleccionado = selected.Nombre;
                codigoMenuSeleccionado = selected.CodigoProducto;
                maximoProductosSeleccionados = 1;
                enlazarSeleccionado = "";
                editandoMenu = true;
                lineaSeleccionadaMenu = selected.Linea;
                mostrarDialogoMenu = true;
            }

            // The replace option is offered only for lines that belong to a menu (non-zero
            // `CodigoMenuPadre`) and are not negative.
            mostrarOpcionReemplazar = selected.CodigoMenuPadre != 0 && !selected.LineaNegativa;
        }
        /// <summary>
        /// Needs the kitchen-cancel permission, because replacing a component removes a line
        /// already sent to the kitchen. It uses the current `LineaSeleccionada` and opens the menu
        /// dialog with both codes set to the parent menu. It stores the line in
        /// `lineaSeleccionadaMenu`, which `ReemplazarComponenteMenu` reads when the dialog returns.
        /// </summary>
        private void AbrirDialogoReemplazo()
        {
            if (!EstadoGlobalService.TienePermiso("AnularPedidoCocina"))
            {
                EstadoGlobalService.Notificar("No tienes permiso para eliminar productos enviados a cocina por lo que no puedes reemplazar productos del menu.", "error");
                return;
            }

            var selected = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);

            if (selected == null)
                return;

            codigoProductoSeleccionado = selected.CodigoMenuPadre;
            nombreMenuSeleccionado = selected.Nombre;
            codigoMenuSeleccionado = selected.CodigoMenuPadre;
            maximoProductosSeleccionados = 1;
            enlazarSeleccionado = "";
            editandoMenu = true;
            lineaSeleccionadaMenu = selected.Linea;
            mostrarDialogoMenu = true;
            CerrarPopover();
        }

        private async Task ReemplazarComponenteMenu((double CodigoMenu, string NombreMenu, int CantidadMenu, List<MenuDTO> Componentes, string TamanoSeleccionado, double PrecioTamanoSeleccionado) datos)
        {
            var lineaOriginal = pedido.FirstOrDefault(p => p.Linea == lineaSeleccionadaMenu);
            if (lineaOriginal == null) return;

            // The quantity is handled in whole units, so 2.0 becomes 2.
            int cantidadOriginal = (int)Math.Round(lineaOriginal.Cantidad);
            int cantidadNueva = datos.Componentes.Sum(p => p.Cantidad);

            int indiceInsercion = pedido.FindIndex(p => p.Linea == lineaOriginal.Linea);
            // After this check the original line is removed, and exactly one unit is recorded as
            // removed (quantity -1 at the original unit price), whatever the original quantity.
            // That record is negative only when `DebeTratarComoFacturaImpresa` is set.
            if (indiceInsercion == -1) return; // Seguridad

            // 2. ELIMINAR línea original
            pedido.RemoveAt(indiceInsercion);

            // 3. Registrar eliminación en histórico
            productosAgregados.Add(new PedidoDTO
            {
                CodigoProducto = lineaOriginal.CodigoProducto,
                Nombre = lineaOriginal.Nombre,
                Cantidad = -1,
                PrecioUnitario = lineaOriginal.PrecioUnitario,
                ImporteLinea = -1 * lineaOriginal.PrecioUnitario,
                LineaNegativa = DebeTratarComoFacturaImpresa,
                NrMesa = MesaNumero,
                Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 1,
                Tipo = lineaOriginal.Tipo,
                TipMenu = lineaOriginal.TipMenu,
                CodigoMenuPadre = lineaOriginal.CodigoMenuPadre,
                Tamano = lineaOriginal.Tamano,
                TipoIVA = lineaOriginal.TipoIVA,
                Cocina = lineaOriginal.Cocina
            });

            // 4. PREPARAR inserción
            int insertarEn = (cantidadOriginal == 1) ? indiceInsercion : indiceInsercion + 1;
            // Only set when components are appended at the end (original quantity other than 1).
            // It lets the selection jump to the new component after numbering.
            PedidoDTO ultimaLineaReemplazo = null;
            // Counts whole units inserted, so it can be compared with the original quantity below.
            int cantidadInsertada = 0;

            // With an original quantity of 1, components take the original's place in dialog
            // order; `insertarEn++` keeps each one after the previous. With any other quantity
            // they are appended at the end of the order.
            foreach (var componente in datos.Componentes)
            {
                // New lines start at `Linea` 0 so the numbering step finds them, and they are
                // flagged `ReemplazoPendiente`. The amount is quantity × price, for example 2 ×
                // 1.50 = 3.00.
                var linea = new PedidoDTO
                {
                    CodigoProducto = componente.CodigoProductoMenu,
                    Nombre = componente.NombreProductoMenu,
                    Cantidad = componente.Cantidad,
                    PrecioUnitario = componente.Precio,
                    ImporteLinea = componente.Cantidad * componente.Precio,
                    Linea = 0,
                    Tipo = componente.TipoEscan,
                    TipMenu = lineaOriginal.TipMenu,
                    CodigoMenuPadre = lineaOriginal.CodigoMenuPadre,
                    Tamano = lineaOriginal.Tamano,
                    NrMesa = MesaNumero,
                    Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 1,
                    Grupo = componente.Grupo,
                    TipoIVA = componente.TipoIVA,
                    Cocina = componente.Cocina,
                    GrupoCocina = componente.GrupoCocina,
                    ReemplazoPendiente = true
                };

                // Insertar componente
                if (cantidadOriginal == 1)
                {
                    pedido.Insert(insertarEn++, linea);
                }
                else
                {
                    pedido.Add(linea);
                    ultimaLineaReemplazo = linea;
                }

                // The same object goes into both lists, so the numbering below updates the pending
                // record too.
                productosAgregados.Add(linea);
                cantidadInsertada += (int)linea.Cantidad;
            }

            // 5. Detectar unidades residuales
            int unidadesRestantes = cantidadOriginal - cantidadInsertada;

            // Units that no component covered stay as a line of the original product. For example,
            // an original of 3 with components totalling 1 leaves a line of 2 at 2 × unit price.
            // That line is not added to the pending records.
            if (unidadesRestantes > 0)
            {
                var lineaRestante = new PedidoDTO
                {
                    CodigoProducto = lineaOriginal.CodigoProducto,
                    Nombre = lineaOriginal.Nombre,
                    Cantidad = unidadesRestantes,
                    PrecioUnitario = lineaOriginal.PrecioUnitario,
                    ImporteLinea = unidadesRestantes * lineaOriginal.PrecioUnitario,
                    Linea = lineaOriginal.Linea,
                    Tipo = lineaOriginal.Tipo,
                    TipMenu = lineaOriginal.TipMenu,
                    CodigoMenuPadre = lineaOriginal.CodigoMenuPadre,
                    Tamano = lineaOriginal.Tamano,
                    NrMesa = MesaNumero,
                    Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 1,
                    TipoIVA = lineaOriginal.TipoIVA,
                    Cocina = lineaOriginal.Cocina
                };

                // It goes back at the original index, keeping the original's line number, ahead of
                // any appended components.
                pedido.Insert(indiceInsercion, lineaRestante);
            }

            // 6. NUMERAR las líneas nuevas
            // Only the new lines are numbered, after the highest; the others keep the numbers the
            // server knows them by (the leftover units keep the original's).
            int siguienteLinea = pedido.Max(p => p.Linea) + 1;
            // For example, if the highest number is 8, two new lines become 9 and 10.
            foreach (var p in pedido.Where(p => p.Linea == 0))
                p.Linea = siguienteLinea++;

            // 7. Seleccionar línea reemplazada
            if (cantidadOriginal == 1)
                LineaSeleccionada = pedido[indiceInsercion].Linea;
            else if (ultimaLineaReemplazo != null)
                LineaSeleccionada = pedido.FirstOrDefault(p =>
                        p.CodigoProducto == ultimaLineaReemplazo.CodigoProducto &&
                        p.CodigoMenuPadre == ultimaLineaReemplazo.CodigoMenuPadre &&
                        p.Nombre == ultimaLineaReemplazo.Nombre
                    )?.Linea ?? 1;

            // Re-renders so the replaced lines and the new selection show.
            StateHasChanged();
        }

        // Abrir el teclado numérico en un dialogo y devolver la respuesta
        private async Task<double?> AbrirTecladoNumerico(string titulo = "Ingrese el precio manual")
        {
            // Shows the keypad with the given title and creates a fresh `TaskCompletionSource`.
            // The returned task stays pending until `AceptarTecladoNumerico` or
            // `CancelarTecladoNumerico` completes it.
            tituloTecladoNumerico = titulo;
            mostrarTecladoNumerico = true;
            tcsTeclado = new TaskCompletionSource<double?>();
            StateHasChanged();
            return await tcsTeclado.Task;
        }

        // Llamado desde el dialogo cuando se acepta
        private async Task AceptarTecladoNumerico(double? valor)
        {
            mostrarTecladoNumerico = false;
            // `TrySetResult` does not throw if the task is already completed, and `?.` covers the
            // case where no request is open. `InvokeAsync` runs the re-render on the renderer's
            // context.
            tcsTeclado?.TrySetResult(valor);
            await InvokeAsync(StateHasChanged);
        }

        // Llamado desde el dialogo cuando se cancela
        private async Task CancelarTecladoNumerico()
        {
            mostrarTecladoNumerico = false;
            // Completing with null is how callers such as `SeleccionarLinea` detect a cancel.
            tcsTeclado?.TrySetResult(null);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Checks the price-change permission and rejects subtotal, discount, increment and
        /// negative lines, then only opens the confirmation dialog. The change itself happens in
        /// `ConfirmarInvitacionProducto`.
        /// </summary>
        private async Task InvitarProducto()
        {
            if (!EstadoGlobalService.TienePermiso("CambioPrecios"))
            {
                EstadoGlobalService.Notificar("No tienes permiso para invitar productos.", "error");
                return;
            }

            var selected = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
            if (selected == null)
                return;

            if (selected.Tipo == "S" || selected.Tipo == "D" || selected.Tipo == "I")
            {
                EstadoGlobalService.Notificar("No se puede invitar una linea de Descuento, Incremento o Subtotal", "error");
                return;
            }

            if (selected.LineaNegativa)
            {
                EstadoGlobalService.Notificar("No se puede invitar una linea en negativo", "error");
                return;
            }

            tituloInvitar = "Invitar producto";
            textoInvitar = "¿Desea marcar este producto como invitado (precio 0€)?";
            textoBotonInvitar = "Aceptar";
            mostrarDialogoInvitar = true;
        }

        private void ConfirmarInvitacionProducto()
        {
            var selected = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
            if (selected == null)
                return;

            // The record copies the line with price and amount at zero and `ProductoInvitado` set
            // to 1. `PrecioReal` keeps the amount before inviting, for example 2 × 3.50 = 7.00.
            // The waiter is copied from the line, not taken from the current user.
            var productoInvitado = new PedidoDTO
            {
                CodigoProducto = selected.CodigoProducto,
                Cantidad = selected.Cantidad,
                Nombre = selected.Nombre,
                PrecioUnitario = 0,
                ImporteLinea = 0,
                Linea = selected.Linea,
                PrecioNivel = selected.PrecioNivel,
                Tipo = selected.Tipo,
                TipMenu = selected.TipMenu,
                CodigoMenuPadre = selected.CodigoMenuPadre,
                Peso = selected.Peso,
                Grupo = selected.Grupo,
                GrupoAsociado = selected.GrupoAsociado,
                EsAsociado = selected.EsAsociado,
                PrecioReal = selected.Cantidad * selected.PrecioUnitario,
                NrMesa = MesaNumero,
                NrTienda = selected.NrTienda,
                TipoIVA = selected.TipoIVA,
                Cocina = selected.Cocina,
                Articulo2 = selected.Articulo2,
                Camarero = selected.Camarero,
                Tamano = selected.Tamano,
                GrupoCocina = selected.GrupoCocina,
                ProductoInvitado = 1
            };

            // The record is added before the shown line is zeroed. `PrecioReal` above was computed
            // from the line's price, which is then set to zero.
            productosAgregados.Add(productoInvitado);

            // Modificar el estado del producto original
            selected.PrecioUnitario = 0;
            // The line keeps its quantity and number; only its price and amount become zero.
            selected.ImporteLinea = 0;

            // The dialog closes after the change, so a second confirm needs the dialog opened
            // again.
            mostrarDialogoInvitar = false;

            // Re-renders so the zeroed line shows.
            StateHasChanged();
        }

        /// <summary>
        /// With pending changes, it validates sold units and then asks to accept them. With none,
        /// it frees the table, using retries, and returns to the table list when `SalonActivo` is
        /// 0, or to the dining rooms otherwise.
        /// </summary>
        private async Task Cancel()
        {
            if (productosAgregados.Any())
            {
                // If validation fails, no dialog opens and nothing else happens.
                if (!ValidarUnidadesVendidasAntesDeEnviar())
                {
                    return; // no enviar
                }

                tituloCancelar = "Confirmación";
                textoCancelar = "¿Desea aceptar los cambios realizados?";
                botonCancelar = "Aceptar";
                mostrarDialogoCancelar = true;
            }
            else
            {
                // No hay nada nuevo: solo desocupar y volver
                isLoading = true;

                // `isLoading` is set only around this call; the navigation follows it.
                await EjecutarConReintento(
                    () => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv));

                // `isLoading` is cleared before navigating, once the retried call has finished.
                isLoading = false;

                if (EstadoGlobalService.SalonActivo == 0)
                {
                    // `SalonActivo` 0 returns to the table list for this table's number.
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                }
                else
                {
                    NavigationManager.NavigateTo("/salones");
                }
            }
        }

        /// <summary>
        /// Runs from the cancel dialog. It frees the table with a single call, without the retry
        /// wrapper, and leaves. The pending records are not sent here. The two `false` arguments
        /// mean no forced reload and no history replacement.
        /// </summary>
        private async Task CancelarYSalir()
        {
            await MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv);
            mostrarDialogoCancelar = false;
            if (EstadoGlobalService.SalonActivo == 0)
            {
                NavigationManager.NavigateTo($"/listamesas/{MesaNumero}", false, false);
            }
            else
            {
                NavigationManager.NavigateTo("/salones", false, false);
            }
        }

        /// <summary>
        /// Requires the charging permission and no pending changes. Both outcomes free the table
        /// first. When no invoice has been printed and neither repeat-invoice nor the
        /// TBAI-with-total case holds, the user is told to print first and sent back. Otherwise it
        /// goes to the payment page for the table and selected client.
        /// </summary>
        private async Task CobrarMesaAsync()
        {
            EstadoGlobalService.CerrarMenu();

            if (!EstadoGlobalService.TienePermiso("CobroTelecomanda"))
            {
                EstadoGlobalService.Notificar("No tienes permiso para cobrar desde la telecomanda.", "error");
                return;
            }

            if (productosAgregados?.Any() == true)
            {
                EstadoGlobalService.Notificar("No es posible cobrar la comanda, debe aceptar o cancelar los cambios realizados", "info");
                return;
            }

            // `EsTbai` comes from the global configuration and, with a positive total, is enough
            // to go to payment.
            bool esTbai = EstadoGlobalService.Configuracion.EsTbai;
            // `RepetirFacturaCobro` being active is also enough on its own to reach payment.
            bool repetirFacturaCobro = EstadoGlobalService.Configuracion.EstaActivo("RepetirFacturaCobro");
            bool tieneTotalPedido = TotalPedidoFinal > 0;

            // For example, TBAI on with a total of 25.00 makes this true, so payment opens even if
            // no invoice has been printed.
            bool debeExigirFacturaImpresa = esTbai && tieneTotalPedido;

            // All three must hold to take the print-first path: no invoice printed, repeat-invoice
            // off, and not the TBAI case.
            if (impresoFactura == 0 && !repetirFacturaCobro && !debeExigirFacturaImpresa)
            {
                cargando = true;

                await EjecutarConReintento(
                    () => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv));

                cargando = false;
                EstadoGlobalService.Notificar("Debe imprimir primero la factura.", "info");

                if (EstadoGlobalService.SalonActivo == 0)
                {
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                }
                else
                {
                    NavigationManager.NavigateTo("/salones");
                }
            }
            else
            {
                cargando = true;

                await EjecutarConReintento(
                    () => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv));

                cargando = false;

                // `clienteSeleccionado.Cliente` is placed in the payment route after the table
                // number.
                NavigationManager.NavigateTo($"/cobros/{MesaNumero}/{clienteSeleccionado.Cliente}");
            }
        }

        /// <summary>
        /// Accepts only "D" (discount) or "I" (increment). The percentage is read from the existing
        /// line's `Descuento`, so a line of that type must already exist along with a subtotal.
        /// Once the pair is removed, a base of zero or less returns without adding a new pair.
        /// </summary>
        private void AplicarRecalculoPorcentaje(string tipoAjuste)
        {
            if (tipoAjuste != "D" && tipoAjuste != "I")
                return;

            var lineaPorcentaje = pedido.FirstOrDefault(p => p.Tipo == tipoAjuste);
            var lineaSubtotal = pedido.FirstOrDefault(p => p.Tipo == "S");

            if (lineaPorcentaje == null || lineaSubtotal == null)
                return;

            double porcentaje = lineaPorcentaje.Descuento;

            // The existing percentage line and its subtotal (the line just before it) are removed
            // from both the order and the pending changes before they are rebuilt, so only one pair
            // exists; the other kind's pair stays.
            pedido.RemoveAll(p => p.Tipo == tipoAjuste || p.Tipo == "S" && p.Linea == lineaPorcentaje.Linea - 1);
            productosAgregados.RemoveAll(p => p.Tipo == tipoAjuste || p.Tipo == "S" && p.Linea == lineaPorcentaje.Linea - 1);

            // The base is every line except subtotals, discounts and increments, so it includes
            // the other adjustment's source lines but not its amount.
            double baseImponible = pedido.Where(p => p.Tipo != "S" && p.Tipo != "D" && p.Tipo != "I").Sum(p => p.ImporteLinea);
            if (baseImponible <= 0) return;

            // For example, a base of 80.00 at 10% gives 8.00. A discount applies -8.00 with the
            // description "10.00 %Dto sobre 80.00".
            double importeCalculado = Math.Round(baseImponible * (porcentaje / 100.0), 2);
            double importeAplicar = tipoAjuste == "D" ? -importeCalculado : importeCalculado;

            string descripcionAjuste = tipoAjuste == "D"
                ? $"{porcentaje:0.00} %Dto sobre {baseImponible:0.00}"
                : $"{porcentaje:0.00} %Inc. sobre {baseImponible:0.00}";

            // The subtotal line carries the base as its amount, with zero price and VAT type 0.
            var nuevoSubtotal = new PedidoDTO
            {
                CodigoProducto = 999990,
                Nombre = "Subtotal",
                PrecioUnitario = 0,
                ImporteLinea = baseImponible,
                TipoIVA = 0,
                Tipo = "S",
                NrMesa = MesaNumero,
                NrTienda = localyTpv.Local,
                Camarero = EstadoGlobalService.CamareroActual.Cajero
            };

            // The unit price holds the unsigned amount and `ImporteLinea` the signed one.
            // `Descuento` keeps the percentage so the next recalculation can read it back.
            var nuevoPorcentaje = new PedidoDTO
            {
                CodigoProducto = 0,
                Grupo = 0,
                Nombre = descripcionAjuste,
                PrecioUnitario = importeCalculado,
                ImporteLinea = importeAplicar,
                TipoIVA = 0,
                Tipo = tipoAjuste,
                NrMesa = MesaNumero,
                NrTienda = localyTpv.Local,
                Camarero = EstadoGlobalService.CamareroActual.Cajero,
                Descuento = porcentaje
            };

            // The subtotal takes the next number and the percentage line the one after; for
            // example, a highest number of 12 gives 13 and 14. That places the subtotal at the
            // percentage line's number minus one, which the removal step relies on.
            int linea = pedido.Count > 0 ? pedido.Max(p => p.Linea) + 1 : 1;
            nuevoSubtotal.Linea = linea;
            nuevoPorcentaje.Linea = linea + 1;

            pedido.Add(nuevoSubtotal);
            pedido.Add(nuevoPorcentaje);

            // Both lines are also pending changes, so they are sent with the rest when accepted.
            productosAgregados.Add(nuevoSubtotal);
            productosAgregados.Add(nuevoPorcentaje);

            StateHasChanged();
        }

        /// <summary>
        /// Rejects lines of type "N", subtotals and negative lines. A served line can be unmarked
        /// only if it was marked in this session, and unmarking removes every served record pending
        /// for that line number. Marking adds a record with zero quantity and amount, which is the
        /// shape the session check looks for.
        /// </summary>
        private void AlternarServido(int linea)
        {
            var productoOriginal = pedido.FirstOrDefault(p => p.Linea == linea);

            if (productoOriginal == null)
                return;

            if (productoOriginal.Tipo == "N" || productoOriginal.Tipo == "S" || productoOriginal.LineaNegativa)
            {
                EstadoGlobalService.Notificar("No se puede marcar como servido este tipo de línea.", "error");
                return;
            }

            if (productoOriginal.Servido)
            {
                // The same test as `EsServidoRecientemente`, applied to the line number.
                bool marcadoEnEstaSesion = productosAgregados.Any(p =>
                    p.Linea == linea &&
                    p.Servido &&
                    p.Cantidad == 0 &&
                    p.ImporteLinea == 0);

                if (!marcadoEnEstaSesion)
                {
                    EstadoGlobalService.Notificar("Este producto ya fue marcado como servido y no puede desmarcarse.", "error");
                    return;
                }

                productoOriginal.Servido = false;

                // Eliminar solo los registros que marcan el servicio actual.
                productosAgregados.RemoveAll(p => p.Linea == linea && p.Servido);
            }
            else
            {
                // Marking sets the flag on the shown line before adding its served record.
                productoOriginal.Servido = true;

                // Unlike the invitation record, the waiter here is the current user.
                var productoServido = new PedidoDTO
                {
                    CodigoProducto = productoOriginal.CodigoProducto,
                    Cantidad = 0,
                    Nombre = productoOriginal.Nombre,
                    PrecioUnitario = productoOriginal.PrecioUnitario,
                    ImporteLinea = 0,
                    Linea = productoOriginal.Linea,
                    PrecioNivel = productoOriginal.PrecioNivel,
                    Tipo = productoOriginal.Tipo,
                    TipMenu = productoOriginal.TipMenu,
                    CodigoMenuPadre = productoOriginal.CodigoMenuPadre,
                    Peso = productoOriginal.Peso,
                    Grupo = productoOriginal.Grupo,
                    GrupoAsociado = productoOriginal.GrupoAsociado,
                    EsAsociado = productoOriginal.EsAsociado,
                    PrecioReal = productoOriginal.PrecioReal,
                    NrMesa = MesaNumero,
                    NrTienda = productoOriginal.NrTienda,
                    TipoIVA = productoOriginal.TipoIVA,
                    Cocina = productoOriginal.Cocina,
                    Articulo2 = productoOriginal.Articulo2,
                    Camarero = EstadoGlobalService.CamareroActual.Cajero,
                    Tamano = productoOriginal.Tamano,
                    GrupoCocina = productoOriginal.GrupoCocina,
                    Servido = true
                };

                productosAgregados.Add(productoServido);
            }
        }

        /// <summary>
        /// Rebuilds the totals from scratch on every call. Lines with `GrupoAsociado` 0 are
        /// skipped, and each quantity is truncated to int, so 0.75 adds 0 and a negative quantity
        /// reduces the total. For example, lines of group 4 with 2 and 1 give 3.
        /// </summary>
        private void RecalcularVentasPorGrupoAsociado()
        {
            ventasPorGrupoAsociado.Clear();

            // Total de productos vendidos por GrupoAsociado en pedido
            foreach (var linea in pedido.Where(p => p.GrupoAsociado != 0))
            {
                if (!ventasPorGrupoAsociado.ContainsKey(linea.GrupoAsociado))
                    ventasPorGrupoAsociado[linea.GrupoAsociado] = 0;

                ventasPorGrupoAsociado[linea.GrupoAsociado] += (int)linea.Cantidad;
            }
        }

        #endregion
    }
}
