/*
 * Shows the list of tables (mesas) for one local/TPV pair read from device Preferences, with a
 * hand-written render tree instead of Razor markup. OnInitializedAsync loads the list and puts
 * this page's side menu into EstadoGlobalService. After the first render it gives the retry dialog
 * to the base class and checks the device session once. From then on a 10-second timer polls the
 * server and replaces the list when a compared field changes. A row click stores the selection and
 * the enable flags for the buttons, which navigate elsewhere or open a confirmation;
 * ConfirmarImprimir then branches on TBAI, Verifactu and Bluetooth. Every dialog is driven by a
 * boolean flag that BuildRenderTree reads.
 */
using Maitre7Shared.Models.DTOs;
using Maitre7.Shared.Models.DTOs;
using PrivoLor.Helpers;
using PrivoLor.Services;
using Maitre7.Shared.Models.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using System.Linq;
using PrivoLor.Components.Layout;


namespace PrivoLor.Components.Pages
{


    /// <summary>
    /// Two routes share the page: with no segment MesaInicial is null, and /listamesas/7 binds 7 so
    /// that table is selected and scrolled to after the first render.
    /// </summary>
    [Route("/listamesas")]
    [Route("/listamesas/{MesaInicial:int?}")]
    public class ListaMesas : BaseComponentWithReintento, IDisposable
    {
        /// <summary>
        /// Only OnInitializedAsync reads this; it copies the value into MesaSeleccionada and sets
        /// scrollPendiente so the row is selected once it exists in the DOM.
        /// </summary>
        [Parameter]
        public int? MesaInicial { get; set; }

        /// <summary>
        /// Called with a caller tag on page load and on every timer tick, so a weak signal can
        /// raise a warning during polling as well.
        /// </summary>
        [Inject] private WifiAlertService WifiAlert { get; set; } = null!;

        [Inject] private IWifiInfoService WifiInfoService { get; set; } = null!;

        /// <summary>
        /// Builds the printable text of invoices and proformas that ConfirmarImprimir sends to the
        /// Bluetooth printer.
        /// </summary>
        [Inject] private IFacturaPrinterService FacturaPrinterService { get; set; } = null!;

        /// <summary>
        /// Passed through to FuncionesComunesHelper.ImprimirBtAsync; this page does not call it
        /// directly.
        /// </summary>
        [Inject] private IImpresoraBluetoothService ImpresoraBluetoothService { get; set; } = null!;
        /// <summary>
        /// Used only to call the JavaScript function scrollToMesa with a row id of the form
        /// "mesa-N", which BuildRenderTree gives each row.
        /// </summary>
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

        /// <summary>
        /// Supplies the terminal's salon-filter state and takes part in the device-session and
        /// pre-print validations.
        /// </summary>
        [Inject] private IInicioService InicioService { get; set; } = null!;

        [Inject] private IIdentificadorDispositivoService IdentificadorService { get; set; } = null!;

        [Inject] private IAppCloser AppCloser { get; set; } = null!;

        /// <summary>
        /// Shared state that outlives this page: configuration, client list, current waiter,
        /// permissions, table filter, side menu and notifications. This page writes SalonActivo,
        /// MenuLateral, FiltroSalonesTerminalActivo, FiltroMesasSeleccionado and
        /// Configuracion.EmpImpresionCocina.
        /// </summary>
        [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; } = null!;

        [Inject] private NavigationManager NavigationManager { get; set; } = null!;

        /// <summary>
        /// Used only by GuardarCadenaImpresoras to store the kitchen printer string on the server.
        /// </summary>
        [Inject] private IAjustesServicio AjustesServicio { get; set; } = null!;

        /// <summary>
        /// Clears a table's client and imports orders by ClavePYC before an invoice or proforma.
        /// </summary>
        [Inject] private IPedidoServicio PedidoServicio { get; set; } = null!;

        [Inject] private IListaMesasServicio ListaMesasServicio { get; set; } = null!;

        /// <summary>
        /// Handles every table-level server call here: list, client lookup, invoice and proforma
        /// printing, kitchen messages and QR cancellation.
        /// </summary>
        [Inject] private IMesaServicio MesaServicio { get; set; } = null!;

        /// <summary>
        /// Shows the numeric keypad; the selector button sets it, and both accept and cancel clear
        /// it.
        /// </summary>
        private bool _mostrarTecladoMesa;
        /// <summary>
        /// The last list loaded, already cut to MaximoMesas. The filter chosen in the menu and the
        /// demo limit of 10 rows are applied on top of it only at render time.
        /// </summary>
        private IEnumerable<MesaDTO> Mesas { get; set; } = Enumerable.Empty<MesaDTO>();

        /// <summary>
        /// Zero means nothing is selected; IrAComanda, IrATotalAsync and IrACobro do nothing unless
        /// this is above 0.
        /// </summary>
        private int MesaSeleccionada { get; set; }

        /// <summary>
        /// Set in OnRowClick from the client whose code matches the selected table's Cliente;
        /// IrACobro puts its code into the payment route.
        /// </summary>
        private ClienteDTO? clienteSeleccionado;

        /// <summary>
        /// Client shown in DialogDatosCliente. It is opened from a row's client icon, so it can
        /// belong to a table other than the selected one.
        /// </summary>
        private ClienteDTO? clienteDatosCliente;

        private int mesaDatosCliente;

        /// <summary>
        /// Shows DialogDatosCliente, but BuildRenderTree also requires clienteDatosCliente to be
        /// non-null.
        /// </summary>
        private bool _mostrarDatosCliente = false;

        private bool _mostrarConfirmacion = false;

        /// <summary>
        /// ConfirmarImprimir compares this with "Factura" and "Proforma" only; any other value
        /// prints nothing and leaves exito false.
        /// </summary>
        private string _tipoConfirmacion = ""; // "Factura" o "Proforma"

        /// <summary>
        /// Title, message and button text of the shared print confirmation, filled in by
        /// ImprimirProforma or ImprimirFacturaDinamica just before _mostrarConfirmacion is set.
        /// </summary>
        private string _tituloConfirmacion = "Confirmación";

        private string _mensajeConfirmacion = "";

        private string _textoBotonConfirmacion = "Confirmar";

        /// <summary>
        /// Captured by component reference during rendering and handed to the base class in
        /// OnAfterRenderAsync, so retry prompts from CargarConReintento and EjecutarConReintento
        /// can appear on this page.
        /// </summary>
        private DialogReintento? DialogReintento;

        /// <summary>
        /// Reference to the scrollable table container, captured on each render that shows the
        /// table.
        /// </summary>
        private ElementReference mesaScrollAreaRef;


        /// <summary>
        /// Shows the exit confirmation; Finalizar sets it and CancelarConfirmacion clears it.
        /// </summary>
        private bool _mostrarConfirmacionCerrarApp = false;

        /// <summary>
        /// Shows DialogImpresorasCocina; cleared by GuardarCadenaImpresoras or by the dialog's
        /// inline cancel lambda.
        /// </summary>
        private bool _mostrarDialogoImpresoras = false;

        /// <summary>
        /// Shows DialogEnviarMensajeCocina; cleared by EnviarMensaje or by the dialog's inline
        /// cancel lambda.
        /// </summary>
        private bool _mostrarDialogoMensaje = false;


        /// <summary>
        /// Starts true so the first render shows the spinner and not an empty table. Long
        /// operations also set it, and while it is true each timer tick skips polling.
        /// </summary>
        private bool IsLoading { get; set; } = true;

        /// <summary>
        /// OnAfterRenderAsync reads and clears this: it reselects MesaSeleccionada and scrolls to
        /// it. It is set by the route parameter and after a print or QR cancellation succeeds.
        /// </summary>
        private bool scrollPendiente = false;

        /// <summary>
        /// Local and TPV numbers sent with most server calls. They come from Preferences keys
        /// CODIGOCOMANDERO_LOCAL (default 1) and CODIGOCOMANDERO_NRTPV (default 0).
        /// </summary>
        private LocalyTpvDTO LocalyTpv { get; set; } = new();

        /// <summary>
        /// Invoice printer, 1 or 2, stored under the Preferences key IMPRESORA_FACTURA. It is
        /// passed to the server print calls and shown as " 2" on the Factura button when 2 is
        /// active.
        /// </summary>
        private int impresoraFacturaSeleccionada = 1;

        /// <summary>
        /// Polling timer created at the end of OnInitializedAsync and disposed in Dispose.
        /// </summary>
        private System.Threading.Timer? _timer;

        /// <summary>
        /// Passed to DialogDatosCliente; true when the clicked code equals the table's ClienteFijo.
        /// </summary>
        private bool esClienteFijo;

        /// <summary>
        /// Start disabled; OnRowClick enables them only once the clicked number matches a loaded
        /// table.
        /// </summary>
        private bool IsPedidoDisabled { get; set; } = true;

        private bool IsTotalDisabled { get; set; } = true;

        private bool IsFacturaDisabled { get; set; } = true;

        private bool IsCobroDisabled { get; set; } = true;

        /// <summary>
        /// Makes the device-session validation in OnAfterRenderAsync run at most once per component
        /// instance.
        /// </summary>
        private bool _validadoDispositivo = false; // control de primera validación

        private bool _mostrarConfirmacionCancelarQR = false;

        /// <summary>
        /// Table whose QR the confirmation will cancel. The row's phone icon sets it, independently
        /// of MesaSeleccionada.
        /// </summary>
        private int _mesaQrSeleccionada = 0;

        /// <summary>
        /// DTO of the selected table, found in Mesas. BuildRenderTree uses its NrFactura to decide
        /// whether the fourth button is Cobro or Proforma.
        /// </summary>
        private MesaDTO? MesaSeleccionadaObject; // se actualiza en OnRowClick

        // 📶 Wi-Fi: umbral “malo” (cámbialo si quieres más/menos estricto)
        private const int RSSI_UMBRAL_MALO = -75; // -72 .. -80 habitual

        /// <summary>
        /// Makes the salon-filter notice appear at most once per page instance, even though
        /// OnInitializedAsync can run again on a new instance.
        /// </summary>
        private bool _avisoFiltroSalonesMostrado = false;


