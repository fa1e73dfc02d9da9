/*
 * Shows and edits the bill of one table. On load, the page stops if another terminal holds the
 * table. If the table info has one of the fixed hour or date values checked here and a reservation
 * for today, it waits for the reservation dialog. Otherwise, and after that dialog, it validates
 * the session, occupies the table, reloads the table info, sets the level and loads the order
 * lines and invoice flags. The side menu sends discount, increment, invoice, charge, move and
 * split actions back into this component through callbacks. Discount and increment append a
 * subtotal line plus their own line to both `pedido` and `productosAgregados`, and
 * `TotalPedidoFinal` sums every line except subtotals.
 */
using Maitre7Shared.Models.DTOs;
using Maitre7Shared.Models.Tablas;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PrivoLor.Components.Layout;
using PrivoLor.Services;
using PrivoLor.Helpers;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
namespace PrivoLor.Components.Pages
{
    [Route("/total/{MesaNumero:int}")]
    [Route("/total/{MesaNumero:int}/{ClienteCodigo:double}")]
    public partial class Total : BaseComponentWithReintento
    {
        private bool isLoading = false;
        private bool _isPopoverOpen;
        /// <summary>
        /// Set during initialisation when a reservation is detected. Loading stops at that point
        /// and resumes only when `ConfirmarReservaMesa` or `RechazarReservaMesa` calls
        /// `ContinuarOcupandoMesaTotal`.
        /// </summary>
        private bool mostrarDialogoReservaPedido = false;

        [Parameter] public int MesaNumero { get; set; }
        /// <summary>
        /// Filled by the second route template; the route's `ClienteCodigo` binds here because
        /// Blazor matches parameter names case-insensitively. It is used only when no client has
        /// been selected by the time the table is occupied.
        /// </summary>
        [Parameter] public double clienteCodigo { get; set; }
        /// <summary>
        /// Can also be forced to true by the query string `desde=1` during initialisation. When
        /// true, the side menu is cleared instead of built.
        /// </summary>
        [Parameter] public bool DesdePedido { get; set; }
        /// <summary>
        /// The logger category is the `Pedido` type, not this page, so entries written here appear
        /// under that category.
        /// </summary>
        [Inject] private ILogger<Pedido> Logger { get; set; }

        int impresoFactura = 0;  // 0: No imprimido, 1: Imprimido
        int nrFactura = 0;       // 0: No tiene factura, >0: Número de factura

        /// <summary>
        /// True as soon as an invoice number exists. Without one, it is true only when the
        /// configuration has `EsTbai` set and the printed flag is above zero. For example,
        /// `nrFactura` 0 and `impresoFactura` 1 give true only under `EsTbai`.
        /// </summary>
        private bool DebeTratarComoFacturaImpresa =>
            nrFactura > 0 || (EstadoGlobalService.Configuracion.EsTbai && impresoFactura > 0);

        // Teclado numérico
        private bool mostrarTecladoNumerico = false;
        private TaskCompletionSource<double?> tcsTeclado;

        /// <summary>
        /// Filled from the markup reference. After the first render it is registered with the base
        /// class, and loading errors from the order fetch are shown through it.
        /// </summary>
        private DialogReintento DialogReintento;


        //Dialogo factura
        private bool mostrarDialogoConfirmacionFactura = false;
        private bool esperandoConfirmacionFactura = false;

        //Dialogo confirmacion mover mesa
        private bool mostrarDialogoConfirmacion = false;
        private int mesaDestinoPendiente;

        //Dialogo confirmacion eliminar producto
        private bool mostrarDialogoConfirmacionEliminarProducto = false;
        private PedidoDTO productoPendienteEliminar;

        //Dialogo gestion de menu
        private bool mostrarDialogoMenu = false;
        private double codigoProductoSeleccionado = 0;
        private double codigoMenuSeleccionado = 0;
        private bool editandoMenu = false;
        private int lineaSeleccionadaMenu = 0;
        private bool EsLineaNegativaSeleccionada = false;
        private bool mostrarOpcionReemplazar = false;

        //Dialogo invitación
        private bool mostrarDialogoInvitar = false;

