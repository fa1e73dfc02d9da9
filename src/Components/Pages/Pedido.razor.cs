/*
 * Drives the order-taking screen for one table, reached by table number. On every parameter pass
 * it rebuilds the terminal and catalogue context from MAUI Preferences and the global state cache,
 * checks that no other terminal holds the table, and validates the waiter session. It then loads
 * the table only when the number has changed. Loading reads the table's customer and details from
 * MesaServicio, sets diners and price level, and then either waits on the reservation dialog or
 * goes straight to ContinuarOcupandoMesa. That step occupies the table, imports QR lines, may add
 * the table's own article and may open the diners keypad.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Maitre7.Shared.Models.DTOs;
using Maitre7.Shared.Models.Enums;
using MudBlazor;
using PrivoLor.Services;
using Microsoft.JSInterop;
using PrivoLor.Helpers;
using PrivoLor.Components.Layout;
using System.Linq;
using System.Collections.Generic;
using Maitre7Shared.Models.DTOs;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
namespace PrivoLor.Components.Pages
{
    [Route("/comanda/{MesaNumero:int}")]
    public partial class Pedido : BaseComponentWithReintento
    {
        #region Parámetros de entrada
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "BL0007:Component parameters should be auto properties", Justification = "La ruta usa minúsculas/mayúsculas y debe seguir hidratándose como parámetro del componente; no corresponde convertirla a auto-property.")]
        [Parameter] public int MesaNumero { get; set; }

        /// <summary>
        /// Looks the code up only among ProductosAMostrar, so a code outside the current group or
        /// notes view, or beyond the four-product limit of an unregistered app, is ignored without
        /// any message. Codes are doubles and are matched by exact equality.
        /// </summary>
        public async Task ProcesarTapProducto(double codigoProducto)
        {
            var prod = ProductosAMostrar.FirstOrDefault(p => p.Codigo == codigoProducto);
            if (prod is not null)
            {
                await AgregarProductoAlPedido(prod);
                // Goes through InvokeAsync so the re-render is dispatched on the renderer's
                // context even when the tap arrives from outside a Blazor event.
                await InvokeAsync(StateHasChanged);
            }
        }
        #endregion

        bool isLoading = false;

        private void ToggleMenu()
        {
            // Flips the menu flag; the markup decides what the flag shows.
            _mostrarMenu = !_mostrarMenu;
        }
        #region Variables de control
        bool mostrandoNotas = false;

        private bool mostrarDialogoProductos = false;
        private bool mostrarDialogoUltimoPedido = false;
        private bool mostrarDialogoAnularPedido = false;
        private bool mostrarDialogoCancelarPedido = false;
        private bool mostrarTecladoNumerico = false;
        private bool mostrarDialogoConfirmarEnvio = false;
        private bool mostrarDialogoConfirmarSalirCombinado = false;
        private bool mostrarDialogoReservaPedido = false;
        private bool mostrarDialogoMenu = false;
        private bool _mostrarMenu = false;
        private bool _mostrarSeleccionCliente = false;
        private bool _mostrarDialogoEliminar = false;
        private bool _mostrarDialogoSubgrupos = false;
        private bool _mostrarDialogoTamanos = false;
        private bool _mostrarDialogoTexto = false;
        private bool mostrarDialogoCodigoQR = false;
        private bool mostrarTecladoComensales = false;
        private short GrupoOriginal = -1; // Para guardar el grupo original cuando se agrupan refrescos
        private ProductoDTO? productoCombinado = null; // Para guardar el producto seleccionado en grupos combinados
        private bool esperandoMitadMitad = false; // Para controlar si el grupo requiere mitad y mitad
        private bool esperandoExtras = false; // Para controlar si se están esperando extras
        private int contadorProductos = 0; // Contador de productos seleccionados en grupos combinados
        private double precioMasAlto = 0; // Para almacenar el precio más alto de los productos seleccionados
        private double sumaExtras = 0; // Para acumular el importe de los extras
        private PedidoDTO pizzaMitadMitad = new(); // Para almacenar la pizza de mitad y mitad 
        private double codigoProductoSeleccionado = 0; // Para almacenar el código del producto seleccionado en grupos especiales
        private double codigoMenuSeleccionado = 0; // Para almacenar el código del producto seleccionado en menús
        private int maximoProductosSeleccionados = 0; // Para controlar el número máximo de productos seleccionados en grupos especiales
        private bool editandoMenu = false; // Variable para controlar si estamos editando un menú
        private double precioTamanoSeleccionadoMenu = 0d; // Precio del tamaño en la comanda de tablet
        private int lineaSeleccionadaMenu = 0; // Línea del menú que se está editando
        private bool mostrarOpcionReemplazar = false; // Controla si mostrar la opción de reemplazar en el diálogo
        private PedidoDTO? productoPendienteEliminar; // Para almacenar el producto que se va a eliminar o reemplazar
        // TaskCompletionSource para manejar la selección de tamaño de forma asíncrona
        private TaskCompletionSource<string>? _tcsTamanoSeleccionado;
        /// <summary>
        /// Created fresh in AsignarEtiqueta just before the text dialog opens, so each label edit
        /// gets its own completion source.
        /// </summary>
        private TaskCompletionSource<string>? _tcsTecladoTexto;
        private TaskCompletionSource<double?>? tcsTeclado;
        private bool mostrarDialogoQR = false;
        private ElementReference tableContainerRef;
        private ElementReference productosScrollContainer;
        private bool ProductosCargando = false;
        /// <summary>
        /// Guards the one-shot automatic article load; CargarMesaAsync clears it each time a
        /// different table is loaded.
        /// </summary>
        private bool _productoMesaAutoProcesado = false;
        /// <summary>
        /// Set from EsMesaNuevaSegunLegacy when the table loads and read later by the reservation,
        /// auto-article and diners-keypad steps.
        /// </summary>
        private bool _mesaEraNuevaAlAbrir = false;
        /// <summary>
        /// Number of the table whose data is loaded; null until the first load. CargarMesaAsync
        /// uses it to skip reloading on parameter passes that keep the same number.
        /// </summary>
        private int? _mesaCargadaNumero = null;
        /// <summary>
        /// Set only when the diners keypad is actually shown, so it opens at most once per table
        /// load.
        /// </summary>
        private bool _comensalesInicialesMostrados = false;
        // DialogReintento para este componente
        private DialogReintento? DialogReintento;
        #endregion

        /// <summary>
        /// Set to -1 when the notes view is entered, so the normal product filter no longer follows
        /// a previously chosen group.
        /// </summary>
        private int GrupoActual { get; set; } = -1;
        public int NivelSeleccionado
        {
            get => _nivelSeleccionado;
            set => _nivelSeleccionado = value;
        }

        /// <summary>
        /// Keeps the font size at 13 or more: a configured 10 gives 13, while 16 stays 16.
        /// </summary>
        private int TamanoLetra => Math.Max(EstadoGlobalService.Configuracion.TamanoLetra, 13);

        /// <summary>
        /// In the normal view, returns the current group's products that are visible today. An
        /// unregistered app gets only the first four. In notes view it ignores the group and the
        /// weekday rule and lists every product of Tipo "N", ordered by group.
        /// </summary>
        private IEnumerable<ProductoDTO> ProductosAMostrar
        {
            get
            {
                if (productos is null)
                {
                    return Enumerable.Empty<ProductoDTO>();
                }

                if (!mostrandoNotas)
                {
                    return productos
                        .Where(p => p.Grupo == GrupoActual && EsVisibleHoy(p.OculDias))
                        .Take(EstadoGlobalService.AppRegistrada ? int.MaxValue : 4);
                }

                return productos
                    .Where(p => p.Tipo == "N")
                    .OrderBy(p => p.Grupo);
            }
        }
        private bool EsVisibleHoy(string? oculDias)
        {
            // A blank mask hides nothing. Otherwise the mask must be exactly seven characters, and
            // the product is shown only when the character for today is '0'. For example, on
            // Wednesday diaSemana is 3, so oculDias[2] is checked. A mask of any other length
            // hides the product on every day.
            return string.IsNullOrWhiteSpace(oculDias) || (oculDias.Length == 7 && oculDias[diaSemana - 1] == '0');
        }
        /// <summary>
        /// True as soon as any line has a positive quantity, whatever the other lines hold.
        /// </summary>
        private bool PuedeAceptar => pedido.Any(p => p.Cantidad > 0);
        private RenderFragment BuildMenuComanda => builder =>
        {
            // Sequence numbers start at 0 and rise in a fixed order, so every render gives each
            // attribute the same number, which Blazor's diffing relies on.
            int i = 0;
            builder.OpenComponent<NavMenuComanda>(i++);
            builder.AddAttribute(i++, "BuscarProducto", EventCallback.Factory.Create(this, BuscarProducto));
            builder.AddAttribute(i++, "AsignarCliente", EventCallback.Factory.Create(this, AsignarCliente));
            builder.AddAttribute(i++, "IndicarComensales", EventCallback.Factory.Create(this, IndicarComensales));
            builder.AddAttribute(i++, "RepetirUltimoPedido", EventCallback.Factory.Create(this, RepetirUltimoPedido));
            builder.AddAttribute(i++, "AnularUltimoPedido", EventCallback.Factory.Create(this, AnularUltimoPedido));
            builder.AddAttribute(i++, "VerProductosPedidos", EventCallback.Factory.Create(this, VerProductosPedidos));
            builder.AddAttribute(i++, "AbrirNotasPedido", EventCallback.Factory.Create(this, AbrirNotasPedido));
            builder.AddAttribute(i++, "AsignarEtiqueta", EventCallback.Factory.Create(this, AsignarEtiqueta));
            builder.AddAttribute(i++, "ImprimirQRMesa", EventCallback.Factory.Create(this, ImprimirQRMesa));
            builder.CloseComponent();
        };
        void EstablecerMenuLateral()
        {
            // Stores the fragment in shared state so the layout renders this page's menu. The menu
            // callbacks are bound to this component instance.
            EstadoGlobalService.MenuLateral = BuildMenuComanda;
        }



        #region Inicialización y carga de datos
        /// <summary>
        /// Context setup runs on every parameter pass, before the same-table check. The occupation
        /// check and the session validation therefore repeat even when the table is not reloaded.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            var sesionOk = await InicializarContextoBaseAsync();
            if (!sesionOk)
            {
                return;
            }
            await CargarMesaAsync();
        }
        private async Task CargarMesaAsync()
        {
            // Solo recargar si cambió el número de mesa.
            if (MesaNumero <= 0)
            {
                return;
            }

            if (_mesaCargadaNumero.HasValue && _mesaCargadaNumero.Value == MesaNumero)
            {
                return;
            }

            // The number is recorded before any load runs. A later pass with the same number does
            // not reload, whatever the loads returned.
            _mesaCargadaNumero = MesaNumero;
            _productoMesaAutoProcesado = false;
            _mesaEraNuevaAlAbrir = false;
            _comensalesInicialesMostrados = false;

            // Clears the previous table's data so nothing carries over when the route switches
            // straight from one table to another.
            mesaSeleccionada = new MesaDTO();
            clienteSeleccionado = new ClienteDTO();
            pedido = new List<PedidoDTO>();
            ultimoPedido = new List<PedidoDTO>();
            lineasDesdeQR = [];

            // Consumir pedido temporal.
            if (EstadoGlobalService.PedidoTemporal?.Any() == true)
            {
                // A temporary order left in global state becomes this table's starting order. It
                // is cleared at once so it is used only once.
                pedido = EstadoGlobalService.PedidoTemporal.ToList();
                EstadoGlobalService.PedidoTemporal = null;
            }

            // Cargar mesa desde la API.
            var clienteCodigo = await CargarConReintento<double>(
                async () => await MesaServicio.ObtenerClienteMesaAsync(MesaNumero, localyTpv.Local),
                null,
                nameof(MesaServicio.ObtenerClienteMesaAsync));

            // A code of zero or less means the table has no customer, so clienteSeleccionado stays
            // empty; so does a customer missing from the cached list.
            if (clienteCodigo > 0)
            {
                clienteSeleccionado = EstadoGlobalService.Clientes.FirstOrDefault(c => c.Codigo == clienteCodigo) ?? new ClienteDTO();
            }

            mesaSeleccionada = await CargarConReintento<MesaDTO>(
                async () => await MesaServicio.ObtenerInfoMesaAsync(MesaNumero, localyTpv),
                null,
                nameof(MesaServicio.ObtenerInfoMesaAsync));

            // Falls back to one diner when the table is missing or has zero or negative covers.
            // For example, Cubiertos 4 gives 4, while a null table gives 1 because the null
            // coalesces to 0.
            comensales = (short)((mesaSeleccionada?.Cubiertos ?? 0) <= 0 ? 1 : mesaSeleccionada.Cubiertos);

            _mesaEraNuevaAlAbrir = EsMesaNuevaSegunLegacy(mesaSeleccionada);

            // The price level is chosen before the reservation branch. If the reservation later
            // supplies a customer, ContinuarOcupandoMesa recalculates the level.
            await EstablecerNivelPorPrioridad();

            // Si la mesa es nueva y tiene reserva hoy, esperar confirmación de reserva primero.
            if (_mesaEraNuevaAlAbrir && mesaSeleccionada != null && mesaSeleccionada.TieneReservaHoy)
            {
                // Mostrar diálogo de reserva.
                mostrarDialogoReservaPedido = true;
                StateHasChanged();
                // Stops here without occupying the table. ConfirmarReservaMesa or
                // RechazarReservaMesa later calls ContinuarOcupandoMesa with the user's choice.
                return;
            }

            await ContinuarOcupandoMesa(false);
        }
        /// <summary>
        /// Inicializa el contexto base del componente: DTOs, catálogos precargados y
        /// validación obligatoria de la sesión de camarero antes de entrar.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> si todo está listo y se debe continuar la carga de mesa;
        /// <see langword="false"/> si no se debe continuar.
        /// </returns>
        private async Task<bool> InicializarContextoBaseAsync()
        {
            // 1) Determinar terminal y local
            var local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1);
            // The stored terminal number defaults to 0 and the local to 1 when the preferences
            // were never saved.
            var nrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0);

            localyTpv = new LocalyTpvDTO
            {
                Local = local,
                NrTPV = nrTPV
            };
            // 2) Grupos y productos → desde cache global
            grupos = EstadoGlobalService.Grupos;
            // Both lists are taken from the global cache as-is, with no fresh API call. The tapas
            // group set below is built before the empty-catalogue check, so it tolerates a null
            // list.
            productos = EstadoGlobalService.Productos;
            // Construir el set de grupos de TAPAS asociables en tiempo de carga
            // (GrupoAsociado distinto de 0 marca qué grupos permiten asociar tapas).
            _gruposDeTapasAsociables = (productos ?? Enumerable.Empty<ProductoDTO>())
                .Where(p => p.GrupoAsociado != 0)
                .Select(p => (short)p.GrupoAsociado)
                .Distinct()
                .ToHashSet();

            // 3) Agrupaciones de impresión según configuración
            var modoImpresionCocina = EstadoGlobalService.Configuracion.ObtenerModoImpresionCocina();
            // These two kitchen print modes force the order into non-grouped mode whatever the
            // saved preference says. Any other mode uses the preference, which defaults to
            // "Agrupa".
            if (modoImpresionCocina == (short)ModoImpresionCocinaTablet.Sin_Agrupacion ||
                modoImpresionCocina == (short)ModoImpresionCocinaTablet.Mantenerlas_Aparte)
            {
                AgrupaoNo = "No Agrupa";
            }
            else
            {
                AgrupaoNo = Preferences.Get("AGRUPACION_PEDIDO", "Agrupa");
            }

            // 4) Comprobar si la mesa está abierta en otro terminal
            var terminalOcupacion = await CargarConReintento(
                () => MesaServicio.ObtenerTerminalOcupacionAsync(MesaNumero, localyTpv));

            // A terminal number of 0 means no terminal holds the table, and our own number is
            // allowed. Any other terminal blocks entry. The user is sent to the table list when no
            // lounge is active, otherwise to the lounges page.
            if (terminalOcupacion != 0 && terminalOcupacion != localyTpv.NrTPV)
            {
                EstadoGlobalService.Notificar($"⚠️ Mesa abierta en este momento por el terminal {terminalOcupacion}.", "error");
                if (EstadoGlobalService.SalonActivo == 0)
                {
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}", replace: false, forceLoad: false);
                }
                else
                {
                    NavigationManager.NavigateTo("/salones", replace: false, forceLoad: false);
                }
                return false;
            }

            // 5) Menú lateral
            EstablecerMenuLateral();

            // The side menu is installed before this check, so it stays set even when the empty
            // catalogue stops the load.
            if (productos is null || !productos.Any())
            {
                EstadoGlobalService.Notificar("No hay productos disponibles", "error");
                return false;
            }

            // 6) Día actual (para filtrado OCULDIAS)
            diaSemana = ((int)DateTime.Now.DayOfWeek + 6) % 7 + 1; // 1=Lunes ... 7=Domingo

            // 7) Imagenes precargadas
            imagenesProductosPrecargadas = EstadoGlobalService.ImagenesProductosPrecargadas;
            // The image dictionaries also come from the global cache rather than being loaded
            // here.
            imagenesGruposPrecargadas = EstadoGlobalService.ImagenesGruposPrecargadas;

            // 8) Validar sesión de camarero
            var sesionValida = await CargarConReintento(
                () => PrivoLor.Helpers.ValidacionDispositivoHelper.ValidarSesionActivaConResultadoAsync(
                    IdentificadorService, InicioService, localyTpv, EstadoGlobalService));
            // Session validation runs last, so a blocked table or an empty catalogue stops the
            // load before the validation call is made.
            if (!sesionValida) return false;

            return true;
        }

        private async Task ConfirmarReservaMesa()
        {
            mostrarDialogoReservaPedido = false;
            // Accepting the reservation runs the reservation-aware occupation.
            await ContinuarOcupandoMesa(true);
        }
        private async Task RechazarReservaMesa()
        {
            mostrarDialogoReservaPedido = false;
            // Declining falls back to the plain occupation call.
            await ContinuarOcupandoMesa(false);
        }
        private async Task ContinuarOcupandoMesa(bool confirmarReserva = false)
        {
            // The reservation call runs only when the user confirmed and the loaded table still
            // reports a reservation today. Every other case uses the plain OcuparMesaAsync.
            if (confirmarReserva && mesaSeleccionada is not null && mesaSeleccionada.TieneReservaHoy)
            {
                // 👉 Procesar reserva antes de ocupar mesa
                var dto = new OcuparMesaConReservaDTO
                {
                    NrMesa = MesaNumero,
                    LocalyTpv = localyTpv,
                    ConfirmarReserva = true,
                    NrLineaReserva = mesaSeleccionada.NrLineaReserva
                };
                var resultadoReserva = await CargarConReintento(() => MesaServicio.OcuparMesaConReservaAsync(dto));

                // With a null result none of the reservation data is applied. On this branch the
                // plain occupation call is not made either.
                if (resultadoReserva != null)
                {
                    // 1. Comensales
                    if (resultadoReserva.ComensalesReserva > 0)
                    {
                        comensales = (short)resultadoReserva.ComensalesReserva;
                    }

                    // 2. Observaciones
                    if (!string.IsNullOrWhiteSpace(resultadoReserva.ObservacionesReserva))
                    {
                        EstadoGlobalService.Notificar($"Reserva: {resultadoReserva.ObservacionesReserva}", "info");
                    }

                    // 3. Cliente reservado
                    if (resultadoReserva.CodigoClienteReserva > 0)
                    {
                        // This lookup matches the reserved code against the customer's Cliente
                        // field, while CargarMesaAsync matches against Codigo.
                        var clienteReservado = EstadoGlobalService.Clientes
                            .FirstOrDefault(c => c.Cliente == resultadoReserva.CodigoClienteReserva);

                        if (clienteReservado is not null)
                        {
                            clienteSeleccionado = clienteReservado;
                            await EstablecerNivelPorPrioridad();
                        }
                    }

                    // 4. Anticipo
                    if (resultadoReserva.AnticipoReserva > 0)
                    {
                        EstadoGlobalService.Notificar($"Anticipo reserva: {resultadoReserva.AnticipoReserva:C2}", "success");
                    }

                    // 5. Artículo reservado (🔥 esto lo añade automáticamente a la línea)
                    if (resultadoReserva.ArticuloReserva > 0)
                    {
                        var prodReservado = productos.FirstOrDefault(p => p.Codigo == resultadoReserva.ArticuloReserva);
                        if (prodReservado is not null)
                        {
                            // Because the reserved article goes into the order here, the automatic
                            // table article and the diners keypad that follow are both skipped,
                            // since the order is no longer empty.
                            await AgregarProductoAlPedido(prodReservado);
                        }
                    }
                }
            }
            else
            {
                await EjecutarConReintento(() => MesaServicio.OcuparMesaAsync(MesaNumero, localyTpv));
            }

            Logger.LogInformation(
                "🟢 Mesa abierta -> Mesa:{Mesa} Local:{Local} TPV:{TPV} Camarero:{Camarero}",
                MesaNumero,
                localyTpv.Local,
                localyTpv.NrTPV,
                EstadoGlobalService.CamareroActual?.Cajero ?? 0);

            // Importing QR lines needs a current waiter. The lines are only stored and a dialog is
            // flagged; nothing is added to the order here.
            if (EstadoGlobalService.PuedeGenerarCodigo)
            {
                var cajero = EstadoGlobalService.CamareroActual.Cajero;

                var operacion = await PedidoServicio
                    .ImportarPedidosDesdeClavePYCAsync(MesaNumero, localyTpv.Local, cajero);

                if (operacion.Success &&
                    operacion.Valor != null &&
                    operacion.Valor.Any())
                {
                    lineasDesdeQR = operacion.Valor;
                    mostrarDialogoQR = true;
                }
            }

            // The automatic article runs before the diners check, so an added article stops the
            // keypad from opening.
            await AutocargarProductoMesaLegacySiProcedeAsync();
            MostrarComensalesInicialesSiProcede();
            // Goes through InvokeAsync because this method is also reached from dialog callbacks.
            await InvokeAsync(StateHasChanged);
        }
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Establecer el DialogReintento en el servicio para que el interceptor lo use
            if (firstRender && DialogReintento != null)
            {
                // Runs only on the first render. If the reference is still null then, this method
                // never registers it later.
                EstablecerDialogReintento(DialogReintento);
            }
        }
        private async Task AutocargarProductoMesaLegacySiProcedeAsync()
        {
            if (_productoMesaAutoProcesado)
            {
                return;
            }

            // The flag is set before the checks, so the load is tried at most once per table load
            // even when a check ends it early.
            _productoMesaAutoProcesado = true;

            // An Articulo2 of 0 means the table has no automatic article.
            if (mesaSeleccionada is null || mesaSeleccionada.Articulo2 == 0)
            {
                return;
            }

            // Nunca tocar una mesa que ya tenía pedido en curso.
            if (pedido != null && pedido.Any())
            {
                return;
            }

            if (EstadoGlobalService.PedidoTemporal is not null && EstadoGlobalService.PedidoTemporal.Any())
            {
                return;
            }

            // Solo cuando procede la apertura “lógica” de mesa nueva:
            if (!_mesaEraNuevaAlAbrir)
            {
                return;
            }

            // Only the cached catalogue is searched. An unknown code is logged as a warning and
            // nothing is added.
            var producto = productos?.FirstOrDefault(p => p.Codigo == mesaSeleccionada.Articulo2);

            if (producto is null)
            {
                Logger.LogWarning(
                    "⚠️ Producto automático de mesa no encontrado. Mesa:{Mesa} Articulo2:{Articulo2}",
                    MesaNumero,
                    mesaSeleccionada.Articulo2);
                return;
            }

            Logger.LogInformation(
                "🪑 Autocarga legacy de producto al abrir mesa nueva. Mesa:{Mesa} Producto:{Codigo} Nombre:{Nombre}",
                MesaNumero,
                producto.Codigo,
                producto.Nombre);

            await AgregarProductoAlPedido(producto);
            await InvokeAsync(StateHasChanged);
        }
        private void MostrarComensalesInicialesSiProcede()
        {
            if (_comensalesInicialesMostrados)
            {
                return;
            }

            // Opens only when the configuration flag is on, the table was new when opened, and the
            // order has no lines yet.
            if (!EstadoGlobalService.Configuracion.EstaActivo("PedirComensalesAlAbrir"))
            {
                return;
            }

            // Solo al abrir una mesa nueva
            if (!_mesaEraNuevaAlAbrir)
            {
                return;
            }

            // Si ya hay lineas, no la mostramos
            if (pedido != null && pedido.Any())
            {
                return;
            }

            _comensalesInicialesMostrados = true;
            mostrarTecladoComensales = true;
        }
        private static bool EsMesaNuevaSegunLegacy(MesaDTO? mesa)
        {
            if (mesa is null)
            {
                return false;
            }

            var hora = mesa.Hora?.Trim() ?? string.Empty;
            var fechaDia = mesa.FechaDia?.Trim() ?? string.Empty;

            // A table counts as new when its trimmed time or date equals one of these fixed
            // values. Anything else, a missing table included, counts as already in use.
            return hora == "12:00:59"
                   || hora == "00:00:59"
                   || fechaDia == "1980-01-01";
        }
        #endregion

        #region Acciones del menú lateral / panel de edición

        private async Task AsignarEtiqueta()
        {
            EstadoGlobalService.CerrarMenu();

            // The check uses the cached table list. A table missing from that list gets the same
            // "fixed label" error as one whose FijaEtiqueta is 1.
            var mesa = EstadoGlobalService.Mesas.FirstOrDefault(m => m.NrMesa == MesaNumero);

            if (mesa is null || mesa.FijaEtiqueta == 1)
            {
                EstadoGlobalService.Notificar("No se puede modificar la etiqueta de esta mesa porque es fija en el salón.", "error");
                return;
            }

            _modoTexto = "etiqueta";
            _tcsTecladoTexto = new TaskCompletionSource<string>();
            _mostrarDialogoTexto = true;
            StateHasChanged();

            var texto = await AbrirTecladoTexto("etiqueta");

            // A null result from the text keypad is saved as an empty label. Only the service's
            // Success flag decides which message is shown.
            var resultado = await MesaServicio.ActualizarEtiquetaMesaAsync(localyTpv, MesaNumero, texto ?? "");

            if (resultado.Success)
            {
                EstadoGlobalService.Notificar("Etiqueta guardada correctamente", "success");
            }
            else
            {
                EstadoGlobalService.Notificar("Error al guardar la etiqueta", "error");
            }
        }


        private void AbrirNotasPedido()
        {
            EstadoGlobalService.CerrarMenu();
            mostrandoNotas = true;
            // Entering notes view hides the group list and resets the group, so ProductosAMostrar
            // switches to listing notes.
            MostrarGrupos = false;
            GrupoActual = -1;
            // The render is dispatched without awaiting it, since this handler is synchronous.
            _ = InvokeAsync(StateHasChanged);
        }

        private async Task BuscarProducto()
        {
            EstadoGlobalService.CerrarMenu();

            MostrarDialogoProductos();
        }

        private async Task IndicarComensales()
        {
            EstadoGlobalService.CerrarMenu();

            // Only raises the keypad flag; the diners value is handled wherever the keypad returns
            // it.
            mostrarTecladoComensales = true;
        }

        private async Task RepetirUltimoPedido()
        {
            EstadoGlobalService.CerrarMenu();
            var operacion = await PedidoServicio
                .RepetirUltimoPedidoAsync(MesaNumero, localyTpv);

            // A failed call, a null list or an empty list all show the service message, or a
            // default text when there is none. The dialog opens only when there are lines to show.
            if (!operacion.Success ||
                operacion.Valor == null ||
                !operacion.Valor.Any())
            {
                EstadoGlobalService.Notificar(
                    operacion.MensajeError ?? "No se pudo cargar el último pedido.",
                    "error");
                return;
            }

            ultimoPedido = operacion.Valor;
            mostrarDialogoUltimoPedido = true;
        }
        private async Task AgregarUltimoPedido(List<PedidoDTO> pedidoRepetido)
        {
            // The dialog closes first, so it also closes when the list given is null or empty.
            mostrarDialogoUltimoPedido = false;

            if (pedidoRepetido is null || !pedidoRepetido.Any())
            {
                Logger.LogInformation(
                    "🔁 No hay productos en el último pedido para la mesa {Mesa}",
                    MesaNumero);

                return;
            }

            Logger.LogInformation(
                "🔁 El usuario ha repetido el último pedido para la mesa {Mesa}. Total productos: {Cantidad}",
                MesaNumero,
                pedidoRepetido.Count);

            foreach (var linea in pedidoRepetido)
            {
                Logger.LogInformation(
                    "   ➕ Producto repetido: [{Codigo}] \"{Nombre}\" Cant:{Cant:0.###} PU:{PU:0.00} Importe:{Imp:0.00} Tipo:{Tipo}",
                    linea.CodigoProducto,
                    linea.Nombre,
                    linea.Cantidad,
                    linea.PrecioUnitario,
                    linea.PrecioUnitario * linea.Cantidad,
                    linea.Tipo);

                // Lines are added one by one in the order given, so each new line number follows
                // the previous one.
                await AgregarLineaPedidoUltimoPedido(linea);
            }

            await InvokeAsync(StateHasChanged);
        }

        private async Task AgregarLineaPedidoUltimoPedido(PedidoDTO linea)
        {
            // Each line is copied rather than reused. The price level becomes the current one, the
            // menu parent is cleared, and the waiter is the current one, or 0 when none is set.
            // The amount uses the unrounded unit price: a price of 1.333 with quantity 3 stores a
            // unit price of 1.33 but an amount of 4.00.
            var nuevaLinea = new PedidoDTO
            {
                CodigoProducto = linea.CodigoProducto,
                Nombre = linea.Nombre,
                Cantidad = linea.Cantidad,
                PrecioUnitario = Math.Round(linea.PrecioUnitario, 2),
                ImporteLinea = Math.Round(linea.PrecioUnitario * linea.Cantidad, 2),
                PrecioReal = Math.Round(linea.PrecioUnitario * linea.Cantidad, 2),
                Linea = pedido.Count + 1,
                PrecioNivel = NivelSeleccionado,
                Tipo = linea.Tipo,
                CodigoMenuPadre = 0d,
                Peso = linea.Peso,
                Grupo = linea.Grupo,
                NrMesa = MesaNumero,
                TipoIVA = linea.TipoIVA,
                Cocina = linea.Cocina,
                Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                GrupoCocina = linea.GrupoCocina
            };

            pedido.Add(nuevaLinea);
            // The added line becomes the selected one before the table scrolls to the bottom.
            LineaSeleccionada = nuevaLinea.Linea;

            Logger.LogDebug(
                "📋 Línea agregada desde último pedido -> L{Linea}: [{Codigo}] \"{Nombre}\" Cant:{Cant:0.###} PU:{PU:0.00} Importe:{Imp:0.00}",
                nuevaLinea.Linea,
                nuevaLinea.CodigoProducto,
                nuevaLinea.Nombre,
                nuevaLinea.Cantidad,
                nuevaLinea.PrecioUnitario,
                nuevaLinea.ImporteLinea);

            await DesplazarTablaAlFinal();
        }

        private async Task AnularUltimoPedido()
        {
            EstadoGlobalService.CerrarMenu();

            Logger.LogInformation(
                "🧹 Solicitud de ANULAR último pedido → Mesa:{Mesa}",
                MesaNumero);

            // Uses the same service call as repeating the order to fetch the last order's lines.
            // This method only loads and logs them; the order itself is left untouched.
            var operacion = await PedidoServicio
                .RepetirUltimoPedidoAsync(MesaNumero, localyTpv);

            if (!operacion.Success ||
                operacion.Valor == null ||
                !operacion.Valor.Any())
            {
                Logger.LogWarning(
                    "⚠ No se pudo cargar el último pedido para anulación. Mesa:{Mesa}. Error:{Error}",
                    MesaNumero,
                    operacion.MensajeError ?? "desconocido");

                EstadoGlobalService.Notificar(
                    operacion.MensajeError ?? "No se pudo cargar el último pedido.",
                    "error");
                return;
            }

            ultimoPedido = operacion.Valor;

            Logger.LogInformation(
                "🧾 Último pedido CARGADO para anulación. Mesa:{Mesa} · Líneas:{Lineas} · Total:{Total:0.00}",
                MesaNumero,
                ultimoPedido.Count,
                ultimoPedido.Sum(l => l.PrecioUnitario * l.Cantidad));

            foreach (var linea in ultimoPedido)
            {
                Logger.LogInformation(
                    "   ➖ Línea original: L{Linea} [{Codigo}] \"{Nombre}\" Cant:{Cant:0.###} PU:{PU:0.00} Importe:{Imp:0.00} Tipo:{Tipo}",
                    linea.Linea,
                    linea.CodigoProducto,
                    linea.Nombre,
                    linea.Cantidad,
                    linea.PrecioUnitario,
                    linea.PrecioUnitario * linea.Cantidad,
                    linea.Tipo);
            }


            // Shown only after the lines loaded successfully; failures return earlier with a
            // notification.
            mostrarDialogoAnularPedido = true;
        }
        #endregion
    }
}