        /// <summary>
        /// Side-menu fragment stored in EstadoGlobalService.MenuLateral. It opens NavMenuListaMesas
        /// and binds each callback parameter to a handler on this instance, so menu actions change
        /// this page's state.
        /// </summary>
        private RenderFragment BuildMenuListaMesas => __builder =>
        {
            // The counter walks through the same steps on every render, so each attribute keeps
            // the same sequence number between renders, as the diff requires.
            int seq = 0;

            __builder.OpenComponent<PrivoLor.Components.Layout.NavMenuListaMesas>(seq++);

            // Creating callbacks with this as receiver makes the page re-render after each handler
            // finishes.
            __builder.AddAttribute(seq++, "MostrarSalones", EventCallback.Factory.Create(this, MostrarSalones));
            __builder.AddAttribute(seq++, "MostrarTodasLasMesas", EventCallback.Factory.Create(this, MostrarTodasLasMesas));
            __builder.AddAttribute(seq++, "MostrarMesasOcupadas", EventCallback.Factory.Create(this, FiltrarMesasOcupadas));
            __builder.AddAttribute(seq++, "MostrarMesasFacturadas", EventCallback.Factory.Create(this, FiltrarMesasFacturadas));
            __builder.AddAttribute(seq++, "MostrarMesasLibres", EventCallback.Factory.Create(this, FiltrarMesasLibres));
            // The menu's SumaDeMesas action shows the occupied total as a notification and does
            // not change the list.
            __builder.AddAttribute(seq++, "SumaDeMesas", EventCallback.Factory.Create(this, ObtenerSumaMesasOcupadas));
            __builder.AddAttribute(seq++, "MensajeACocina", EventCallback.Factory.Create(this, MensajeACocinaAsync));
            __builder.AddAttribute(seq++, "ImpresoraFactura", EventCallback.Factory.Create(this, ImpresoraFacturaAsync));
            __builder.AddAttribute(seq++, "ToggleImpresorasCocina", EventCallback.Factory.Create(this, ToggleImpresorasCocinaAsync));
            __builder.AddAttribute(seq++, "Finalizar", EventCallback.Factory.Create(this, Finalizar));

            __builder.CloseComponent();
        };

        /// <summary>
        /// Runs after the first load. It closes the menu, resets SalonActivo to 0 and installs this
        /// page's menu, replacing any fragment another page left there.
        /// </summary>
        private void EstablecerMenuLateral()
        {
            EstadoGlobalService.CerrarMenu();            // 🔒 Asegura que el menú arranque cerrado

            EstadoGlobalService.SalonActivo = 0;
            EstadoGlobalService.MenuLateral = BuildMenuListaMesas;
        }

        /// <summary>
        /// Order matters: LocalyTpv is built first because every server call takes it, and the
        /// snapshot is taken before the timer so the first tick has something to compare against.
        /// Any exception is only written to the console, and the finally block clears IsLoading so
        /// the spinner goes away even after a failure.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                // Logs whether Verifactu is active, the flag that later picks the "*" and "+"
                // print paths.
                Logger.LogInformation("📋 Cargando ListaMesas... Verifactu:{TieneVerifactu}",EstadoGlobalService.Configuracion.TieneVerifactu);