        //Dialogo para cancelar la mesa
        private bool mostrarDialogoCancelar = false;
        private bool _mostrarDialogoValidacionUnidades = false;
        private bool _mostrarDialogoMotivoAnulacion = false;
        private TaskCompletionSource<string> _tcsMotivoAnulacion;
        private string _motivoAnulacionActualTexto = "";

        public int NivelSeleccionado
        {
            get => _nivelSeleccionado;
            set => _nivelSeleccionado = value;
        }
        private bool IsIncrementDisabled { get; set; }


        #region calulo del total pedido: incluye el descuento y los incremenentos
        /// <summary>
        /// Subtotal lines are left out because they repeat the sum of the lines before them;
        /// discount lines are negative, so they lower the result.
        /// </summary>
        private double TotalPedidoFinal
        {
            get
            {
                // With any breakdown mode other than "Añadido", line amounts are taken as final.
                if (EstadoGlobalService.Configuracion.TipoDesglose != "Añadido")
                {
                    return pedido
                   .Where(p => p.Tipo != "S")  // Excluir líneas de tipo "S" 
                   .Sum(p => p.ImporteLinea);
                }
                else
                {
                    return pedido
                   .Where(p => p.Tipo != "S")  // Excluir líneas de tipo "S" 
                   .Sum(p =>
                   {
                       // The tax rate is looked up per line by its `TipoIVA` code, and an unknown
                       // code counts as 0%. For example, a 10.00 line with a 21% rate adds 2.10
                       // and contributes 12.10.
                       var impuesto = EstadoGlobalService.Impuestos
                       .FirstOrDefault(i => i.CodImpuesto == p.TipoIVA)?.Impuesto ?? 0;
                       // Tax is rounded per line before summing, so the total can differ by cents
                       // from rounding the tax on the whole sum.
                       var ivaCalculado = Math.Round(p.ImporteLinea * impuesto / 100, 2);
                       return p.ImporteLinea + ivaCalculado;
                   });
                }
            }
        }
        #endregion

        #region menu lateral
        /// <summary>
        /// Builds the `NavMenuTotal` side menu, with `seq` giving each attribute its own increasing
        /// sequence number. Every callback is created with this component as receiver, so this page
        /// re-renders after each menu action completes.
        /// </summary>
        private RenderFragment BuildMenuTotal => builder =>
        {
            int seq = 0;
            builder.OpenComponent<NavMenuTotal>(seq++);
            builder.AddAttribute(seq++, "AplicarDescuento", EventCallback.Factory.Create(this, AplicarDescuentoAsync));
            builder.AddAttribute(seq++, "AplicarIncremento", EventCallback.Factory.Create(this, AplicarIncrementoAsync));
            builder.AddAttribute(seq++, "ImprimirFactura", EventCallback.Factory.Create(this, ImprimirFacturaDinamica));
            builder.AddAttribute(seq++, "CobrarMesa", EventCallback.Factory.Create(this, CobrarMesaAsync));
            builder.AddAttribute(seq++, "CambiarMesa", EventCallback.Factory.Create(this, CambiarMesaAsync));
            builder.AddAttribute(seq++, "DividirMesa", EventCallback.Factory.Create(this, DividirMesaAsync));
            builder.CloseComponent();
        };

        private void EstablecerMenuLateral()
        {
            // `null` removes the side menu when the page was opened from the order screen.
            EstadoGlobalService.MenuLateral = DesdePedido ? null : BuildMenuTotal;
        }
        #endregion

        #region cargar pedido
        /// <summary>
        /// Loading only continues past the occupancy check when the table is free or already held
        /// by this terminal. The reservation check can end initialisation early, leaving the rest
        /// to the dialog handlers.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // 📊 LOG: Entrada a Total/Cuenta (apertura de mesa)
            Logger.LogInformation("📊(Totales_AbrirMesa) Mesa:{Mesa} Cajero:{Cajero} Tienda:{Tienda} TPV:{TPV}",
                MesaNumero,
                EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                Preferences.Get("CODIGOCOMANDERO_LOCAL", 1),
                Preferences.Get("CODIGOCOMANDERO_NRTPV", 0));

            WifiAlert.AvisarSiSenalMala("Total_OnInitialized");

