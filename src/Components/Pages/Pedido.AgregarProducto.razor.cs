/*
 * Handles the order-line editing of the Pedido page: removing the selected line, adding percentage
 * discount or surcharge lines, and running a newly picked product through the steps that add it to
 * the order. AgregarProductoAlPedido first resolves a price from the active price level, then
 * passes the product through a chain of AgregarPedidoHelper steps (half-and-half pizza, pending
 * extras, size, combined product, stock, manual price, weight, menu, grouping and finally a new
 * line), and stops at the first step that reports it handled the product. The steps share the
 * in-memory `pedido` list and `_agregarState`, and after a step that handles the product the
 * component copies the relevant state fields back into its own fields. The helpers receive the
 * discount and surcharge methods as callbacks only when the customer discount or table increment
 * is nonzero. They also receive DesplazarTablaAlFinal so that they can scroll the order table.
 */
using PrivoLor.Helpers;
using PrivoLor.Services;
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace PrivoLor.Components.Pages
{
    public partial class Pedido : BaseComponentWithReintento
    {
        #region Delete Product
        /// <summary>
        /// Needs the "DevolucionesVentas" permission; without it a notification is shown and
        /// nothing changes. It does not remove the line itself: it records the selected line in
        /// productoPendienteEliminar and then awaits ConfirmarEliminacionProducto. That call takes
        /// no arguments, so the field must be assigned before it.
        /// </summary>
        private async Task EliminarProducto()
        {
            if (!EstadoGlobalService.TienePermiso("DevolucionesVentas"))
            {
                EstadoGlobalService.Notificar("No tienes permiso para eliminar productos.", "error");
                return;
            }

            // Matches on Linea against LineaSeleccionada, and the first match wins if several
            // lines share a number. When nothing matches, for example when no line is selected, it
            // returns silently with no notification.
            var lineaAEliminar = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
            if (lineaAEliminar == null) return;

            productoPendienteEliminar = lineaAEliminar;

            await ConfirmarEliminacionProducto();
        }

        /// <summary>
        /// True only when both configuration flags, "HistoricoDevoluciones" and
        /// "HistoricoTeclaCDevoluciones", are active. If either one is off, the result is false.
        /// </summary>
        private bool DebeGrabarHistoricoTeclaC()
        {
            return EstadoGlobalService.Configuracion.EstaActivo("HistoricoDevoluciones") &&
                   EstadoGlobalService.Configuracion.EstaActivo("HistoricoTeclaCDevoluciones");
        }
        #endregion

        #region LLamada desde CodigoProducto
        /// <summary>
        /// Appends a "Subtotal" line (Tipo "S") and a negative discount line (Tipo "D") computed
        /// over the current sale lines. The method has no await, so it finishes synchronously and
        /// then asks the component to re-render. localyTpv and CamareroActual are dereferenced with
        /// the null-forgiving operator, so both must be set before this is called.
        /// </summary>
        private async Task AplicarDescuentoDesdeCodigoAsync(double porcentaje)
        {
            if (porcentaje == 0) return;

            // Re-applying clears the earlier discount line together with every subtotal line, so
            // only one subtotal/discount pair remains. Subtotal lines are removed only when a
            // discount line exists.
            if (pedido.Any(p => p.Tipo == "D")) 
            {
                pedido.RemoveAll(p => p.Tipo == "D" || p.Tipo == "S"); 
            }   

            // The base excludes subtotal and discount lines but still includes surcharge ("I")
            // lines. When the base is zero or negative the method returns without a message.
            var lineasVenta = pedido.Where(p => p.Tipo != "S" && p.Tipo != "D");
            double sumaTotal = lineasVenta.Sum(p => p.ImporteLinea);
            if (sumaTotal <= 0) return;

            // Example: 10 % over a base of 45.50 gives 4.55. Math.Round with two digits uses the
            // default to-even rule at exact midpoints.
            double importeDescuento = Math.Round(sumaTotal * (porcentaje / 100), 2);

            var pedidoSubtotal = new PedidoDTO
            {
                CodigoProducto = 999990,
                Nombre = "Subtotal",
                PrecioUnitario = 0,
                ImporteLinea = sumaTotal,
                TipoIVA = 0,
                Tipo = "S",
                NrMesa = MesaNumero,
                NrTienda = localyTpv!.Local,
                Camarero = EstadoGlobalService.CamareroActual!.Cajero
            };

            // The amount is stored as a positive PrecioUnitario and a negative ImporteLinea, so
            // adding up ImporteLinea subtracts it. The label is formatted with the current
            // culture.
            var pedidoDescuento = new PedidoDTO
            {
                CodigoProducto = 0,
                Grupo = 0,
                Nombre = $"{porcentaje:0.00} %Dto sobre {sumaTotal:0.00}",
                PrecioUnitario = importeDescuento,
                ImporteLinea = -importeDescuento,
                TipoIVA = 0,
                Tipo = "D",
                NrMesa = MesaNumero,
                NrTienda = localyTpv!.Local,
                Camarero = EstadoGlobalService.CamareroActual!.Cajero,
                Descuento = porcentaje
            };

            int siguienteLinea = pedido.Count > 0 ? pedido.Max(p => p.Linea) + 1 : 1;

            pedidoSubtotal.Linea = siguienteLinea;
            pedidoDescuento.Linea = siguienteLinea + 1;

            pedido.Add(pedidoSubtotal);
            pedido.Add(pedidoDescuento);

            StateHasChanged();
        }

        /// <summary>
        /// Mirror of the discount method that appends a subtotal and a positive surcharge line
        /// (Tipo "I"). Unlike the discount method, it notifies an error when there is nothing to
        /// apply the surcharge to.
        /// </summary>
        private async Task AplicarIncrementoDesdeCodigoAsync(double porcentaje)
        {
            if (porcentaje == 0) return;

            // Only a previous surcharge triggers the cleanup, which removes surcharge and subtotal
            // lines but leaves any discount line in place.
            if (pedido.Any(p => p.Tipo == "I"))
            {
                pedido.RemoveAll(p => p.Tipo == "I" || p.Tipo == "S");
            }   

            // Discount lines are excluded from the base, so a surcharge is computed on the amount
            // before discount. Example: lines worth 20.00 and a discount of -2.00 with 5 % give a
            // base of 20.00 and a surcharge of 1.00.
            var lineasVenta = pedido.Where(p => p.Tipo != "S" && p.Tipo != "D");

            double sumaTotal = lineasVenta.Sum(p => p.ImporteLinea);
            if (sumaTotal <= 0) 
            {
                EstadoGlobalService.Notificar("No se puede aplicar un incremento a un pedido vacío.", "error");
                return;
            }
                
            double importeIncremento = Math.Round(sumaTotal * (porcentaje / 100), 2);

            var pedidoSubtotal = new PedidoDTO
            {
                CodigoProducto = 999990,
                Nombre = "Subtotal",
                PrecioUnitario = 0,
                ImporteLinea = sumaTotal,
                TipoIVA = 0,
                Tipo = "S",
                NrMesa = MesaNumero,
                NrTienda = localyTpv!.Local,
                Camarero = EstadoGlobalService.CamareroActual!.Cajero
            };

            var pedidoIncremento = new PedidoDTO
            {
                CodigoProducto = 0,
                Grupo = 0,
                Nombre = $"{porcentaje:0.00} %Inc. sobre {sumaTotal:0.00}",
                PrecioUnitario = importeIncremento,
                ImporteLinea = importeIncremento,
                TipoIVA = 0,
                Tipo = "I",
                NrMesa = MesaNumero,
                NrTienda = localyTpv!.Local,
                Camarero = EstadoGlobalService.CamareroActual!.Cajero,
                Descuento = porcentaje
            };

            int siguienteLinea = pedido.Count > 0 ? pedido.Max(p => p.Linea) + 1 : 1;

            pedidoSubtotal.Linea = siguienteLinea;
            pedidoIncremento.Linea = siguienteLinea + 1;

            pedido.Add(pedidoSubtotal);
            pedido.Add(pedidoIncremento);

            StateHasChanged();
        }
        #endregion

        #region Productos
        /// <summary>
        /// The order of the steps below matters, because each helper call may consume the product
        /// and end the method. Half-and-half and pending-extras handling must run before the size
        /// and combined-product steps, and stock, manual price and weight run only for products
        /// that reach the normal path.
        /// </summary>
        private async Task AgregarProductoAlPedido(ProductoDTO producto)
        {
            string tamanoSeleccionado = "";
            int codigoTamanoSeleccionado = 0;
            
            // Clears the size left in the shared state by the previous product so that later steps
            // cannot pick it up.
            _agregarState.TamanoSeleccionado = "";
            _agregarState.CodigoTamanoSeleccionado = 0;

            // Determinar el precio inicial
            double precioSeleccionado = NivelSeleccionado switch
            {
                CABECERA.NivelPrecios.Uno => producto.Precio,
                CABECERA.NivelPrecios.Dos => producto.Precio1,
                CABECERA.NivelPrecios.Tres => producto.Precio2,
                CABECERA.NivelPrecios.Cuatro => producto.Precio3,
                _ => producto.Precio
            };

            // Asks for a manual price only when the level price is zero, "ConfirmarPrecioCero" is
            // active, the type is not "N", and the product is neither the half-and-half pizza
            // (name compared trimmed and case-insensitively) nor a type "M" product with a nonzero
            // Grupo.
            if (precioSeleccionado == 0 &&
            EstadoGlobalService.Configuracion.EstaActivo("ConfirmarPrecioCero") &&
            producto.Tipo != "N" &&
            !(string.Equals(producto.Nombre?.Trim(), "Pizza Mitad y Mitad", StringComparison.OrdinalIgnoreCase) || (producto.Tipo == "M" && producto.Grupo != 0)))
            {
                // A user without either permission gets no prompt and continues with the zero
                // price. Cancelling the keypad aborts the whole addition.
                if (EstadoGlobalService.TienePermiso("CambioPrecios") || EstadoGlobalService.TienePermiso("PermitirPrecioCero"))
                {
                    var nuevoPrecio = await AbrirTecladoNumerico("Ingrese el precio manual");
                    if (!nuevoPrecio.HasValue) return;
                    precioSeleccionado = nuevoPrecio.Value;
                }
            }

            // Intentar procesar como Pizza Mitad y Mitad
            var mitadMitadInit = await AgregarPedidoHelper.TryIniciarPizzaMitadMitadAsync(
                producto, tamanoSeleccionado, codigoTamanoSeleccionado, precioSeleccionado, NivelSeleccionado,
                MesaNumero, EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                pedido, _agregarState, DesplazarTablaAlFinal);

            // The helper started a half-and-half pizza. The selected line and the pizza-tracking
            // fields are copied from the shared state so that the page shows them, and the method
            // stops there.
            if (mitadMitadInit.Iniciado)
            {
                LineaSeleccionada = mitadMitadInit.LineaSeleccionada;
                if (mitadMitadInit.NuevoGrupoActual.HasValue) GrupoActual = mitadMitadInit.NuevoGrupoActual.Value;
                esperandoMitadMitad = _agregarState.EsperandoMitadMitad;
                esperandoExtras = _agregarState.EsperandoExtras;
                contadorProductos = _agregarState.ContadorProductos;
                precioMasAlto = _agregarState.PrecioMasAlto;
                sumaExtras = _agregarState.SumaExtras;
                pizzaMitadMitad = _agregarState.PizzaMitadMitad;
                mitadesPizza = _agregarState.MitadesPizza;
                return;
            }

            // Manejar secuenciación de mitades y extras
            if (_agregarState.EsperandoMitadMitad && 
                !string.Equals(producto.Tipo, "Ex", StringComparison.OrdinalIgnoreCase) && 
                !string.Equals(producto.Tipo, "N", StringComparison.OrdinalIgnoreCase))
            {
                // While a half-and-half pizza waits for its halves, every product that is not an
                // extra ("Ex") or an "N" type is offered size selection first. The lambda adapts
                // the component's size picker into the tuple the helper expects and yields null on
                // cancel.
                var selTamMitad = await AgregarPedidoHelper.SeleccionarTamanoSiProcedeAsync(
                    producto, NivelSeleccionado, false,
                    async p => 
                    {
                        var res = await SeleccionarTamañoProducto(p);
                        return res.HasValue ? (res.Value.Nombre, res.Value.Tamaño, res.Value.Precio, res.Value.Precio1, res.Value.Precio2, res.Value.Precio3) : null;
                    },
                    _agregarState);
                
                // If the product has any size enabled, a cancelled selection aborts. A product
                // with no sizes continues with the level price.
                if (producto.Activa1 || producto.Activa2 || producto.Activa3) 
                {
                    if (!selTamMitad.Seleccionado) return;
                }

                if (selTamMitad.Seleccionado)
                {
                    tamanoSeleccionado = selTamMitad.Nombre;
                    codigoTamanoSeleccionado = selTamMitad.Codigo;
                    precioSeleccionado = selTamMitad.NuevoPrecio;
                }
            }

            // Runs on every product. It reports Processed when the product was consumed as a half
            // of the pending pizza, and in that case the state is synced and the method ends.
            var mitadMitadProcess = await AgregarPedidoHelper.ProcesarEntradaMientrasMitadMitadAsync(
                producto, tamanoSeleccionado, codigoTamanoSeleccionado, precioSeleccionado, NivelSeleccionado,
                MesaNumero, EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                pedido, _agregarState, DesplazarTablaAlFinal);

            if (mitadMitadProcess.Procesado)
            {
                LineaSeleccionada = mitadMitadProcess.LineaSeleccionada ?? LineaSeleccionada;
                if (mitadMitadProcess.NuevoGrupoActual.HasValue) GrupoActual = mitadMitadProcess.NuevoGrupoActual.Value;
                esperandoMitadMitad = _agregarState.EsperandoMitadMitad;
                esperandoExtras = _agregarState.EsperandoExtras;
                contadorProductos = _agregarState.ContadorProductos;
                precioMasAlto = _agregarState.PrecioMasAlto;
                sumaExtras = _agregarState.SumaExtras;
                pizzaMitadMitad = _agregarState.PizzaMitadMitad;
                mitadesPizza = _agregarState.MitadesPizza;
                return;
            }

            // Lets a pending product collect extras. The discount and increment re-application
            // callbacks are passed only when clienteSeleccionado.Descuento or
            // mesaSeleccionada.Incremento is nonzero, so both objects must be non-null here.
            var extraEsperando = await AgregarPedidoHelper.ProcesarExtraMientrasEsperandoExtrasAsync(
                producto, precioSeleccionado, NivelSeleccionado,
                MesaNumero, EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                pedido, _agregarState, DesplazarTablaAlFinal,
                clienteSeleccionado.Descuento != 0 ? () => AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento) : null,
                mesaSeleccionada.Incremento != 0 ? () => AplicarIncrementoDesdeCodigoAsync(mesaSeleccionada.Incremento) : null);

            if (extraEsperando.Procesado)
            {
                LineaSeleccionada = extraEsperando.LineaSeleccionada ?? LineaSeleccionada;
                if (extraEsperando.NuevoGrupoActual.HasValue) GrupoActual = extraEsperando.NuevoGrupoActual.Value;
                esperandoMitadMitad = _agregarState.EsperandoMitadMitad;
                esperandoExtras = _agregarState.EsperandoExtras;
                contadorProductos = _agregarState.ContadorProductos;
                precioMasAlto = _agregarState.PrecioMasAlto;
                sumaExtras = _agregarState.SumaExtras;
                pizzaMitadMitad = _agregarState.PizzaMitadMitad;
                mitadesPizza = _agregarState.MitadesPizza;
                return;
            }

            // When a non-extra arrives, the pending half-and-half is closed. The state is synced
            // but the method goes on, so the same product is still added normally.
            if (AgregarPedidoHelper.CerrarMitadMitadSiNoEsExtra(producto, _agregarState))
            {
                esperandoMitadMitad = _agregarState.EsperandoMitadMitad;
                esperandoExtras = _agregarState.EsperandoExtras;
                contadorProductos = _agregarState.ContadorProductos;
                precioMasAlto = _agregarState.PrecioMasAlto;
                sumaExtras = _agregarState.SumaExtras;
                pizzaMitadMitad = _agregarState.PizzaMitadMitad;
                mitadesPizza = _agregarState.MitadesPizza;
            }

            // May open the text keypad to obtain a name. A blank or cancelled name aborts the
            // addition.
            var nombrePedido = await AgregarPedidoHelper.AsegurarNombreProductoAsync(producto.Nombre, AbrirTecladoTexto);
            if (string.IsNullOrWhiteSpace(nombrePedido))
            {
                return;
            }

            // Seleccionar Tamaño normal (ya probado el GMPizza si aplicaba)
            if (!string.Equals(producto.Tipo, "Ex", StringComparison.OrdinalIgnoreCase))
            {
                // The second argument tells the helper whether a combined product is in progress.
                var selTam = await AgregarPedidoHelper.SeleccionarTamanoSiProcedeAsync(
                    producto, NivelSeleccionado, _agregarState.ProductoCombinado != null,
                    async p => {
                        var res = await SeleccionarTamañoProducto(p);
                        return res.HasValue ? (res.Value.Nombre, res.Value.Tamaño, res.Value.Precio, res.Value.Precio1, res.Value.Precio2, res.Value.Precio3) : null;
                    },
                    _agregarState);
                // Same rule as above: a product with enabled sizes requires a chosen size.
                if (producto.Activa1 || producto.Activa2 || producto.Activa3)
                {
                    if (!selTam.Seleccionado) return;
                }

                if (selTam.Seleccionado)
                {
                    tamanoSeleccionado = selTam.Nombre;
                    codigoTamanoSeleccionado = selTam.Codigo;
                    precioSeleccionado = selTam.NuevoPrecio;
                }
            }

            // Intentar iniciar Combinado
            var combinadoInit = await AgregarPedidoHelper.TryIniciarCombinadoAsync(
                producto, nombrePedido, precioSeleccionado, NivelSeleccionado,
                MesaNumero, EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                pedido, _agregarState, DesplazarTablaAlFinal);

            // When a combined product starts, the component keeps a reference to it and to the
            // group it came from, so that the next pick completes it.
            if (combinadoInit.Iniciado)
            {
                productoCombinado = _agregarState.ProductoCombinado;
                GrupoOriginal = _agregarState.GrupoOriginal;
                GrupoActual = combinadoInit.NuevoGrupoActual ?? GrupoActual;
                LineaSeleccionada = combinadoInit.LineaSeleccionada;
                return;
            }
            
            // Completar Combinado o Procesar Extra centrales
            if (_agregarState.ProductoCombinado != null)
            {
                // A second product picked while a combined product is pending completes it, but
                // another combined product ("C") is rejected.
                if (string.Equals(producto.Tipo, "C", StringComparison.OrdinalIgnoreCase))
                {
                    EstadoGlobalService.Notificar("❌ No se puede combinar un combinado con otro combinado.", "error");
                    return;
                }

                // Always returns after this call, completed or not, so a product picked during a
                // pending combined product never reaches the normal add path.
                var completarRes = await AgregarPedidoHelper.TryCompletarCombinadoAsync(
                    producto, NivelSeleccionado,
                    async p => {
                        var res = await SeleccionarTamañoProducto(p);
                        return res.HasValue ? (res.Value.Nombre, res.Value.Tamaño, res.Value.Precio, res.Value.Precio1, res.Value.Precio2, res.Value.Precio3) : null;
                    },
                    pedido, _agregarState, Logger,
                    clienteSeleccionado.Descuento != 0 ? () => AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento) : null,
                    mesaSeleccionada.Incremento != 0 ? () => AplicarIncrementoDesdeCodigoAsync(mesaSeleccionada.Incremento) : null);
                
                if (completarRes.Completado)
                {
                    productoCombinado = _agregarState.ProductoCombinado;
                    GrupoActual = completarRes.NuevoGrupoActual ?? GrupoActual;
                }
                return;
            }

            // Only extras get a manual price prompt at this point. Normal products are asked
            // later, after the stock check.
            if (string.Equals(producto.Tipo, "Ex", StringComparison.OrdinalIgnoreCase))
            {
                var precioManualRes = await AgregarPedidoHelper.SolicitarPrecioManualSiRequeridoAsync(
                    NivelSeleccionado, _agregarState.ProductoCombinado != null, producto.Tipo, producto.PVPManual, 
                    () => AbrirTecladoNumerico("Ingrese el precio manual"));
                if (precioManualRes.Aceptado) precioSeleccionado = precioManualRes.NuevoPrecio;
            }

            // Handles extras outside a half-and-half pizza. Any size it picks is read back from
            // the shared state.
            var extraNormalRes = await AgregarPedidoHelper.ProcesarExtraFueraDeMitadMitadAsync(
                producto, NivelSeleccionado,
                MesaNumero, EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                pedido, _agregarState,
                async p => 
                {
                    var res = await SeleccionarTamañoProducto(p);
                    return res.HasValue ? (res.Value.Nombre, res.Value.Tamaño, res.Value.Precio, res.Value.Precio1, res.Value.Precio2, res.Value.Precio3) : null;
                },
                DesplazarTablaAlFinal, Logger,
                clienteSeleccionado.Descuento != 0 ? () => AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento) : null,
                mesaSeleccionada.Incremento != 0 ? () => AplicarIncrementoDesdeCodigoAsync(mesaSeleccionada.Incremento) : null,
                nombrePedido, precioSeleccionado);

            if (extraNormalRes.Procesado)
            {
                tamanoSeleccionado = _agregarState.TamanoSeleccionado;
                codigoTamanoSeleccionado = _agregarState.CodigoTamanoSeleccionado;
                LineaSeleccionada = extraNormalRes.LineaSeleccionada ?? LineaSeleccionada;
                if (extraNormalRes.NuevoGrupoActual.HasValue) GrupoActual = extraNormalRes.NuevoGrupoActual.Value;
                return;
            }

            // An extra that the helper did not accept is dropped.
            if (string.Equals(producto.Tipo, "Ex", StringComparison.OrdinalIgnoreCase)) return;

            // Verificar Stock Automático y Actualizar Precio
            var stockRes = await AgregarPedidoHelper.VerificarStockYActualizarAsync(
                producto,
                () => CargarConReintento(() => StockService.ObtenerStockDisponible(producto.Codigo), operacionNombre: "AgregarProductoAlPedido"),
                (mensaje, tipo) => EstadoGlobalService.Notificar(mensaje, tipo));
                
            // The stock is read through CargarConReintento, and the helper shows its messages
            // through the notification callback. When the product is unavailable, nothing is
            // added.
            if (!stockRes.Disponible) return;

            var precioManualProd = await AgregarPedidoHelper.SolicitarPrecioManualSiRequeridoAsync(
                NivelSeleccionado, _agregarState.ProductoCombinado != null, producto.Tipo, producto.PVPManual, 
                () => AbrirTecladoNumerico("Ingrese el precio manual"));
                
            if (precioManualProd.Aceptado) 
            {
                precioSeleccionado = precioManualProd.NuevoPrecio;
            }
            
            // The defaults describe one unit with no per-weight price. They are kept when the
            // weight step does not apply.
            double pesoSeleccionado = 1;
            double precioPeso = 0;
            
            var pesoRes = await AgregarPedidoHelper.ProcesarPesoSiProcedeAsync(
                producto, NivelSeleccionado, precioSeleccionado,
                titulo => AbrirTecladoNumerico(titulo));
                
            // A weighed product replaces its price with the weight-based result. If the weight
            // step did not complete for a product with Peso 1 that is not type "M", the keypad was
            // cancelled and the addition stops.
            if (pesoRes.Procesado)
            {
                pesoSeleccionado = pesoRes.PesoSeleccionado;
                precioPeso = pesoRes.PrecioPesoBase;
                precioSeleccionado = pesoRes.NuevoPrecioSeleccionado;
            }
            else if (producto.Peso == 1 && producto.Tipo != "M")
            {
                return; // Cancelado
            }

            // Procesar Menú
            var menuResult = AgregarPedidoHelper.ProcesarMenu(producto, tamanoSeleccionado, precioSeleccionado);
            // A menu product either opens the menu dialog, with the fields that the dialog reads
            // set first, or moves the view to another group and stops. If neither applies, the
            // flow continues.
            if (menuResult.Procesado)
            {
                if (menuResult.AbrirDialogoMenu)
                {
                    codigoProductoSeleccionado = menuResult.CodigoProducto;
                    nombreMenuSeleccionado = menuResult.NombreMenu;
                    codigoMenuSeleccionado = menuResult.CodigoMenu;
                    maximoProductosSeleccionados = menuResult.MaximoProductos;
                    enlazarSeleccionado = menuResult.Enlazar;
                    editandoMenu = menuResult.EditandoMenu;
                    tamanoSeleccionadoMenu = menuResult.TamanoSeleccionadoMenu;
                    precioTamanoSeleccionadoMenu = menuResult.PrecioTamanoSeleccionadoMenu;
                    mostrarDialogoMenu = true;
                    return;
                }
                
                if (menuResult.NavegarAGrupo.HasValue)
                {
                    SelectGrupo(menuResult.NavegarAGrupo.Value);
                    return;
                }
            }

            // Cambiar vista a Grupo 2
            var grupoDestino = AgregarPedidoHelper.IntentarCambiarVistaAGrupo2(producto, _agregarState.ProductoCombinado != null);
            // Only changes the view and re-renders. It does not return, so the product is still
            // added below.
            if (grupoDestino.Procesado)
            {
                if (grupoDestino.GrupoDestino.HasValue) GrupoActual = grupoDestino.GrupoDestino.Value;
                if (grupoDestino.OcultarGrupos) MostrarGrupos = false;
                StateHasChanged();
            }

            // Agrupar producto idéntico
            var agrupar = await AgregarPedidoHelper.IntentarAgruparProductoAsync(
                pedido, producto, NivelSeleccionado, precioSeleccionado, nombrePedido, tamanoSeleccionado, AgrupaoNo,
                clienteSeleccionado.Descuento != 0 ? () => AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento) : null,
                mesaSeleccionada.Incremento != 0 ? () => AplicarIncrementoDesdeCodigoAsync(mesaSeleccionada.Incremento) : null);

            // When the helper merges the product into an existing matching line, no new line is
            // added.
            if (agrupar.Procesado)
            {
                // Se agrupó, evitamos agregar nueva línea.
                return;
            }

            // Agregar Nueva Línea de Pedido
            var nuevaLinea = await AgregarPedidoHelper.AgregarNuevaLineaAsync(
                producto, nombrePedido, tamanoSeleccionado, codigoTamanoSeleccionado, precioSeleccionado,
                precioPeso, pesoSeleccionado, NivelSeleccionado, MesaNumero, EstadoGlobalService.AppRegistrada,
                pedido, EstadoGlobalService, Logger, _gruposDeTapasAsociables,
                clienteSeleccionado.Descuento != 0 ? () => AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento) : null,
                mesaSeleccionada.Incremento != 0 ? () => AplicarIncrementoDesdeCodigoAsync(mesaSeleccionada.Incremento) : null,
                DesplazarTablaAlFinal);
                
            // The newly created line becomes the selected line.
            LineaSeleccionada = nuevaLinea.LineaSeleccionada;
        }
        #endregion        

        /// <summary>
        /// Passed to the helpers as a callback, so the table scrolls after they add lines. It calls
        /// the page's JavaScript function "scrollToBottom" on the table container.
        /// </summary>
        private async Task DesplazarTablaAlFinal()
        {
            await JSRuntime.InvokeVoidAsync("scrollToBottom", tableContainerRef);
        }
        
        /// <summary>
        /// Calls the JavaScript function "scrollToTop" on the product list container.
        /// </summary>
        private async Task ScrollToTopAsync()
        {
            await JSRuntime.InvokeVoidAsync("scrollToTop", productosScrollContainer);
        }
    }
}