                // With no stored values the page uses local 1 and TPV 0.
                int codigoLocal = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1);
                int nrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0);

                LocalyTpv = new LocalyTpvDTO
                {
                    Local = codigoLocal,
                    NrTPV = nrTPV
                };

                // Cargar mesas
                Mesas = await ObtenerMesasFiltradasAsync();

                // Installed after the table load, so the menu becomes usable only once the list is
                // ready.
                EstablecerMenuLateral();

                // Goes through the base class retry helper; the caller name is passed for
                // identification.
                bool filtroSalones = await CargarConReintento(
                    () => InicioService.ObtenerEstadoFiltroSalonesTerminalAsync(LocalyTpv),
                    caller: nameof(OnInitializedAsync)
                );
                // Stored globally so other code reading EstadoGlobalService sees the terminal's
                // filter state.
                EstadoGlobalService.FiltroSalonesTerminalActivo = filtroSalones;

                // Notice shown only when the filter is active and only once per instance.
                if (!_avisoFiltroSalonesMostrado && EstadoGlobalService.FiltroSalonesTerminalActivo)
                {
                    _avisoFiltroSalonesMostrado = true;
                    EstadoGlobalService.Notificar("El filtro de mesas por salones está activado. Solo se mostrarán las mesas asignadas a este terminal.", "info");
                }

                // When unregistered, BuildRenderTree also cuts the table to 10 rows.
                if (!EstadoGlobalService.AppRegistrada)
                {
                    EstadoGlobalService.Notificar(
                        "Aplicación en modo DEMO, solo se mostrará las 10 primeras mesas, solo algunos grupos, productos y los precios no será reales",
                        "error"
                    );
                }


                // Only the selection is set here; the scroll waits for OnAfterRenderAsync because
                // the row is not in the DOM yet.
                if (MesaInicial.HasValue)
                {
                    MesaSeleccionada = MesaInicial.Value;
                    scrollPendiente = true;
                }

                // Leer impresora de factura activa
                impresoraFacturaSeleccionada = Preferences.Get("IMPRESORA_FACTURA", 1);


                // 🎯 Inicializar la lista anterior
                _ultimaListaMesas = Mesas.ToList();

                // A page disposed during the loads above gets no timer: Dispose has already run.
                if (_destruido)
                    return;

                // Inicializar el timer
                // ✅ CancellationToken para cortar el timer si el componente se destruye
                _timerCts = new CancellationTokenSource();
                // Read here once: Dispose nulls and disposes the source while a tick may be queued.
                var ct = _timerCts.Token;

                // Inicializar el timer con el ct concreto de este componente
                _timer = new Timer(
                    _ => _ = VerificarCambiosEnMesasSafeAsync(ct),
                    null,
                    intervaloActualizacion,
                    intervaloActualizacion
                );


                // 📶 Avisar si la señal WiFi es muy mala
                WifiAlert.AvisarSiSenalMala("ListaMesas_OnInitialized");

            }
            catch (Exception ex)
            {
                // If a step above throws, the steps after it do not run, so the snapshot and the
                // timer may be missing; only the exception message is written.
                Console.WriteLine($"Error al obtener las mesas: {ex.Message}");
            }
            finally { IsLoading = false; }
        }

        // ✅ NUEVO: validación asíncrona tras el render (no bloquea la navegación)
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // 1) SIEMPRE enganchar el DialogReintento después del primer render
            if (firstRender) // 👈 fuera del if(!_validadoDispositivo)
            {
                // The reference is captured while rendering, so it exists only from here on; the
                // loads in OnInitializedAsync ran before it was handed over.
                if (DialogReintento != null)
                {
                    // Handed over on the first render whether or not the device validation below
                    // succeeds.
                    EstablecerDialogReintento(DialogReintento);   // 👈 fuera del if(!_validadoDispositivo)
                }
            }

            // 2) Validación de dispositivo, SOLO la primera vez
            if (firstRender && !_validadoDispositivo)
            {
                // Set before the await so the validation is marked as started.
                _validadoDispositivo = true;

                // Checks that the device session is still active, through the retry helper. On
                // false the method returns, and any pending scroll waits for a later render.
                bool exito = await CargarConReintento(
                    () => ValidacionDispositivoHelper.ValidarSesionActivaConResultadoAsync(
                        IdentificadorService,
                        InicioService,
                        LocalyTpv,
                        EstadoGlobalService
                    ),
                    caller: nameof(OnAfterRenderAsync)
                );

                // scrollPendiente stays true on this path, so a later render still performs the
                // pending selection and scroll.
                if (!exito)
                    return; // ⬅️ cortar si la validación falla
            }

            // 3) Scroll a mesa seleccionada
            if (scrollPendiente)
            {
                // Cleared first because StateHasChanged below causes another OnAfterRenderAsync;
                // without this the page would scroll on every render.
                scrollPendiente = false;
                // Sets the highlight, the selected DTO and the button flags for the table given by
                // route or after a reload.
                OnRowClick(MesaSeleccionada);

                // 🚀 dejar pintar antes de hacer scroll
                await Task.Delay(50);

                // scroll sin animación (más fiable)
                await JSRuntime.InvokeVoidAsync("scrollToMesa", $"mesa-{MesaSeleccionada}");

                // refrescar UI
                StateHasChanged();
            }
        }


        /// <summary>
        /// One polling pass. It fetches without the retry dialog and compares with
        /// _ultimaListaMesas by position. Example: same 20 tables, and table 5's Importe goes from
        /// 12.50 to 18.00; the loop reaches index 4 and refreshes. Fields outside the comparison,
        /// such as Cubiertos, Etiqueta or ClienteFijo, do not trigger a refresh.
        /// </summary>
        private async Task VerificarCambiosEnMesas(CancellationToken ct)
        {
            try
            {
                // Stops before any network work when Dispose has already cancelled the token.
                ct.ThrowIfCancellationRequested();

                // 📶 Avisar si la señal es mala
                WifiAlert.AvisarSiSenalMala("ListaMesas_Timer");

                // Null means the fetch failed and was logged; the list on screen stays as it is
                // until the next tick.
                var nuevasMesas = await ObtenerMesasFiltradasSinReintentoAsync("ListaMesas_Timer", ct);
                if (nuevasMesas == null)
                    return;

                // Checked again after the await so a page disposed during the fetch is not
                // updated.
                ct.ThrowIfCancellationRequested();

                // A different count, such as a table added or removed, refreshes the list without
                // comparing rows.
                if (nuevasMesas.Count != _ultimaListaMesas.Count)
                {
                    RefrescarLista(nuevasMesas);
                    return;
                }

                // Compares by index, so the same tables in a different order count as a change
                // because NrMesa differs at some index.
                for (int i = 0; i < nuevasMesas.Count; i++)
                {
                    var actual = nuevasMesas[i];
                    var anterior = _ultimaListaMesas[i];

                    // Cliente is compared with != on its nullable value, so null and 0 count as
                    // different.
                    if (actual.NrMesa != anterior.NrMesa ||
                        actual.Importe != anterior.Importe ||
                        actual.NrFactura != anterior.NrFactura ||
                        actual.FechaDia != anterior.FechaDia ||
                        actual.Hora != anterior.Hora ||
                        actual.Cliente != anterior.Cliente ||
                        actual.ClavePYC != anterior.ClavePYC ||
                        actual.TieneReservaHoy != anterior.TieneReservaHoy ||
                        actual.TextoReserva != anterior.TextoReserva ||
                        actual.TextoReservas != anterior.TextoReservas ||
                        actual.NrLineaReserva != anterior.NrLineaReserva ||
                        actual.PersonasReserva != anterior.PersonasReserva)
                    {
                        // The first differing row is enough; the rest are not checked.
                        RefrescarLista(nuevasMesas);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // ✅ Normal cuando el componente se destruye / llega nueva navegación
            }
            catch (Exception ex)
            {
                // The tick ends here and the next one tries again ten seconds later.
                Console.WriteLine($"Error al verificar cambios en mesas: {ex.Message}");
            }
        }



        /// <summary>
        /// Snapshot and display list become the same list. The call comes from a timer thread, so
        /// StateHasChanged is queued through InvokeAsync onto the renderer's dispatcher, and the
        /// returned task is discarded.
        /// </summary>
        private void RefrescarLista(List<MesaDTO> nuevasMesas)
        {
            _ultimaListaMesas = nuevasMesas;
            Mesas = nuevasMesas;
            _ = InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Closes the menu first so it is not left open during navigation; the relative "salones"
        /// URI is resolved against the app's base address.
        /// </summary>
        private async Task MostrarSalones()
        {
            // 🔒 Cerrar menú inmediatamente al pulsar
            EstadoGlobalService.CerrarMenu();

            NavigationManager.NavigateTo("salones", forceLoad: false);
        }


        /// <summary>
        /// Only opens the message dialog; EnviarMensaje sends the text when the dialog accepts.
        /// </summary>
        private Task MensajeACocinaAsync()
        {

            EstadoGlobalService.CerrarMenu();

            _mostrarDialogoMensaje = true;

            return Task.CompletedTask;
        }



        /// <summary>
        /// Sends the kitchen message with the current waiter's Cajero and LocalyTpv. The spinner
        /// shows while EjecutarConReintento runs, and its bool result picks the notice.
        /// </summary>
        private async Task EnviarMensaje(string mensaje)
        {
            _mostrarDialogoMensaje = false;
            IsLoading = true;
            // Renders before the await so the spinner is visible during the send.
            StateHasChanged();


            var dto = new MensajeCocinaDTO
            {
                Mensaje = mensaje,
                Cajero = EstadoGlobalService.CamareroActual.Cajero,
                LocalyTpv = LocalyTpv
            };

            bool exito = await EjecutarConReintento(
                () => MesaServicio.EnviarMensajeACocinaAsync(dto),
                caller: nameof(EnviarMensaje)
            );

            // IsLoading is cleared before the notice, so the notice appears over the table.
            IsLoading = false;
            StateHasChanged();

            if (exito)
                EstadoGlobalService.Notificar("📢 Mensaje enviado correctamente a cocina.", "success");
            else
                EstadoGlobalService.Notificar("Ops! Hubo un problema al enviar el mensaje a cocina", "error");
        }

        /// <summary>
        /// Switches between printers 1 and 2 and stores the choice right away. Any stored value
        /// other than 1 becomes 1, so 3 becomes 1.
        /// </summary>
        private async Task ImpresoraFacturaAsync()
        {
            impresoraFacturaSeleccionada = impresoraFacturaSeleccionada == 1 ? 2 : 1;
            Preferences.Set("IMPRESORA_FACTURA", impresoraFacturaSeleccionada);
            EstadoGlobalService.Notificar($"Impresora de factura #{impresoraFacturaSeleccionada} activada.", "success");
            StateHasChanged();

        }

        /// <summary>
        /// Only opens the printer dialog; GuardarCadenaImpresoras handles the string it returns.
        /// </summary>
        private Task ToggleImpresorasCocinaAsync()
        {
            EstadoGlobalService.CerrarMenu(); // ✅ CIERRA EL MENÚ
            _mostrarDialogoImpresoras = true;

            return Task.CompletedTask;

        }


        /// <summary>
        /// Sends the kitchen printer string for this local and TPV. It reads them again from
        /// Preferences with the same keys and defaults as LocalyTpv, and calls the service directly
        /// without the retry helper.
        /// </summary>
        private async Task GuardarCadenaImpresoras(string cadena)
        {

            _mostrarDialogoImpresoras = false;

            // ✅ Obtener los valores desde Preferences
            int local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1);
            int tpv = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0);


            // ✅ Llamar a la API para actualizar la cadena de impresoras de cocina
            var request = new ActualizarImpresionCocinaRequestDTO
            {
                Cadena = cadena,
                Local = local,
                NrTPV = tpv
            };

            var resultado = await AjustesServicio.ActualizarCadenaImpresionCocinaAsync(request);

            if (resultado)
            {
                // Keeps the in-memory configuration in step with the server, so later reads of
                // EmpImpresionCocina see the new string without a reload.
                EstadoGlobalService.Configuracion.EmpImpresionCocina = cadena; // ⚡ Actualizar la configuración en memoria
                EstadoGlobalService.Notificar("Impresoras de pedidos activadas / desactivadas correctamente.", "success");
            }
            else
            {
                EstadoGlobalService.Notificar("Error al activar / desactivar impresoras de pedidos.", "error");
            }
        }


        /// <summary>
        /// Only asks for confirmation; FinalizarAsync closes the app when the dialog accepts.
        /// </summary>
        private Task Finalizar()
        {

            EstadoGlobalService.CerrarMenu(); // ✅ CIERRA EL MENÚ
            _mostrarConfirmacionCerrarApp = true;

            return Task.CompletedTask;

        }

        /// <summary>
        /// Runs from the exit confirmation's accept button and passes straight to AppCloser.
        /// </summary>
        private async Task FinalizarAsync()
        {
            AppCloser.CloseApp();
            await Task.CompletedTask;
        }

        private Task CancelarConfirmacion()
        {

            _mostrarConfirmacionCerrarApp = false;

            return Task.CompletedTask;
            
        }


        /// <summary>
        /// Sums Importe over all loaded tables whose Hora is not the "12:00:59" value treated as
        /// free. It ignores the current filter and the demo row limit. Example: three occupied
        /// tables at 10.50, 20 and 4.25 show 34.75 in the current culture's currency format.
        /// </summary>
        private async Task ObtenerSumaMesasOcupadas()
        {
            double sumaImporte = Mesas.Where(m => m.Hora != "12:00:59").Sum(m => m.Importe);
            EstadoGlobalService.Notificar($"💰 Total de mesas ocupadas: {sumaImporte:C}", "info");

            EstadoGlobalService.CerrarMenu(); // Cierra el menú
            await Task.CompletedTask;
        }

        /// <summary>
        /// Stores the filter in shared state and re-renders; the list is not reloaded, because
        /// ObtenerMesasFiltradas filters Mesas at render time.
        /// </summary>
        private Task SetFiltro(FiltroMesas filtro)
        {

            EstadoGlobalService.FiltroMesasSeleccionado = filtro;
            EstadoGlobalService.CerrarMenu();
            StateHasChanged();

            return Task.CompletedTask;
        }


        private async Task FiltrarMesasOcupadas() => await SetFiltro(FiltroMesas.Ocupadas);

        private async Task FiltrarMesasFacturadas() => await SetFiltro(FiltroMesas.Facturadas);

        private async Task FiltrarMesasLibres() => await SetFiltro(FiltroMesas.Libres);

        private async Task MostrarTodasLasMesas() => await SetFiltro(FiltroMesas.Todas);

        /// <summary>
        /// Ocupadas and Libres are complements based only on Hora equal to "12:00:59", and
        /// Facturadas means NrFactura not 0. ClavePYC is not considered here.
        /// </summary>
        private IEnumerable<MesaDTO> ObtenerMesasFiltradas() => EstadoGlobalService.FiltroMesasSeleccionado switch
        {
            FiltroMesas.Ocupadas => Mesas.Where(m => m.Hora != "12:00:59"),
            FiltroMesas.Facturadas => Mesas.Where(m => m.NrFactura != 0),
            FiltroMesas.Libres => Mesas.Where(m => m.Hora == "12:00:59"),
            _ => Mesas // FiltroMesas.Todas o cualquier valor inesperado, devuelve todas las mesas
        };



        // Abrir el dialog
        private void MostrarDatosCliente(double codCliente, int nrMesa)
        {
            // Client codes are doubles and matched with exact equality. When no match exists the
            // dialog is not opened. Its client and table are kept apart from the selection.
            clienteDatosCliente = EstadoGlobalService.Clientes.FirstOrDefault(c => c.Cliente == codCliente); // Buscar cliente por código
            // Kept in its own field so the dialog shows this table even when another row is
            // selected.
            mesaDatosCliente = nrMesa;
            // Searches the filtered list; the client icon is drawn only for rows of that list.
            var mesa = ObtenerMesasFiltradas().FirstOrDefault(m => m.NrMesa == nrMesa);
            // When no table is found, mesa?.ClienteFijo is null, and null compared with a double
            // is false.
            this.esClienteFijo = mesa?.ClienteFijo == codCliente;
            // The dialog opens only when the code matches a client in
            // EstadoGlobalService.Clientes.
            _mostrarDatosCliente = clienteDatosCliente != null;

            StateHasChanged();
        }

        // Cerrar el dialog
        private Task CerrarDialogCliente()
        {
            // Only hides the dialog; clienteDatosCliente stays set until the next icon click
            // replaces it.
            _mostrarDatosCliente = false;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets the table's client to 0 on the server through the retry helper. On success it
        /// reloads Mesas, but not _ultimaListaMesas, so the next tick may detect a difference and
        /// refresh again.
        /// </summary>
        private async Task CancelarClienteEnMesa(int nrMesa)
        {
            _mostrarDatosCliente = false;
            IsLoading = true;
            // Renders before the await so the spinner shows during the server call.
            StateHasChanged();

            bool exito = await EjecutarConReintento(
                () => PedidoServicio.ActualizarClienteEnMesaAsync(nrMesa, 0),
                caller: nameof(CancelarClienteEnMesa)
            );

            IsLoading = false;
            StateHasChanged();

            if (exito)
            {
                EstadoGlobalService.Notificar("Cliente eliminado correctamente", "success");
                // The EventCallback re-renders the page after this method completes, which shows
                // the reloaded list.
                Mesas = await ObtenerMesasFiltradasAsync();
            }
        }



        // Obtener la hora en formato hh:mm
        private string GetHoraFormatted(MesaDTO mesa)
        {
            // Si es mesa móvil
            if (!string.IsNullOrWhiteSpace(mesa.ClavePYC))
            {
                // Si está "libre", ponemos hora actual
                if (mesa.Hora == "12:00:59")
                    return DateTime.Now.ToString("HH:mm");

                // Si ya tiene hora, la mostramos
                if (DateTime.TryParse(mesa.Hora, out DateTime horaMovil))
                    return horaMovil.ToString("HH:mm");

                // A mobile table with a ClavePYC and an unparseable Hora shows the current time.
                return DateTime.Now.ToString("HH:mm"); // fallback
            }

            // --- Lógica original para mesas normales ---
            if (DateTime.TryParse(mesa.Hora, out DateTime hora))
            {
                // Formats back to HH:mm:ss before comparing, so any parseable value whose time is
                // 12:00:59, including one with a date part, counts as free.
                var horaCompleta = hora.ToString("HH:mm:ss");
                if (horaCompleta == "12:00:59")
                    return "LIBRE";
                return hora.ToString("HH:mm");
            }

            // A null or unparseable Hora is shown as free.
            return "LIBRE";
        }

        // Método para ir a la comanda con el número de mesa seleccionado
        private void IrAComanda()
        {
            // The Pedido button is disabled until a matching row is clicked, and this check also
            // covers the 0 set when nothing is selected.
            if (MesaSeleccionada > 0)
                NavigationManager.NavigateTo($"/comanda/{MesaSeleccionada}", forceLoad: false);
        }

        // Método para ir al total con el número de mesa seleccionado
        private async Task IrATotalAsync()
        {
            // Total is disabled until OnRowClick finds a table with a time, so a free table does
            // not get this far from the button.
            if (MesaSeleccionada > 0)
            {

                // Asks the server for the table's client through the retry helper instead of using
                // clienteSeleccionado, so the route carries the server's current value.
                double cliente = await CargarConReintento(
                    () => MesaServicio.ObtenerClienteMesaAsync(MesaSeleccionada, LocalyTpv.Local),
                    caller: nameof(IrATotalAsync)
                );

                // The client code is put into the route as a double, for example /total/12/0 when
                // the table has no client.
                NavigationManager.NavigateTo($"/total/{MesaSeleccionada}/{cliente}", forceLoad: false);
            }
        }

        // Método para ir a cobros con la mesa seleccionada
        private void IrACobro()
        {
            // Permission is checked before the selection, so a user without CobroTelecomanda gets
            // the notice even with nothing selected.
            if (!EstadoGlobalService.TienePermiso("CobroTelecomanda"))
            {
                EstadoGlobalService.Notificar("No tienes permiso para cobrar desde la telecomanda.", "error");
                return;
            }

            if (MesaSeleccionada > 0)
            {

                // Uses the client set by the last row click; with none, 0 goes
                // into the route.
                double cliente = clienteSeleccionado?.Cliente ?? 0;

                // Example: table 8 with client 345 navigates to /cobros/8/345.
                NavigationManager.NavigateTo($"/cobros/{MesaSeleccionada}/{cliente}", forceLoad: false);
            }
        }

        /// <summary>
        /// The keypad callback later goes to ProcesarNumeroMesa or CancelarTecladoMesa.
        /// </summary>
        private void MostrarTecladoMesa() => _mostrarTecladoMesa = true;
        private Task CancelarTecladoMesa()
        {
            _mostrarTecladoMesa = false;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Selects the table typed on the keypad. The double is cut to an int, so 12.9 becomes
        /// table 12, and it is looked up in all loaded tables. A table hidden by the filter or the
        /// demo limit can be selected but has no rendered row to scroll to.
        /// </summary>
        private async Task ProcesarNumeroMesa(double? valor)
        {
            _mostrarTecladoMesa = false;

            // A null value means the keypad returned nothing usable; the user gets an error
            // notice.
            if (valor.HasValue)
            {
                int mesaNumero = (int)valor.Value;
                var mesa = Mesas.FirstOrDefault(m => m.NrMesa == mesaNumero);

                if (mesa != null)
                {
                    MesaSeleccionada = mesaNumero;
                    // Updates the highlight and the button flags the same way a tap on the row
                    // does.
                    OnRowClick(MesaSeleccionada);

                    // Esperar a que la UI se actualice completamente
                    await Task.Delay(100);

                    // Same id that BuildRenderTree sets on each row, so the JavaScript can find
                    // the element.
                    string idMesa = $"mesa-{MesaSeleccionada}";
                    await JSRuntime.InvokeVoidAsync("scrollToMesa", idMesa);
                }
                else
                {
                    // Numbers not in Mesas, including those cut off by MaximoMesas, end here.
                    Console.WriteLine($"❌ La mesa {mesaNumero} no existe.");
                    EstadoGlobalService.Notificar($"❌ La mesa {mesaNumero} no existe.", "error");

                }
            }
            else
            {
                Console.WriteLine("❌ Número de mesa inválido.");
                EstadoGlobalService.Notificar($"❌ Número de mesa invalido", "error");

            }
        }


        // Método que se ejecuta al hacer clic en una fila
        private void OnRowClick(int mesaNumero)
        {
            // Sets the selection and the four button flags. Example: Hora "13:40:00", Importe 25,
            // NrFactura 0, with RepetirFacturaCobro off and no TBAI gives Pedido, Total and
            // Factura enabled and Cobro disabled. With RepetirFacturaCobro on, Cobro is enabled as
            // well.
            MesaSeleccionada = mesaNumero;

            // 🔥 Actualizar objeto y cliente seleccionado según NrMesa
            MesaSeleccionadaObject = Mesas.FirstOrDefault(m => m.NrMesa == mesaNumero);

            // A number with no loaded table still becomes MesaSeleccionada, but every button stays
            // disabled.
            if (MesaSeleccionadaObject != null)
            {
                // Exact equality on the client code; null or unmatched codes leave
                // clienteSeleccionado null.
                clienteSeleccionado = EstadoGlobalService.Clientes
                    .FirstOrDefault(c => c.Cliente == MesaSeleccionadaObject.Cliente);

                // Orders are allowed for any matched table, free or occupied.
                IsPedidoDisabled = false;

                // A table whose Hora is the "12:00:59" value treated as free cannot open Total or
                // print an invoice.
                var tieneFechaYHora = MesaSeleccionadaObject.Hora != "12:00:59";
                IsTotalDisabled = !tieneFechaYHora;
                IsFacturaDisabled = !tieneFechaYHora;


                bool esTbai = EstadoGlobalService.Configuracion.EsTbai;
                bool repetirFacturaCobro = EstadoGlobalService.Configuracion.EstaActivo("RepetirFacturaCobro");
                var totalMesa = MesaSeleccionadaObject.Importe;
                // Cobro without an invoice needs both a time and an Importe above 0, so an
                // occupied table with 0 cannot be charged that way.
                bool tieneTotal = tieneFechaYHora && totalMesa > 0;

                // An existing invoice enables Cobro by itself. Without one, a positive total is
                // needed plus RepetirFacturaCobro or TBAI.
                IsCobroDisabled = !(
                    MesaSeleccionadaObject.NrFactura != 0
                    || (tieneTotal && (repetirFacturaCobro || esTbai))
                );
            }
            else
            {
                // Nothing matched, so the client and every button are reset to avoid acting on a
                // previously selected table.
                clienteSeleccionado = null;
                IsPedidoDisabled = true;
                IsTotalDisabled = true;
                IsFacturaDisabled = true;
                IsCobroDisabled = true;
            }
        }


        /// <summary>
        /// Prepares the proforma confirmation after
        /// FuncionesComunesHelper.ValidarAntesDeImprimirAsync passes. Nothing is printed here;
        /// ConfirmarImprimir does that when the dialog accepts.
        /// </summary>
        private async Task ImprimirProforma()
        {
            // The waiter is read null-safely here, and 0 is logged when no waiter is set.
            Logger.LogInformation(
                "🧾(Proforma_Click) Mesa:{Mesa} Tienda:{Tienda} TPV:{TPV} Cajero:{Cajero}",
                MesaSeleccionada, LocalyTpv.Local, LocalyTpv.NrTPV,
                EstadoGlobalService.CamareroActual?.Cajero ?? 0
            );

            // The shared validation receives NavigationManager and the session services; a false
            // result stops here before any dialog.
            bool valido = await FuncionesComunesHelper.ValidarAntesDeImprimirAsync(
                "Proforma", MesaSeleccionada, LocalyTpv, EstadoGlobalService,
                NavigationManager, MesaServicio, IdentificadorService, InicioService
            );

            Logger.LogInformation(
                "🧾(Proforma_Validacion) Mesa:{Mesa} Valido:{Valido}",
                MesaSeleccionada, valido
            );

            if (!valido)
            {
                Logger.LogWarning(
                    "⛔(Proforma_Bloqueada) Mesa:{Mesa} motivo:'Validación no superada'",
                    MesaSeleccionada
                );
                return;
            }

            // Bluetooth counts as configured when either the MAC or the name is non-blank; here it
            // changes only the dialog text.
            string mac = Preferences.Get("MacImpresora", "");
            string nombreBT = Preferences.Get("NombreImpresora", "");
            bool hayBT = !string.IsNullOrWhiteSpace(mac) || !string.IsNullOrWhiteSpace(nombreBT);

            _tituloConfirmacion = "Imprimir Proforma";
            _mensajeConfirmacion = hayBT
                ? $"¿Deseas imprimir una proforma para la mesa {MesaSeleccionada} en la impresora Bluetooth configurada?"
                : $"¿Deseas imprimir una proforma para la mesa {MesaSeleccionada}?";
            _textoBotonConfirmacion = "Imprimir";
            // Tells ConfirmarImprimir which branch to run when the user accepts.
            _tipoConfirmacion = "Proforma";
            _mostrarConfirmacion = true;

            Logger.LogInformation(
                "🧾(Proforma_Confirmacion_Mostrar) Mesa:{Mesa} Mostrar:{Mostrar} BT:{BT}",
                MesaSeleccionada, _mostrarConfirmacion, hayBT
            );
        }




        /// <summary>
        /// Runs the print chosen in the dialog. Factura: TBAI makes one server proforma call with
        /// "P"; no Bluetooth makes a server invoice with "F"; Bluetooth with Verifactu sends "*",
        /// waits for a QR, then prints by Bluetooth; Bluetooth without Verifactu only prints by
        /// Bluetooth. Proforma: no Bluetooth gives a server "P"; Bluetooth with Verifactu sends "+"
        /// then prints by Bluetooth; otherwise it only prints by Bluetooth.
        /// </summary>
        private async Task ConfirmarImprimir()
        {
            // Closed before the work starts so the dialog cannot be accepted twice while printing
            // runs.
            _mostrarConfirmacion = false;

            try
            {
                IsLoading = true;
                // Renders the spinner before the first await; IsLoading being true also makes
                // timer ticks skip polling while printing.
                StateHasChanged();

                // Stays false when no branch succeeds or _tipoConfirmacion is neither value, which
                // skips the reload at the end.
                bool exito = false;
                // Filled only on the Bluetooth and Verifactu invoice path; elsewhere it stays
                // null.
                string? qrVF = null;

                if (_tipoConfirmacion == "Factura")
                {

                    // Obtener configuración de impresión por Bluetooth
                    var macImpresora = Preferences.Get("MacImpresora", "");
                    var nombreImpresora = Preferences.Get("NombreImpresora", "");
                    // The same Bluetooth test as in ImprimirProforma, done again because
                    // Preferences can change while the dialog is open.
                    bool hayBT = !string.IsNullOrWhiteSpace(macImpresora) || !string.IsNullOrWhiteSpace(nombreImpresora);

                    bool esTbai = EstadoGlobalService.Configuracion.EsTbai;
                    // TBAI overrides Verifactu: with both flags true this is false.
                    bool flujoVerifactu = EstadoGlobalService.Configuracion.TieneVerifactu && !esTbai;

                    // Under TBAI the invoice button asks the server for a proforma with type "P"
                    // and runs no Bluetooth step.
                    if (esTbai)
                    {
                        // ✅ TBAI: mantener impresión solicitada por el usuario
                        exito = await EjecutarConReintento(
                            () => MesaServicio.ImprimirProformaAsync(
                                MesaSeleccionada,
                                LocalyTpv,
                                EstadoGlobalService.CamareroActual.Cajero,
                                impresoraFacturaSeleccionada,
                                "P"
                            ),
                            caller: nameof(ConfirmarImprimir)
                        );
                    }
                    else
                    {
                        // Flujo habitual
                        string tipoLinea = (flujoVerifactu && hayBT) ? "*" : "F";

                        // In this branch hayBT is false, so tipoLinea is "F".
                        if (!hayBT)
                        {
                            exito = await EjecutarConReintento(
                                () => MesaServicio.ImprimirFacturaAsync(
                                    MesaSeleccionada,
                                    LocalyTpv,
                                    EstadoGlobalService.CamareroActual.Cajero,
                                    impresoraFacturaSeleccionada,
                                    tipoLinea
                                ),
                                caller: nameof(ConfirmarImprimir)
                            );
                        }
                        else
                        {
                            // hayBT is already true here, so only flujoVerifactu decides; without
                            // it nothing goes to the server and the Bluetooth step below does the
                            // printing.
                            if (hayBT && flujoVerifactu)
                            {
                                // 1️⃣ Registrar factura digital (genera Verifactu)
                                exito = await EjecutarConReintento(
                                    () => MesaServicio.ImprimirFacturaAsync(
                                        MesaSeleccionada,
                                        LocalyTpv,
                                        EstadoGlobalService.CamareroActual.Cajero,
                                        impresoraFacturaSeleccionada,
                                        "*"
                                    ),
                                    caller: nameof(ConfirmarImprimir)
                                );

                                // The QR is awaited only when the server accepted the "*" invoice.
                                if (exito)
                                {
                                    // Waits up to 60 seconds, checking every 3 seconds, for the
                                    // table's QR in this local.
                                    qrVF = await FuncionesComunesHelper.EsperarYObtenerQrVFAsync(
                                        MesaServicio, Logger,
                                        nrMesa: MesaSeleccionada,
                                        nrTienda: LocalyTpv.Local,
                                        maxSegundos: 60,
                                        intervaloSegundos: 3
                                    );

                                    // A missing QR stops the process before the Bluetooth print.
                                    if (string.IsNullOrWhiteSpace(qrVF))
                                    {
                                        EstadoGlobalService.Notificar("⏳ Tiempo de espera agotado. No se recibió QR Verifactu.", "error");
                                        // Returning skips the reload, but the finally block still
                                        // clears IsLoading and re-renders.
                                        return; // Mantener estado actual si falla
                                    }
                                    else
                                    {
                                        EstadoGlobalService.Notificar("✅ QR Verifactu recibido correctamente", "success");
                                        Logger.LogInformation("📦 QRVF recibido: {QrVF}", qrVF);
                                    }
                                }

                            }
                        }

                        // 4️⃣ Si hay impresora Bluetooth: imprimir versión final (con QR Verifactu si aplica)
                        if (hayBT && (exito || !flujoVerifactu))
                        {
                            // Any FormatoImpresion other than "80", such as "58", gives the narrow
                            // layout; with nothing stored it is 80 mm.
                            bool es80mm = Preferences.Get("FormatoImpresion", "80") == "80";
                            // Passes the QR only on the Verifactu path, so plain Bluetooth
                            // invoices get null.
                            var textoFactura = await FacturaPrinterService.GenerarFacturaAsync(
                                MesaSeleccionada, LocalyTpv, es80mm, factura: null, lineas: null, qrVF: flujoVerifactu ? qrVF : null
                            );
                            // The Bluetooth print result replaces exito, so a successful server
                            // step followed by a failed print counts as failure.
                            bool ok = await FuncionesComunesHelper.ImprimirBtAsync(
                                textoFactura, macImpresora, nombreImpresora,
                                ImpresoraBluetoothService, EstadoGlobalService, Logger, mesaSeleccionada: MesaSeleccionada
                            );
                            // Without Verifactu this is the only step that can make exito true.
                            exito = ok;

                            // 👇 Si se imprimió por BT correctamente → marca la mesa como impresa
                            if (ok)
                            {
                                // The table is marked as printed only after the Bluetooth print
                                // succeeds.
                                await FuncionesComunesHelper.MarcarMesaBtComoImpresaAsync(
                                    MesaSeleccionada, LocalyTpv, MesaServicio, Logger
                                );
                            }

                            // This notice appears in addition to the "completed" notice shown
                            // further down on success.
                            EstadoGlobalService.Notificar(
                                ok ? (flujoVerifactu ? "🧾 Factura Verifactu impresa correctamente" : "🧾 Factura impresa por Bluetooth")
                                   : "❌ No se pudo imprimir la factura.",
                                ok ? "success" : "error"
                            );
                        }
                    }

                }
                else if (_tipoConfirmacion == "Proforma")
                {
                    // Leer impresora BT (si hay) 
                    var macImpresora = Preferences.Get("MacImpresora", "");
                    var nombreImpresora = Preferences.Get("NombreImpresora", "");
                    // Read again for the proforma branch, with the same rule as for invoices.
                    bool hayBT = !string.IsNullOrWhiteSpace(macImpresora) || !string.IsNullOrWhiteSpace(nombreImpresora);

                    bool esTbai = EstadoGlobalService.Configuracion.EsTbai;
                    // As for invoices, TBAI turns off the Verifactu flow.
                    bool flujoVerifactu = EstadoGlobalService.Configuracion.TieneVerifactu && !esTbai;

                    // Tipo por defecto para proforma (sin Verifactu): "P"
                    string tipoLineaProforma = "P";

                    // Without Bluetooth the server prints the proforma on the selected invoice
                    // printer.
                    if (!hayBT)
                    {
                        // Solo servidor (sin BT): proforma genérica "P"
                        exito = await EjecutarConReintento(
                            () => MesaServicio.ImprimirProformaAsync(
                                MesaSeleccionada, LocalyTpv, EstadoGlobalService.CamareroActual.Cajero,
                                impresoraFacturaSeleccionada, tipoLineaProforma
                            ),
                            caller: nameof(ConfirmarImprimir)
                        );
                    }
                    else
                    {
                        // Con impresora BT
                        if (flujoVerifactu)
                        {
                            // Primero se crea en servidor con "+"
                            exito = await EjecutarConReintento(
                                () => MesaServicio.ImprimirProformaAsync(
                                    MesaSeleccionada, LocalyTpv, EstadoGlobalService.CamareroActual.Cajero,
                                    impresoraFacturaSeleccionada, "+"
                                ),
                                caller: nameof(ConfirmarImprimir)
                            );
                            // When the "+" registration fails the Bluetooth print is skipped and
                            // the method returns; finally still runs.
                            if (!exito)
                            {
                                EstadoGlobalService.Notificar("❌ No se pudo registrar la proforma en el servidor.", "error");
                                // The return skips the reload; the finally block still clears the
                                // spinner.
                                return;
                            }
                        }

                        // Imprime SIEMPRE por Bluetooth (80/58)
                        bool es80mm = Preferences.Get("FormatoImpresion", "80") == "80";
                        // Unlike the invoice path, no QR is passed to the proforma text.
                        var textoProforma = await FacturaPrinterService.GenerarProformaAsync(MesaSeleccionada, LocalyTpv, es80mm);
                        bool ok = await FuncionesComunesHelper.ImprimirBtAsync(
                            textoProforma, macImpresora, nombreImpresora, ImpresoraBluetoothService, EstadoGlobalService, Logger, mesaSeleccionada: MesaSeleccionada
                        );
                        // With Verifactu, a successful "+" call followed by a failed print ends
                        // with exito false.
                        exito = ok; // éxito depende del resultado de BT
                        EstadoGlobalService.Notificar(
                            ok ? "🧾 Proforma impresa por Bluetooth" : "❌ No se pudo imprimir la proforma.",
                            ok ? "success" : "error"
                        );
                    }
                }

                // Actualizar mesas si la impresión fue exitosa
                if (exito)
                {
                    // Shown only when exito is true; which message depends on _tipoConfirmacion.
                    EstadoGlobalService.Notificar(
                        _tipoConfirmacion == "Factura" ? "🧾 Proceso de factura completado" : "🧾 Proforma generada con éxito", "success"
                    );
                    // Reloads the display list with the retry helper; the timer snapshot is left
                    // as it was.
                    Mesas = await ObtenerMesasFiltradasAsync();
                    // Reselects on the new objects so the button flags follow the table's new
                    // state, such as an invoice number that enables Cobro.
                    OnRowClick(MesaSeleccionada);

                    // Hacer scroll a la mesa tras el siguiente render
                    scrollPendiente = true;
                }
            }
            finally
            {
                // Runs on every exit, including the early returns, so the spinner is always
                // cleared.
                IsLoading = false;
                StateHasChanged();
            }
        }


        /// <summary>
        /// Closes the print confirmation without printing; the texts and _tipoConfirmacion stay
        /// until the next dialog sets them.
        /// </summary>
        private Task CancelarImprimir()
        {

            _mostrarConfirmacion = false;

            return Task.CompletedTask;
        }

        /// <summary>
        /// Loads tables through the retry helper. A null result becomes an empty list plus an error
        /// notice. MesasSalones == 1 asks the server for salon tables only. Example: MaximoMesas 30
        /// and 45 tables returned gives the first 30; 0 or a negative value keeps all 45.
        /// </summary>
        private async Task<List<MesaDTO>> ObtenerMesasFiltradasAsync()
        {
            bool soloSalones = EstadoGlobalService.Configuracion.MesasSalones == 1;
            int maximo = EstadoGlobalService.Configuracion.MaximoMesas;

            var mesasResultado = await CargarConReintento(
                () => MesaServicio.ObtenerMesasAsync(LocalyTpv, soloSalones),
                caller: nameof(ObtenerMesasFiltradasAsync)
            );

            // Callers always get a list, so the rendering and comparison code does not need to
            // handle null.
            var mesas = mesasResultado ?? new List<MesaDTO>();

            if (mesasResultado == null)
            {
                EstadoGlobalService.Notificar("Hubo un problema al obtener las mesas", "error");
            }


            // Take keeps the server's order, so the cut removes the tables at the end of the list.
            return maximo > 0
                ? mesas.Take(maximo).ToList()
                : mesas;
        }

        /// <summary>
        /// Polling version of ObtenerMesasFiltradasAsync: no retry dialog and no notice. It returns
        /// null on failure so the current list stays, and it rethrows cancellation. The token is
        /// checked only after the call returns; the call itself does not receive it.
        /// </summary>
        private async Task<List<MesaDTO>?> ObtenerMesasFiltradasSinReintentoAsync(string caller, CancellationToken ct)
        {
            bool soloSalones = EstadoGlobalService.Configuracion.MesasSalones == 1;
            int maximo = EstadoGlobalService.Configuracion.MaximoMesas;

            try
            {
                // The service returns a wrapper with Success, Valor and MensajeError, which is
                // checked here by hand.
                var resultado = await MesaServicio.ObtenerMesasAsync(LocalyTpv, soloSalones);
                ct.ThrowIfCancellationRequested();

                // A response marked as failed or with no value is logged as a warning and treated
                // like a network error.
                if (!resultado.Success || resultado.Valor == null)
                {
                    Logger.LogWarning(
                        "⚠️(API_AutoRefresh_Error) Caller:{Caller} Operacion:ObtenerMesas Tipo:List`1 Msg:'{Msg}'",
                        caller,
                        resultado.MensajeError ?? "Error desconocido"
                    );
                    return null;
                }

                // Uses the same MaximoMesas cut as the retry version, so counts compared in
                // VerificarCambiosEnMesas match what is displayed.
                return maximo > 0
                    ? resultado.Valor.Take(maximo).ToList()
                    : resultado.Valor;
            }
            catch (OperationCanceledException)
            {
                // ✅ normal: se navegó / se destruyó el componente
                throw;
            }
            catch (Exception ex)
            {
                // Logged as a warning rather than an error, because the next tick retries anyway.
                Logger.LogWarning(ex,
                    "⚠️(API_AutoRefresh_Exception) Caller:{Caller} Operacion:ObtenerMesas Tipo:List`1 Msg:'{Msg}'",
                    caller,
                    ex.Message
                );
                // Null tells VerificarCambiosEnMesas to keep the current list.
                return null;
            }
        }


        /// <summary>
        /// Before the invoice confirmation it imports mobile orders when PuedeGenerarCodigo is set.
        /// It then blocks a table whose Importe rounds to 0, runs the shared validation, and opens
        /// the dialog. The zero check uses Mesas as loaded before the import, since Mesas is not
        /// reloaded after it.
        /// </summary>
        private async Task ImprimirFacturaDinamica()
        {
            if (EstadoGlobalService.PuedeGenerarCodigo)
            {
                // CamareroActual is dereferenced without a null check here, unlike in
                // ImprimirProformaDinamica.
                int cajero = EstadoGlobalService.CamareroActual.Cajero;
                // The import is not wrapped in the retry helper.
                await PedidoServicio.ImportarPedidosDesdeClavePYCAsync(MesaSeleccionada, LocalyTpv.Local, cajero);
            }

            // Validación de total = 0 antes de llamar a ValidarAntes...
            var mesa = Mesas.FirstOrDefault(m => m.NrMesa == MesaSeleccionada);
            // Rounds to cents, so 0.004 counts as 0 and is blocked. A table not found in Mesas
            // skips this check.
            if (mesa != null && Math.Round(mesa.Importe, 2) == 0)
            {
                Logger.LogWarning(
                    "⛔(Factura_Bloqueada_TotalCero) Mesa:{Mesa}",
                    MesaSeleccionada
                );
                EstadoGlobalService.Notificar("No se puede imprimir una factura con importe 0.", "info");
                return;
            }

            // Runs only after the zero check, so a zero invoice is blocked before any validation
            // call.
            bool valido = await FuncionesComunesHelper.ValidarAntesDeImprimirAsync(
                "Factura", MesaSeleccionada, LocalyTpv, EstadoGlobalService,
                NavigationManager, MesaServicio, IdentificadorService, InicioService
            );

            Logger.LogInformation(
                "🧾(Factura_Validacion_Dinamica) Mesa:{Mesa} Valido:{Valido}",
                MesaSeleccionada, valido
            );

            if (!valido)
            {
                Logger.LogWarning(
                    "⛔(Factura_Bloqueada_Dinamica) Mesa:{Mesa} motivo:'Validación no superada'",
                    MesaSeleccionada
                );
                return;
            }

            // ConfirmarImprimir uses this to choose the invoice branch when the user accepts.
            _tituloConfirmacion = "Imprimir Factura";
            _mensajeConfirmacion = $"¿Deseas imprimir la factura para la mesa {MesaSeleccionada}?";
            _textoBotonConfirmacion = "Imprimir";
            _tipoConfirmacion = "Factura";
            _mostrarConfirmacion = true;

            Logger.LogInformation(
                "🧾(Factura_Confirmacion_Mostrar_Dinamica) Mesa:{Mesa} Mostrar:{Mostrar}",
                MesaSeleccionada, _mostrarConfirmacion
            );
        }


        // ▶️ BOTÓN DINÁMICO: Proforma
        private async Task ImprimirProformaDinamica()
        {
            // 1) Importar PYC → trae pedidos desde móvil ANTES de hacer la proforma (igual que en Factura)
            if (EstadoGlobalService.PuedeGenerarCodigo)
            {
                // Null-safe here: with no waiter set, 0 goes to the import.
                int cajero = (EstadoGlobalService.CamareroActual?.Cajero ?? 0);
                Logger.LogInformation(
                    "📲(Proforma_PYC_Import) Mesa:{Mesa} Tienda:{Tienda} Cajero:{Cajero}",
                    MesaSeleccionada, LocalyTpv.Local, cajero
                );
                // Imports before ImprimirProforma so the proforma includes orders placed from the
                // phone.
                await PedidoServicio.ImportarPedidosDesdeClavePYCAsync(MesaSeleccionada, LocalyTpv.Local, cajero);
            }

            // 2) Continuar con la confirmación (que a su vez usa ValidarAntes...)
            await ImprimirProforma();
        }


        /// <summary>
        /// Draws the red or green dot. A ClavePYC makes the dot red even when Hora is the free
        /// value, unlike the Ocupadas and Libres filters.
        /// </summary>
        private bool MesaEstaOcupada(MesaDTO mesa)
        {
            return mesa.Hora != "12:00:59" || !string.IsNullOrWhiteSpace(mesa.ClavePYC);
        }

        /// <summary>
        /// Stores the table from the row's phone icon; the row itself is not selected because the
        /// icon stops click propagation.
        /// </summary>
        private void MostrarDialogCancelarQR(int nrMesa)
        {
            _mesaQrSeleccionada = nrMesa;
            _mostrarConfirmacionCancelarQR = true;
        }


        /// <summary>
        /// Cancels the QR of _mesaQrSeleccionada through the retry helper. On success it reloads
        /// Mesas and reselects MesaSeleccionada, which may be a different table, then scrolls after
        /// the next render.
        /// </summary>
        private async Task ConfirmarCancelarQR()
        {
            _mostrarConfirmacionCancelarQR = false;
            try
            {

                IsLoading = true;
                StateHasChanged();

                bool exito = await EjecutarConReintento(
                    () => MesaServicio.CancelarQRAsync(_mesaQrSeleccionada, LocalyTpv),
                    caller: nameof(ConfirmarCancelarQR)
                );

                if (exito)
                {
                    EstadoGlobalService.Notificar($"📱 Código QR cancelado correctamente para la mesa {_mesaQrSeleccionada}.", "success");
                    Mesas = await ObtenerMesasFiltradasAsync();
                    // Reselects so the flags follow the reloaded data; the table whose QR was
                    // cancelled is not selected.
                    OnRowClick(MesaSeleccionada);

                    // Hacer scroll a la mesa tras el siguiente render
                    scrollPendiente = true;
                }
            }
            finally
            {
                // Cleared in finally so a thrown exception does not leave the spinner on.
                IsLoading = false;
                StateHasChanged();
            }

        }

        // CancellationToken de los timers / tareas auto-refresh
        private CancellationTokenSource? _timerCts;

        // Evita reentradas del timer (si un tick tarda más que el intervalo)
        private int _timerRunning = 0;

        // Set by Dispose, so a load still running then does not start the timer
        private bool _destruido;

        // Intervalo de actualización automática de las mesas
        private readonly TimeSpan intervaloActualizacion = TimeSpan.FromSeconds(10);

        // Última lista de mesas recibida (para detectar cambios)
        private List<MesaDTO> _ultimaListaMesas = new List<MesaDTO>();

        // Último momento en que se logueó aviso por Wi-Fi débil
        private DateTime _ultimaWifiDebilLog = DateTime.MinValue;
        // < 1 minuto sin duplicar
        private readonly TimeSpan _intervaloLogWifiDebil = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Timer entry point. Interlocked.Exchange lets only one tick run, so a tick that fires
        /// while a slow one, say 15 seconds long, is still busy returns at once. The flag is reset
        /// in finally whatever happens.
        /// </summary>
        private async Task VerificarCambiosEnMesasSafeAsync(CancellationToken ct)
        {
            // Solo 1 ejecución a la vez del tick
            if (Interlocked.Exchange(ref _timerRunning, 1) == 1)
                return;

            try
            {
                // IsLoading is read from the timer thread; while a user action shows the spinner
                // the tick does nothing and polling resumes on the next one.
                if (IsLoading) return;

                await VerificarCambiosEnMesas(ct);
            }
            catch (OperationCanceledException)
            {
                // ✅ normal
            }
            catch (Exception ex)
            {
                // Catches what VerificarCambiosEnMesas lets through, so no exception escapes the
                // discarded task in the timer callback.
                Logger.LogError(ex, "Error en VerificarCambiosEnMesas (timer)");
            }
            finally
            {
                Interlocked.Exchange(ref _timerRunning, 0);
            }
        }


        /// <summary>
        /// Marks the page as destroyed so a load still awaiting in OnInitializedAsync does not
        /// create a timer. Cancelling stops an in-flight tick at its next token check. Any
        /// exception while disposing is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Set first so the check in OnInitializedAsync sees it even if disposing the timer
                // throws.
                _destruido = true;
                // Ticks already queued captured the token earlier, so they observe this
                // cancellation.
                _timerCts?.Cancel();
                _timerCts?.Dispose();
                _timerCts = null;

                _timer?.Dispose();
                _timer = null;
            }
            catch
            {
                // Ignorar errores al disponer del timer
            }
        }


        /// <summary>
        /// Sequence numbers are constants tied to code positions. Numbers 17 to 57 repeat for every
        /// row inside the loop, which is how the diff tells rows apart by position. The root div
        /// holds either the spinner or the table and buttons. The dialogs, the always-present retry
        /// dialog and the style block follow outside it.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "mesa-layout mesa-page");

            // While loading, only the spinner is drawn, so the table and the buttons do not exist
            // yet.
            if (IsLoading)
            {
                __builder.OpenComponent<LoadingSpinner>(2);
                __builder.AddComponentParameter(3, "Texto", "Cargando Listado de Mesas ...");
                __builder.CloseComponent();
            }
            else
            {
                // Zona desplazable con la tabla de mesas
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", "mesa-scroll-area");
                // Reassigned on each render that shows the table, so it points at the current
                // container.
                __builder.AddElementReferenceCapture(6, referencia => mesaScrollAreaRef = referencia);

                __builder.OpenElement(7, "table");
                __builder.OpenElement(8, "thead");
                __builder.OpenElement(9, "tr");
                __builder.AddMarkupContent(10, "<th>Mesa</th>");
                __builder.AddMarkupContent(11, "<th>Hora</th>");
                __builder.AddMarkupContent(12, "<th>Cub</th>");
                __builder.AddMarkupContent(13, "<th>Fac</th>");
                // The same permission check guards the Importe cells below, so header and cell
                // counts match.
                if (EstadoGlobalService.TienePermiso("VerSubtotalesTelecomanda"))
                {
                    __builder.AddMarkupContent(14, "<th>Imp</th>");
                }
                __builder.CloseElement();
                __builder.CloseElement();

                // Markup whitespace between elements, kept as written.
                __builder.AddMarkupContent(15, "\r\n");
                __builder.OpenElement(16, "tbody");

                // En modo DEMO solo se muestran las 10 primeras mesas
                int limiteMesas = EstadoGlobalService.AppRegistrada ? int.MaxValue : 10;

                // The filter runs first, then the demo limit. Example: unregistered app, filter
                // Libres, 25 loaded tables of which 14 are free shows the first 10 free ones.
                foreach (var mesa in ObtenerMesasFiltradas().Take(limiteMesas))
                {
                    __builder.OpenElement(17, "tr");
                    // A foreach variable is new on each iteration in C#, so each row's handler
                    // receives its own table number.
                    __builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRowClick(mesa.NrMesa)));
                    __builder.AddAttribute(19, "class", mesa.NrMesa == MesaSeleccionada ? "mesa-seleccionada" : "");
                    // The id the keypad and OnAfterRenderAsync pass to scrollToMesa.
                    __builder.AddAttribute(20, "id", $"mesa-{mesa.NrMesa}");
                    __builder.AddAttribute(21, "style", "cursor: pointer;");

                    // Columna mesa: estado, número/etiqueta e iconos
                    __builder.OpenElement(22, "td");
                    __builder.AddAttribute(23, "style", "display: flex; align-items: center; gap: 6px;");

                    __builder.OpenElement(24, "span");
                    // Uses MesaEstaOcupada, which also counts ClavePYC, so the dot can differ from
                    // the Ocupadas and Libres filters.
                    __builder.AddAttribute(25, "class", "mesa-status-circle " + (MesaEstaOcupada(mesa) ? "ocupada" : "libre"));
                    __builder.CloseElement();

                    __builder.AddMarkupContent(26, "\r\n");
                    __builder.OpenElement(27, "span");
                    // Shows "12 - Terraza" style text when a label exists, otherwise the number
                    // alone.
                    __builder.AddContent(28, string.IsNullOrWhiteSpace(mesa.Etiqueta)
                        ? $"{mesa.NrMesa}"
                        : $"{mesa.NrMesa} - {mesa.Etiqueta}");
                    __builder.CloseElement();

                    // The icon appears when either client code is positive; a null code counts as
                    // 0.
                    if (mesa.Cliente.GetValueOrDefault() > 0 || mesa.ClienteFijo.GetValueOrDefault() > 0)
                    {
                        // El cliente fijo tiene prioridad sobre el cliente de la mesa
                        double codigoCliente = mesa.ClienteFijo.GetValueOrDefault() > 0
                            ? mesa.ClienteFijo.GetValueOrDefault()
                            : mesa.Cliente.GetValueOrDefault();

                        __builder.OpenElement(29, "span");
                        __builder.AddAttribute(30, "class", "cliente-icon");
                        // Stops the click from reaching the row, so opening client data does not
                        // change the selection.
                        __builder.AddEventStopPropagationAttribute(31, "onclick", true);
                        // Passes the fixed client when set, otherwise the table's client, so the
                        // dialog shows the same code that made the icon appear.
                        __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MostrarDatosCliente(codigoCliente, mesa.NrMesa)));
                        __builder.AddMarkupContent(33, "👤");
                        __builder.CloseElement();
                    }

                    // Tables with a ClavePYC get a phone icon that opens the QR cancel
                    // confirmation.
                    if (!string.IsNullOrWhiteSpace(mesa.ClavePYC))
                    {
                        __builder.OpenElement(34, "span");
                        __builder.AddAttribute(35, "class", "icon-pyc");
                        __builder.AddAttribute(36, "title", "Pedido desde móvil");
                        __builder.AddEventStopPropagationAttribute(37, "onclick", true);
                        // Click propagation is stopped just before, so the row is not selected
                        // when the icon is tapped.
                        __builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MostrarDialogCancelarQR(mesa.NrMesa)));
                        __builder.AddMarkupContent(39, "📱");
                        __builder.CloseElement();
                    }

                    if (mesa.TieneReservaHoy)
                    {
                        __builder.OpenElement(40, "span");
                        __builder.AddAttribute(41, "class", "reserva-icon");
                        // The tooltip uses TextoReservas, one of the fields whose change triggers
                        // a polling refresh.
                        __builder.AddAttribute(42, "title", mesa.TextoReservas);
                        __builder.AddMarkupContent(43, "📅");
                        __builder.CloseElement();
                    }

                    __builder.CloseElement();

                    // Columna hora
                    __builder.AddMarkupContent(44, "\r\n");
                    __builder.OpenElement(45, "td");
                    // Free tables show "LIBRE" or, for mobile tables, the current time; see
                    // GetHoraFormatted.
                    __builder.AddContent(46, GetHoraFormatted(mesa));
                    __builder.CloseElement();

                    // Columna cubiertos
                    __builder.AddMarkupContent(47, "\r\n");
                    __builder.OpenElement(48, "td");
                    // Zero covers is shown as "-".
                    __builder.AddContent(49, mesa.Cubiertos != 0 ? mesa.Cubiertos.ToString() : "-");
                    __builder.CloseElement();

                    // Columna factura
                    __builder.AddMarkupContent(50, "\r\n");
                    __builder.OpenElement(51, "td");
                    __builder.OpenElement(52, "span");
                    __builder.AddAttribute(53, "class", "factura-icon");
                    // Any non-zero invoice number shows the receipt icon, including negative
                    // values.
                    __builder.AddContent(54, mesa.NrFactura != 0 ? "🧾" : "❌");
                    __builder.CloseElement();
                    __builder.CloseElement();

                    // Columna importe (solo con permiso)
                    if (EstadoGlobalService.TienePermiso("VerSubtotalesTelecomanda"))
                    {
                        __builder.OpenElement(55, "td");
                        __builder.AddAttribute(56, "style", "text-align: right;");
                        // Amounts of 0 or less show "-"; others use two decimals with the current
                        // culture's separator, so 7.5 becomes 7.50.
                        __builder.AddContent(57, mesa.Importe > 0 ? mesa.Importe.ToString("0.00") : "-");
                        __builder.CloseElement();
                    }

                    __builder.CloseElement();
                }

                __builder.CloseElement(); // tbody
                __builder.CloseElement(); // table
                __builder.CloseElement(); // mesa-scroll-area

                // Botonera inferior
                __builder.OpenElement(58, "div");
                __builder.AddAttribute(59, "class", "mesa-botones");

                __builder.OpenElement(60, "button");
                __builder.AddAttribute(61, "class", "btn-app btn-app-neutral mesa-selector");
                // Opens the keypad to choose a table by number instead of scrolling the list.
                __builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MostrarTecladoMesa));
                __builder.AddMarkupContent(63, "🧾 Mesa nro: ");
                // Shows 0 when nothing is selected.
                __builder.AddContent(64, MesaSeleccionada);
                __builder.CloseElement();

                __builder.AddMarkupContent(65, "\r\n\r\n");
                __builder.OpenElement(66, "div");
                __builder.AddAttribute(67, "class", "mesa-grid");

                __builder.OpenElement(68, "button");
                __builder.AddAttribute(69, "class", "btn-app btn-app-primary");
                __builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IrAComanda));
                // A false bool attribute is left out of the DOM, so the button is enabled.
                __builder.AddAttribute(71, "disabled", IsPedidoDisabled);
                __builder.AddMarkupContent(72, "🍽 Pedido");
                __builder.CloseElement();

                __builder.AddMarkupContent(73, "\r\n\r\n");
                __builder.OpenElement(74, "button");
                __builder.AddAttribute(75, "class", "btn-app btn-app-warning");
                // Total resolves the client from the server before navigating; see IrATotalAsync.
                __builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IrATotalAsync));
                __builder.AddAttribute(77, "disabled", IsTotalDisabled);
                __builder.AddMarkupContent(78, "📊 Total");
                __builder.CloseElement();

                __builder.AddMarkupContent(79, "\r\n\r\n");
                __builder.OpenElement(80, "button");
                __builder.AddAttribute(81, "class", "btn-app btn-app-info");
                // The handler imports PYC orders and blocks zero totals before asking for
                // confirmation.
                __builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImprimirFacturaDinamica));
                __builder.AddAttribute(83, "disabled", IsFacturaDisabled);
                __builder.AddMarkupContent(84, "📄 Factura ");
                // Shows a " 2" suffix only when printer 2 is active; printer 1 adds nothing.
                __builder.AddContent(85, impresoraFacturaSeleccionada == 2 ? " 2" : "");
                __builder.CloseElement();

                // Botón dinámico: Cobro si la mesa está facturada, si no Proforma (si está activo) o Cobro
                if (MesaSeleccionadaObject?.NrFactura > 0)
                {
                    // A table with NrFactura above 0 gets Cobro. A null MesaSeleccionadaObject
                    // makes the lifted comparison false and goes to the other branches.
                    __builder.OpenElement(86, "button");
                    __builder.AddAttribute(87, "class", "btn-app btn-app-secondary");
                    __builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IrACobro));
                    __builder.AddAttribute(89, "disabled", IsCobroDisabled);
                    __builder.AddMarkupContent(90, "💳 Cobro");
                    __builder.CloseElement();
                }
                else if (EstadoGlobalService.Configuracion.EstaActivo("ImprimirNotaCobroProforma"))
                {
                    // When ImprimirNotaCobroProforma is active, uninvoiced tables get Proforma in
                    // this slot instead of Cobro.
                    __builder.OpenElement(91, "button");
                    __builder.AddAttribute(92, "class", "btn-app btn-app-secondary");
                    __builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImprimirProformaDinamica));
                    // Shares the Factura button's flag, so Proforma needs a table with a time.
                    __builder.AddAttribute(94, "disabled", IsFacturaDisabled);
                    __builder.AddMarkupContent(95, "📄 Proforma");
                    __builder.CloseElement();
                }
                else
                {
                    // Without the proforma option an uninvoiced table still shows Cobro, enabled
                    // only under the conditions computed in OnRowClick.
                    __builder.OpenElement(96, "button");
                    __builder.AddAttribute(97, "class", "btn-app btn-app-secondary");
                    __builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IrACobro));
                    __builder.AddAttribute(99, "disabled", IsCobroDisabled);
                    __builder.AddMarkupContent(100, "💳 Cobro");
                    __builder.CloseElement();
                }

                __builder.CloseElement(); // mesa-grid
                __builder.CloseElement(); // mesa-botones
            }

            __builder.CloseElement(); // mesa-layout

            // Dialogs are drawn after the root div so they render even while the spinner is shown.
            if (_mostrarTecladoMesa)
            {
                __builder.OpenComponent<TecladoNumerico>(101);
                __builder.AddComponentParameter(102, "Titulo", "Introduce el número de mesa:");
                __builder.AddComponentParameter(103, "EsPassword", false);
                // The keypad returns a nullable double; ProcesarNumeroMesa handles null and
                // truncation.
                __builder.AddComponentParameter(104, "OnAceptar", EventCallback.Factory.Create<double?>(this, ProcesarNumeroMesa));
                __builder.AddComponentParameter(105, "OnCancelar", EventCallback.Factory.Create(this, CancelarTecladoMesa));
                __builder.CloseComponent();
            }

            // Both checks are needed: a flag without a client draws no dialog.
            if (_mostrarDatosCliente && clienteDatosCliente != null)
            {
                __builder.OpenComponent<DialogDatosCliente>(106);
                __builder.AddComponentParameter(107, "Cliente", clienteDatosCliente);
                __builder.AddComponentParameter(108, "NrMesa", mesaDatosCliente);
                __builder.AddComponentParameter(109, "ClienteFijo", esClienteFijo);
                __builder.AddComponentParameter(110, "Visible", true);
                __builder.AddComponentParameter(111, "OnCerrarModal", EventCallback.Factory.Create(this, CerrarDialogCliente));
                // The dialog passes back the table number, which CancelarClienteEnMesa sends to
                // the server.
                __builder.AddComponentParameter(112, "OnCancelarClienteMesa", EventCallback.Factory.Create<int>(this, CancelarClienteEnMesa));
                __builder.CloseComponent();
            }

            // Shared by invoice and proforma; the texts and _tipoConfirmacion were set by
            // whichever button opened it.
            if (_mostrarConfirmacion)
            {
                __builder.OpenComponent<DialogConfirmacion>(113);
                __builder.AddComponentParameter(114, "Title", _tituloConfirmacion);
                __builder.AddComponentParameter(115, "ContentText", _mensajeConfirmacion);
                __builder.AddComponentParameter(116, "ButtonText", _textoBotonConfirmacion);
                __builder.AddComponentParameter(117, "Visible", true);
                // Accepting runs the whole print flow in ConfirmarImprimir.
                __builder.AddComponentParameter(118, "OnAceptar", EventCallback.Factory.Create(this, ConfirmarImprimir));
                __builder.AddComponentParameter(119, "OnCancelar", EventCallback.Factory.Create(this, CancelarImprimir));
                __builder.CloseComponent();
            }

            if (_mostrarConfirmacionCerrarApp)
            {
                __builder.OpenComponent<DialogConfirmacion>(120);
                __builder.AddComponentParameter(121, "Title", "Confirmar salida");
                __builder.AddComponentParameter(122, "ContentText", "¿Estás seguro de que deseas cerrar la aplicación?");
                __builder.AddComponentParameter(123, "ButtonText", "Sí, cerrar");
                // Visible is bound to the flag, which is already true inside this block.
                __builder.AddComponentParameter(124, "Visible", _mostrarConfirmacionCerrarApp);
                __builder.AddComponentParameter(125, "OnAceptar", EventCallback.Factory.Create(this, FinalizarAsync));
                __builder.AddComponentParameter(126, "OnCancelar", EventCallback.Factory.Create(this, CancelarConfirmacion));
                __builder.CloseComponent();
            }

            if (_mostrarDialogoImpresoras)
            {
                __builder.OpenComponent<DialogImpresorasCocina>(127);
                __builder.AddComponentParameter(128, "OnAceptar", EventCallback.Factory.Create<string>(this, GuardarCadenaImpresoras));
                // The inline lambda clears the flag, and the callback re-renders the page.
                __builder.AddComponentParameter(129, "OnCancelar", EventCallback.Factory.Create(this, () => { _mostrarDialogoImpresoras = false; }));
                __builder.CloseComponent();
            }

            // Message dialog opened from the side menu through MensajeACocinaAsync.
            if (_mostrarDialogoMensaje)
            {
                __builder.OpenComponent<DialogEnviarMensajeCocina>(130);
                __builder.AddComponentParameter(131, "OnAceptar", EventCallback.Factory.Create<string>(this, EnviarMensaje));
                __builder.AddComponentParameter(132, "OnCancelar", EventCallback.Factory.Create(this, () => { _mostrarDialogoMensaje = false; }));
                __builder.CloseComponent();
            }

            // Confirmation for cancelling the QR of _mesaQrSeleccionada.
            if (_mostrarConfirmacionCancelarQR)
            {
                __builder.OpenComponent<DialogConfirmacion>(133);
                __builder.AddComponentParameter(134, "Title", "Cancelar QR");
                __builder.AddComponentParameter(135, "ContentText", "¿Deseas cancelar el codigo QR desde móvil para esta mesa?");
                __builder.AddComponentParameter(136, "ButtonText", "Sí, cancelar QR");
                __builder.AddComponentParameter(137, "Visible", _mostrarConfirmacionCancelarQR);
                __builder.AddComponentParameter(138, "OnAceptar", EventCallback.Factory.Create(this, ConfirmarCancelarQR));
                __builder.AddComponentParameter(139, "OnCancelar", EventCallback.Factory.Create(this, () => { _mostrarConfirmacionCancelarQR = false; }));
                __builder.CloseComponent();
            }

            // Rendered on every pass, outside the loading branch, so the reference exists after
            // the first render for OnAfterRenderAsync to hand over.
            __builder.OpenComponent<PrivoLor.Components.Layout.DialogReintento>(140);
            // The cast assumes the captured component is this DialogReintento type, which holds
            // because it is opened just above.
            __builder.AddComponentReferenceCapture(141, componente => DialogReintento = (PrivoLor.Components.Layout.DialogReintento)componente);
            __builder.CloseComponent();

            __builder.AddMarkupContent(142, "\r\n\r\n");
            // Style block emitted as raw markup on each render.
            __builder.AddMarkupContent(143, EstilosListaMesas);
        }

        /// <summary>
        /// Selectors such as html, body, table, th and td are global, so they affect the whole
        /// document while this page is on screen. html and body are given overflow hidden, so only
        /// .mesa-scroll-area scrolls.
        /// </summary>
        private const string EstilosListaMesas = """
            <style>
                html, body {
                    margin: 0;
                    padding: 0;
                    height: 100%;
                    overflow: hidden;
                }

                .layout-wrapper {
                    display: flex;
                    flex-direction: column;
                    height: 100vh;
                    overflow: hidden;
                }

                .mesa-layout {
                    display: flex;
                    flex-direction: column;
                    height: 100%;
                }

                .mesa-page {
                    flex: 1;
                    display: flex;
                    flex-direction: column;
                    overflow: hidden;
                }

                .mesa-scroll-area {
                    flex: 1;
                    overflow-y: auto;
                    padding: 0 8px;
                }

                .mesa-botones {
                    padding: 8px;
                    background-color: #f5f5f5;
                    box-shadow: 0 -2px 5px rgba(0, 0, 0, 0.2);
                }

                .dark-mode .mesa-botones {
                    background-color: #2a2a2a;
                    box-shadow: 0 -2px 5px rgba(255, 255, 255, 0.1);
                }

                .mesa-selector {
                    width: 100%;
                    text-align: left;
                    font-size: 16px;
                    padding: 8px;
                    margin-bottom: 12px;
                }

                .dark-mode .mesa-selector {
                    background-color: #333;
                    color: #fff;
                    border: 1px solid #555;
                }

                .mesa-grid {
                    display: grid;
                    grid-template-columns: repeat(2, 1fr);
                    gap: 12px;
                }

                /* Tabla de mesas */
                table {
                    width: 100%;
                    border-collapse: collapse;
                    font-size: 14px;
                }

                th, td {
                    border: 1px solid #ddd;
                    padding: 8px;
                    text-align: center;
                    border-collapse: collapse;
                }

                th {
                    background-color: #72C02C;
                    color: white;
                    font-weight: bold;
                    border: none !important;
                    position: sticky;
                    top: 0;
                    z-index: 5; /* superior a otros elementos */
                    background-color: #72C02C; /* asegúrate de mantener el color de fondo */
                    color: white;
                }

                .dark-mode th {
                    background-color: #4caf50;
                    color: white;
                }


                td {
                    vertical-align: middle;
                    border: none !important;
                }

                tr:nth-child(even) {
                    background-color: #f9f9f9;
                }

                tr:hover {
                    background-color: #ddd;
                }

                .dark-mode table {
                    background-color: #1f1f1f;
                    color: #f0f0f0;
                }

                .dark-mode th {
                    background-color: #4caf50;
                }

                .dark-mode tr:nth-child(even) {
                    background-color: #2a2a2a;
                }

                .dark-mode tr:hover {
                    background-color: #333;
                }

                .dark-mode td, .dark-mode th {
                    border: 1px solid #555;
                }

                .cliente-icon {
                    margin-left: 5px;
                    font-size: 1.2em;
                    color: #ff5722;
                }

                .dark-mode .cliente-icon {
                    color: #ff9800;
                }

                .mesa-status-icon {
                    font-size: 1.2em;
                    line-height: 1;
                }

                .mesa-status-circle {
                    width: 12px;
                    height: 12px;
                    border-radius: 50%;
                    display: inline-block;
                    margin-right: 4px;
                }

                    .mesa-status-circle.libre {
                        background-color: #4CAF50; /* verde */
                    }

                    .mesa-status-circle.ocupada {
                        background-color: #D32F2F; /* rojo */
                    }

                .factura-status {
                    font-weight: bold;
                    padding: 2px 6px;
                    border-radius: 6px;
                    font-size: 0.9rem;
                    display: inline-block;
                }

                .factura-icon {
                    font-size: 1.2rem;
                }

                .mesa-seleccionada {
                    background-color: #c8e6c9 !important;
                    font-weight: bold;
                }

                .dark-mode .mesa-seleccionada {
                    background-color: #388e3c !important;
                    color: white;
                }

                .icon-pyc {
                    font-size: 1.1rem;
                    margin-left: 4px;
                    color: #1976d2;
                    vertical-align: middle;
                }

                .dark-mode .icon-pyc {
                    color: #90caf9;
                }

                .reserva-icon {
                    font-size: 1.1rem;
                    margin-left: 4px;
                    color: #ff9800;
                    vertical-align: middle;
                }

            </style>
            """;


    }
}