            // The `desde` query value is read from the current URI rather than from a parameter.
            // The value "1" turns on `DesdePedido` before the menu is decided.
            var uri = new Uri(NavigationManager.Uri);
            var query = System.Web.HttpUtility.ParseQueryString(uri.Query);

            string desde = query["desde"];

            if (desde == "1")
            {
                DesdePedido = true;
            }

            // The store and terminal numbers come from device preferences, defaulting to 1 and 0.
            // Every later service call for the table uses this pair.
            localyTpv = new LocalyTpvDTO()
            {
                Local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1),
                NrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0)
            };

            var terminalOcupacion = await CargarConReintento(
                () => MesaServicio.ObtenerTerminalOcupacionAsync(MesaNumero, localyTpv));

            // A value of 0 means no terminal holds the table; a match with this terminal's own
            // number is also allowed through.
            if (terminalOcupacion != 0 && terminalOcupacion != localyTpv.NrTPV)
            {
                EstadoGlobalService.Notificar($"⚠️ Mesa abierta en este momento por el terminal {terminalOcupacion}.", "error");
                // When no salon is active, the user goes back to the table list for this table;
                // otherwise the user goes to the salons screen.
                if (EstadoGlobalService.SalonActivo == 0)
                {
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                }
                else
                {
                    NavigationManager.NavigateTo("/salones");
                }
                return;
            }

            // The loading screen is raised only after the occupancy check, so the redirect path
            // never shows it.
            cargando = true; // Mostrar pantalla de carga
            StateHasChanged();

            if (DesdePedido)
            {
                EstadoGlobalService.MenuLateral = null;
            }
            else
            {
                EstablecerMenuLateral();
            }

            productos = EstadoGlobalService.Productos;

            if (MesaNumero > 0)
            {
                // The table info is fetched here just to look for the reservation markers; it is
                // fetched again after occupying.
                mesaSeleccionada = await CargarConReintento(() => MesaServicio.ObtenerInfoMesaAsync(MesaNumero, localyTpv));

                if (mesaSeleccionada != null
                    && (mesaSeleccionada.Hora?.Trim() == "12:00:59"
                        || mesaSeleccionada.Hora?.Trim() == "00:00:59"
                        || mesaSeleccionada.FechaDia?.Trim() == "1980-01-01")
                    && mesaSeleccionada.TieneReservaHoy)
                {
                    mostrarDialogoReservaPedido = true;
                    StateHasChanged();
                    // Returns with `cargando` still true; the reservation dialog handlers later
                    // clear it through `ContinuarOcupandoMesaTotal`.
                    return;
                }
            }
            await ContinuarOcupandoMesaTotal(false);
        }

        private async Task ConfirmarReservaMesa()
        {
            mostrarDialogoReservaPedido = false;
            await ContinuarOcupandoMesaTotal(true);
        }

        private async Task RechazarReservaMesa()
        {
            mostrarDialogoReservaPedido = false;
            await ContinuarOcupandoMesaTotal(false);
        }

        /// <summary>
        /// `confirmarReserva` picks between occupying with the reservation data and a plain occupy.
        /// After either, it fills the client, reloads the table, sets the level and loads the
        /// order, in that order.
        /// </summary>
        private async Task ContinuarOcupandoMesaTotal(bool confirmarReserva)
        {
            // If the session check fails, the method returns with the loading screen still up.
            if (!await CargarConReintento(
                    () => ValidacionDispositivoHelper.ValidarSesionActivaConResultadoAsync(
                        IdentificadorService,
                        InicioService,
                        localyTpv,
                        EstadoGlobalService)))
            {
                return;
            }

            // The reservation path also needs the table info to still report a reservation today;
            // otherwise it falls back to the plain occupy.
            if (confirmarReserva && mesaSeleccionada?.TieneReservaHoy == true)
            {
                var dto = new OcuparMesaConReservaDTO
                {
                    NrMesa = MesaNumero,
                    LocalyTpv = localyTpv,
                    ConfirmarReserva = true,
                    NrLineaReserva = mesaSeleccionada.NrLineaReserva
                };

                var resultadoReserva = await CargarConReintento(
                    () => MesaServicio.OcuparMesaConReservaAsync(dto));

                if (resultadoReserva != null)
                {
                    if (!string.IsNullOrWhiteSpace(resultadoReserva.ObservacionesReserva))
                        EstadoGlobalService.Notificar($"Reserva: {resultadoReserva.ObservacionesReserva}", "info");
                    if (resultadoReserva.AnticipoReserva > 0)
                        EstadoGlobalService.Notificar($"Anticipo reserva: {resultadoReserva.AnticipoReserva:C2}", "success");
                    // The reservation's client replaces the current one only when its code exists
                    // in the cached client list.
                    if (resultadoReserva.CodigoClienteReserva > 0)
                    {
                        var clienteReserva = EstadoGlobalService.Clientes
                            .FirstOrDefault(c => c.Cliente == resultadoReserva.CodigoClienteReserva);
                        if (clienteReserva != null)
                            clienteSeleccionado = clienteReserva;
                    }
                    if (resultadoReserva.ArticuloReserva > 0)
                        EstadoGlobalService.Notificar("La reserva incluye un artículo. Pase a la pantalla de pedido para gestionarlo.", "warning");
                }
            }
            else
            {
                await EjecutarConReintento(
                    () => MesaServicio.OcuparMesaAsync(MesaNumero, localyTpv));
            }

            // A client code from the route is used only when no client is set yet, for example by
            // a reservation. If the code is not cached, a new empty client is used so
            // `clienteSeleccionado` stays non-null.
            if (clienteSeleccionado.Cliente == 0 && clienteCodigo > 0)
            {
                clienteSeleccionado = EstadoGlobalService.Clientes.FirstOrDefault(c => c.Cliente == clienteCodigo) ?? new();
            }

            // Recargar el estado de la mesa
            mesaSeleccionada = await CargarConReintento(() => MesaServicio.ObtenerInfoMesaAsync(MesaNumero, localyTpv));

            // ✅ Primero: establecer el nivel según prioridad
            await EstablecerNivelPorPrioridad();

            // Runs last, because it may navigate away or show the retry dialog when the order
            // fetch fails.
            await CargarDatosFacturacionAsync();

            cargando = false; // Ocultar pantalla de carga
            StateHasChanged();
        }

        /// <summary>
        /// Does nothing for table numbers of 0 or below. Otherwise it replaces `pedido` with the
        /// server's lines and reads the printed flag and the invoice number for the table.
        /// </summary>
        private async Task CargarDatosFacturacionAsync()
        {
            if (MesaNumero <= 0)
                return;

            // The import runs before the fetch so the imported lines are included in the order
            // read below.
            if (EstadoGlobalService.PuedeGenerarCodigo)
            {
                var comanderoCajero = EstadoGlobalService.CamareroActual.Cajero;
                await PedidoServicio.ImportarPedidosDesdeClavePYCAsync(MesaNumero, localyTpv.Local, comanderoCajero);
            }

            var pedidosResult = await PedidoServicio.ObtenerPedidosPorMesaAsync(MesaNumero, localyTpv.Local);
            if (!pedidosResult.Success)
            {
                // A not-found error means the table has no order: the table is released and the
                // user returns to the order entry screen. Any other error goes to the retry dialog
                // and leaves `pedido` unchanged.
                if (pedidosResult.MensajeError.Contains("404") ||
                    pedidosResult.MensajeError.Contains("Error del servidor: NotFound", StringComparison.OrdinalIgnoreCase))
                {
                    EstadoGlobalService.Notificar("ℹ️ Esta mesa no tiene pedidos.", "info");

                    await EjecutarConReintento(() => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv));
                    NavigationManager.NavigateTo($"/comanda/{MesaNumero}");
                    return;
                }

                await DialogReintento.MostrarAsync(pedidosResult.MensajeError);
                return;
            }

            // A null result becomes an empty list, so the totals and the line-number logic always
            // get a list.
            pedido = pedidosResult.Valor ?? new List<PedidoDTO>();
            EnlazarLineasNegativasConOriginales(pedido);

            impresoFactura = await CargarConReintento(() =>
                MesaServicio.ObtenerImpresoFacturaAsync(MesaNumero, localyTpv.Local));
            nrFactura = await CargarConReintento(() =>
            MesaServicio.ObtenerNumeroFacturaAsync(MesaNumero, localyTpv.Local));
        }
        #endregion

        #region OnAfterRender
        /// <summary>
        /// Registers the retry dialog with the base class once, on the first render, when the
        /// markup reference exists.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            WifiAlert.AvisarSiSenalMala("Total_OnAfterRender");
            if (firstRender)
            {
                if (DialogReintento is not null)
                    EstablecerDialogReintento(DialogReintento);
            }
        }
        #endregion

        #region funciones del teclado TEXTO dados desde esta página
        /// <summary>
        /// Uses the numeric keypad and returns the typed number as text, or null when the keypad
        /// returns no value.
        /// </summary>
        private async Task<string> AbrirTecladoTextoTotal(string modo = "producto")
        {
            double? r = await AbrirTecladoNumerico("Nombre del producto");
            return r.HasValue ? r.Value.ToString() : null;
        }
        #endregion

        /// <summary>
        /// Adds a percentage surcharge. For example, lines totalling 50.00 with 10 entered add a
        /// subtotal line of 50.00 and an "I" line of 5.00, numbered after the highest current line.
        /// </summary>
        private async Task AplicarIncrementoAsync()
        {
            EstadoGlobalService.CerrarMenu();

            // Abrimos teclado numérico
            var resultado = await AbrirTecladoNumerico("Introduce % de incremento");

            // A missing value and a value of 0 both leave the order untouched.
            if (!resultado.HasValue)
                return;

            if (resultado.Value == 0)
                return;

            double incremento = resultado.Value;

            // Eliminar líneas existentes de tipo "I" o "S" antes de aplicar el nuevo incremento
            if (pedido.Any(p => p.Tipo == "I"))
            {
                pedido.RemoveAll(p => p.Tipo == "I" || p.Tipo == "S");
                productosAgregados.RemoveAll(p => p.Tipo == "I" || p.Tipo == "S");
            }

            // Sumar los importes de los productos (excluyendo tipo "S" y tipo "D")
            var totalProductos = pedido
                .Where(p => p.Tipo != "S" && p.Tipo != "D")
                .Sum(p => p.ImporteLinea);

            // Also covers an empty order, where the sum is 0.
            if (totalProductos <= 0)
            {
                EstadoGlobalService.Notificar("No se puede aplicar un incremento a un pedido vacío.", "error");
                return;
            }

            double incrementoCalculado = Math.Round(totalProductos * (incremento / 100.0), 2);

            // Crear nuevas líneas
            var pedidoSubtotal = new PedidoDTO
            {
                CodigoProducto = 999990,
                Nombre = "Subtotal",
                PrecioUnitario = 0,
                ImporteLinea = totalProductos,
                TipoIVA = 0,
                Tipo = "S",
                NrMesa = MesaNumero,
                NrTienda = localyTpv.Local,
                Camarero = EstadoGlobalService.CamareroActual.Cajero
            };

            // The entered percentage is stored in `Descuento` and shown in the name along with the
            // base it was applied to.
            var pedidoIncremento = new PedidoDTO
            {
                CodigoProducto = 0,
                Grupo = 0,
                Nombre = $"{incremento:0.00} %Inc. sobre {totalProductos:0.00}",
                PrecioUnitario = incrementoCalculado,
                ImporteLinea = incrementoCalculado,
                TipoIVA = 0,
                Tipo = "I",
                NrMesa = MesaNumero,
                NrTienda = localyTpv.Local,
                Camarero = EstadoGlobalService.CamareroActual.Cajero,
                Descuento = incremento
            };

            // Asignar líneas
            int nuevaLinea = pedido.Count > 0 ? pedido.Max(p => p.Linea) + 1 : 1;
            pedidoSubtotal.Linea = nuevaLinea;
            pedidoIncremento.Linea = nuevaLinea + 1;

            // Agregar a pedido y productosAgregados
            pedido.Add(pedidoSubtotal);
            pedido.Add(pedidoIncremento);

            // `productosAgregados` holds the pending changes. While it has entries, splitting the
            // table is refused.
            productosAgregados.Add(pedidoSubtotal);
            productosAgregados.Add(pedidoIncremento);

            StateHasChanged();
        }

        /// <summary>
        /// Splitting requires no pending changes in the bill and no invoice number assigned.
        /// </summary>
        private async Task DividirMesaAsync()
        {
            EstadoGlobalService.CerrarMenu();

            if (productosAgregados.Count() > 0)
            {
                EstadoGlobalService.Notificar("Antes de dividir la mesa debe Aceptar o Cancelar los cambios realizados en la cuenta", "info");
                return;
            }

            if (nrFactura == 0)
            {
                NavigationManager.NavigateTo($"division/{MesaNumero}");
            }
            else
            {
                EstadoGlobalService.Notificar("No se puede dividir una cuenta con numero de factura asignado", "error");
            }
        }

        /// <summary>
        /// Adds a percentage discount, but not for users with the `NoDescuentos` permission. For
        /// example, lines totalling 80.00 with 15 entered add a subtotal line of 80.00 and a "D"
        /// line of -12.00.
        /// </summary>
        private async Task AplicarDescuentoAsync()
        {
            EstadoGlobalService.CerrarMenu();

            if (EstadoGlobalService.TienePermiso("NoDescuentos"))
            {
                EstadoGlobalService.Notificar("No tienes permiso para aplicar descuentos.", "error");
                return;
            }

            // Traigo el teclado numérico
            var resultado = await AbrirTecladoNumerico("Introduce % de descuento");

            if (resultado == null)
                return; // Usuario pulsó Cancelar

            double descuento = (double)resultado;

            if (descuento == 0)
                return;

            // Borrar líneas de descuento y subtotal si existen
            if (pedido.Any(p => p.Tipo == "D"))
            {
                pedido.RemoveAll(p => p.Tipo == "D" || p.Tipo == "S");
                productosAgregados.RemoveAll(p => p.Tipo == "D" || p.Tipo == "S");
            }

            // Increment lines stay in the base, so a discount applied after an increment also
            // reduces the surcharged amount.
            var totalProductos = pedido
                .Where(p => p.Tipo != "S" && p.Tipo != "D")  // excluye Subtotales y Descuentos
                .Sum(p => p.ImporteLinea);

            if (totalProductos <= 0)
            {
                EstadoGlobalService.Notificar("No se puede aplicar un descuento a un pedido vacío.", "error");
                return;
            }

            double descuentoCalculado = Math.Round(totalProductos * (descuento / 100.0), 2);

            // Crear líneas: primero SUBTOTAL, después DESCUENTO
            var pedidoSubtotal = new PedidoDTO
            {
                CodigoProducto = 999990,
                Nombre = "Subtotal",
                PrecioUnitario = 0,
                ImporteLinea = totalProductos,
                TipoIVA = 0,
                Tipo = "S",
                NrMesa = MesaNumero,
                NrTienda = localyTpv.Local,
                Camarero = EstadoGlobalService.CamareroActual.Cajero
            };

            // The price is stored positive and the line amount negative, so totals summing
            // `ImporteLinea` subtract the discount.
            var pedidoDescuento = new PedidoDTO
            {
                CodigoProducto = 0,
                Grupo = 0,
                Nombre = $"{descuento:0.00} %Dto sobre {totalProductos:0.00}",
                PrecioUnitario = descuentoCalculado,
                ImporteLinea = -descuentoCalculado,
                TipoIVA = 0,
                Tipo = "D",
                NrMesa = MesaNumero,
                NrTienda = localyTpv.Local,
                Camarero = EstadoGlobalService.CamareroActual.Cajero,
                Descuento = descuento
            };

            // Número de línea
            int nuevaLinea = pedido.Count > 0 ? pedido.Max(p => p.Linea) + 1 : 1;

            pedidoSubtotal.Linea = nuevaLinea;
            pedidoDescuento.Linea = nuevaLinea + 1;

            // Agregar al pedido y a productosAgregados
            pedido.Add(pedidoSubtotal);
            pedido.Add(pedidoDescuento);

            productosAgregados.Add(pedidoSubtotal);
            productosAgregados.Add(pedidoDescuento);

            StateHasChanged();
        }

        /// <summary>
        /// Releases the table before leaving, so other terminals can open it again.
        /// </summary>
        private async Task Volver()
        {
            // Desocupar la mesa
            await EjecutarConReintento(() => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv));

            NavigationManager.NavigateTo($"/comanda/{MesaNumero}");
        }

        private void CerrarPopover()
        {
            _isPopoverOpen = false;
        }

    }
}
