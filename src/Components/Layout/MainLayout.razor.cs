/*
 * Runs the app's startup sequence and draws the shell around every page: a header, a side menu,
 * the main content area and a set of modal dialogs. OnInitializedAsync loads saved preferences and
 * subscribes to EstadoGlobalService events, then IniciarAplicacionAsync works through a chain of
 * checks: server settings, HttpClient creation, a connection test, the saved local and terminal,
 * the device identifier, registration, the Dojo terminal, API version and server date. It then
 * loads the initial data into EstadoGlobalService. A failing step does not throw; it sets a flag
 * and returns, BuildRenderTree turns that flag into a dialog, and the dialog's callbacks either
 * re-enter the flow or close the app. When kitchen monitoring is on, a background loop polls
 * finished products every ten seconds to drive a header badge, and DisposeAsync stops that loop
 * and removes the event handlers.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7.Shared.Models.Enums;
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using PrivoLor.Helpers;
using PrivoLor.Platforms.Android;
using PrivoLor.Services;
using System.Text.Json;

namespace PrivoLor.Components.Layout;

/// <summary>
/// All shell state lives in private fields, and each mostrar flag drives one independent block in
/// BuildRenderTree, so several dialogs can be on screen at the same time.
/// </summary>
public class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    private bool _drawerOpen = false;
    private bool _isDarkMode = false;
    /// <summary>
    /// While true, the main area shows the terminal selector in place of the spinner or the page
    /// Body.
    /// </summary>
    private bool mostrarDialogoTerminal = false;
    /// <summary>
    /// Stays false, which keeps the loading spinner in place of Body, until data loads, loading
    /// fails just before navigating to the error page, or MostrarSelectorTerminal opens the
    /// selector.
    /// </summary>
    private bool _datosCargados = false;
    /// <summary>
    /// Set only after a terminal is saved; the dialog it shows offers nothing but closing the app.
    /// </summary>
    private bool _mostrarReinicio = false;
    /// <summary>
    /// Raised when settings are missing, the HttpClient cannot be built or the connection test
    /// fails; the dialog's callbacks restart the flow.
    /// </summary>
    private bool mostrarConfiguracionServidor = false;
    /// <summary>
    /// Assigned by the component reference capture at the end of BuildRenderTree, so it holds a
    /// value only once the layout has rendered.
    /// </summary>
    private DialogReintento DialogReintentoRef;
    /// <summary>
    /// Owned by this layout: it is disposed and rebuilt whenever the flow or the selector path runs
    /// again, and RefrescarIndicadorElaborados treats null as startup not yet having reached client
    /// creation.
    /// </summary>
    private HttpClient? _httpClient;
    /// <summary>
    /// Built over _httpClient and used by the startup checks and the terminal selector; it is a
    /// separate object from the injected InicioService property, which ProbarConexionServidor and
    /// CargarDatosIniciales call.
    /// </summary>
    private InicioService? _inicioService;
    private bool mostrarDialogoReemplazo = false;
    /// <summary>
    /// Connects the replace-device dialog to the suspended startup flow: the flow awaits its Task
    /// until AceptarReemplazo or CancelarReemplazo completes it.
    /// </summary>
    private TaskCompletionSource<bool>? tcsReemplazo;
    private string tituloDialogo = "Reemplazar dispositivo";
    private string mensajeDialogo = "Este terminal ya está registrado en otro dispositivo. ¿Deseas reemplazarlo?";
    private bool mostrarDialogoVersionIncompatible = false;
    private string tituloDialogoVersion = "Versión incompatible";
    /// <summary>
    /// Replaced by the server's error text when the version check fails, so this default appears
    /// only if that text is never assigned.
    /// </summary>
    private string mensajeDialogoVersion = "La versión de la API no es compatible con esta versión de la aplicación.";
    private string textoBotonAceptarVersion = "Cerrar aplicación";
    private bool mostrarDialogoFechaInvalida = false;
    private string tituloDialogoFecha = "Fecha del sistema incorrecta";
    private string mensajeDialogoFecha = "La fecha del servidor es anterior a la ultima factura registrada en la base de datos. No es posible continuar.";
    private string textoBotonAceptarFecha = "Cerrar aplicación";
    private bool _mostrarDialogoWifi = false;
    /// <summary>
    /// Filled by the WifiStatusIndicator callback just before the WiFi dialog opens.
    /// </summary>
    private string _wifiInfoTexto = string.Empty;

    [Inject] private IPedidoServicio PedidoServicio { get; set; } = default!;
    [Inject] private IIdentificadorDispositivoService IdentificadorService { get; set; } = default!;
    [Inject] private IConfiguracionService ConfiguracionService { get; set; } = default!;
    [Inject] private IAppCloser AppCloser { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; } = default!;
    [Inject] private IInicioService InicioService { get; set; } = default!;
    [Inject] private DojoIntentService DojoService { get; set; } = default!;

    /// <summary>
    /// Loaded by CargarTerminalesYMostrarSelector and handed to the NumeroTerminal selector as its
    /// choices.
    /// </summary>
    private List<TPVDto> terminales = new List<TPVDto>();
    /// <summary>
    /// Shared by startup, polling and the finished-products calls; Local and NrTPV come from
    /// Preferences, and Identificador is filled in only once the terminal is known to exist.
    /// </summary>
    private LocalyTpvDTO localyTpv = new LocalyTpvDTO();
    /// <summary>
    /// Always the latest timer; a running loop keeps its own copy, so comparing the two tells the
    /// loop whether it is still current.
    /// </summary>
    PeriodicTimer? _pollTimer;
    CancellationTokenSource? _pollCts;
    bool _showKitchenAlert;
    /// <summary>
    /// The count from the previous poll: a rise triggers haptics, and any positive value is shown
    /// in the badge.
    /// </summary>
    private int _lastElaboradosCount = 0;
    private bool _mostrarDialogoElaborados;
    private List<PedidoDTO> _elaborados = new List<PedidoDTO>();
    /// <summary>
    /// Makes CargarPreferenciasUI run only once for this instance, even if initialization runs
    /// again.
    /// </summary>
    private bool _prefsCargadas;
    /// <summary>
    /// Limits the TicketBAI notice to the first data load of this layout instance.
    /// </summary>
    private bool _avisoTbaiMostrado;

    /// <summary>
    /// Applies the saved theme and event subscriptions first, so the header renders correctly while
    /// the awaited startup flow is still running.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Returns false when the key has never been written; ToggleDarkMode writes the same key.
        _isDarkMode = Preferences.Get("MODO_OSCURO", false);

        // Removing before adding leaves exactly one handler from this instance, even if this code
        // runs more than once.
        EstadoGlobalService.OnCerrarMenu -= CloseDrawer;
        EstadoGlobalService.OnCerrarMenu += CloseDrawer;
        // Each page sets its own side menu; the layout redraws to show it.
        EstadoGlobalService.OnMenuCambiado -= RefrescarMenu;
        EstadoGlobalService.OnMenuCambiado += RefrescarMenu;

        if (!_prefsCargadas)
        {
            EstadoGlobalService.CargarPreferenciasUI();
            _prefsCargadas = true;
        }

        // Blazor renders at each await inside the flow, so a dialog flagged partway through
        // appears while the flow waits or after it returns.
        await IniciarAplicacionAsync();
    }

    // ----------------------------------------------------------------------
    // 1) IniciarAplicacionAsync
    // ----------------------------------------------------------------------
    private async Task IniciarAplicacionAsync()
    {
        // 1) Cargar configuración
        await ConfiguracionService.CargarConfiguracionAsync();

        // 2) ¿está configurado?
        if (
            !ConfiguracionService.EstaConfigurado ||
            string.IsNullOrWhiteSpace(ConfiguracionService.UrlServidor)
        )
        {
            // Ends the flow; DialogConfiguracionServidor then calls CerrarDialogoConfiguracion or
            // MostrarSelectorTerminal to start it again.
            mostrarConfiguracionServidor = true;
            return;
        }

        // 3) intento de HttpClient + InicioService
        try
        {
            // A re-run after a dialog replaces the old client, so only one client stays alive.
            _httpClient?.Dispose();
            // The Uri constructor throws on an address it cannot parse; the catch below turns that
            // into a notification and reopens the settings dialog.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(ConfiguracionService.UrlServidor)
            };
            _inicioService = new InicioService(_httpClient);
        }
        catch (Exception ex)
        {
            EstadoGlobalService.Notificar($"❌ Error al crear HttpClient: {ex.Message}", "error");
            mostrarConfiguracionServidor = true;
            return;
        }

        // 4) probar conexión
        if (!await ProbarConexionServidor())
        {
            // ProbarConexionServidor returns false on any exception, so an unreachable server also
            // lands here.
            mostrarConfiguracionServidor = true;
            return;
        }

        // 5) cargar local/tpv al iniciar
        localyTpv = new LocalyTpvDTO
        {
            Local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1),
            NrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0)
        };

        // With nothing saved, localyTpv is Local 1 and NrTPV 0. CargarConReintento returns only a
        // successful value, so a failed request keeps showing the retry dialog, and execution
        // continues only with a real true or false.
        var existeTerminal = await CargarConReintento(() =>
            _inicioService!.ComprobarSiExisteTerminalAsync(localyTpv));

        if (!existeTerminal)
        {
            // The flow stops here. Choosing a terminal saves it and asks for a restart, so the
            // remaining checks run on the next launch.
            await CargarTerminalesYMostrarSelector();
            return;
        }

        mostrarDialogoTerminal = false;

        // The device identifier joins localyTpv only after the terminal is confirmed, and every
        // later server check sends it.
        localyTpv.Identificador = await IdentificadorService.ObtenerIdentificadorAsync();

        // 6) validar identificador
        var resRegistro = await _inicioService!
            .ValidarIdentificadorDispositivoAsync(localyTpv);

        // A failed validation is handled as the terminal being bound to another device: the user
        // either replaces it or goes back to choosing a terminal.
        if (!resRegistro.Success)
        {
            // The flow stays suspended until one of the dialog's buttons completes tcsReemplazo.
            var decision = await MostrarDialogoReemplazoDispositivo();
            if (!decision)
            {
                await CargarTerminalesYMostrarSelector();
                return;
            }

            var resSesion = await _inicioService
                .RegistrarSesionDispositivoAsync(localyTpv);
            if (!resSesion.Success)
            {
                // Waits for the retry dialog to close, then closes the app whatever the user chose
                // there.
                await DialogReintentoRef
                    .MostrarAsync(resSesion.MensajeError);
                AppCloser.CloseApp();
                return;
            }
        }

        var resRegistrada = await _inicioService
            .EstaAppRegistradaAsync(localyTpv);
        if (!resRegistrada.Success)
        {
            // Only notifies. _datosCargados keeps its value, so a first launch stays on the
            // spinner.
            EstadoGlobalService.Notificar(resRegistrada.MensajeError, "error");
            return;
        }
        EstadoGlobalService.AppRegistrada = resRegistrada.Valor;

        // A failed detection is not reported here; it simply counts as having no active Dojo
        // terminal.
        var resDojo = await _inicioService.DetectarTerminalDojoAsync(localyTpv);
        if (resDojo.Success && resDojo.Valor is { DojoActivo: true })
        {
            EstadoGlobalService.ConfigurarTerminalDojo(
                resDojo.Valor.ClaveTarjeta,
                resDojo.Valor.NombreTarjeta,
                resDojo.Valor.AppDojo
            );

            try
            {
                var resultado = await DojoService.ConectaDojoAsync(EstadoGlobalService.AppDojo, 1);

                // Every outcome only posts a notification; startup goes on to the checks below in
                // all cases.
                switch (resultado.Estado)
                {
                    case DojoEstado.Exito:
                        EstadoGlobalService.Notificar("✅ Conexión con DOJO completada correctamente.", "success");
                        break;
                    case DojoEstado.NoExiste:
                    case DojoEstado.Timeout:
                    case DojoEstado.Fallido:
                        EstadoGlobalService.Notificar($"❌ {resultado.Detalle}. Reinicie la app e intente de nuevo.", "error");
                        break;
                    case DojoEstado.Cancelado:
                        EstadoGlobalService.Notificar("🚫 Conexión DOJO cancelada.", "info");
                        break;
                    default:
                        EstadoGlobalService.Notificar($"⚠️ Resultado desconocido de DOJO: {resultado.Detalle}", "warning");
                        break;
                }
            }
            catch (Exception ex)
            {
                EstadoGlobalService.Notificar($"⚠️ Error al iniciar DOJO: {ex.Message}", "error");
            }
        }
        // The version check runs only when detection failed or found no active Dojo terminal; with
        // an active terminal, startup goes straight to the date check.
        if (resDojo.Success != true || !(resDojo.Valor?.DojoActivo ?? false))
        {
            var resCompat = await _inicioService.VerificarCompatibilidadDeVersion();
            if (!resCompat.Success)
            {
                mensajeDialogoVersion = resCompat.MensajeError;
                // This dialog's only button closes the app, so startup never continues past this
                // point.
                mostrarDialogoVersionIncompatible = true;
                StateHasChanged();
                return;
            }
        }

        var resFecha = await _inicioService.ValidarFechaContraBaseDatosAsync();
        // A failed request is handled the same as a date that is out of range: both block startup
        // with a close-only dialog.
        if (!resFecha.Success || !resFecha.Valor)
        {
            mostrarDialogoFechaInvalida = true;
            StateHasChanged();
            return;
        }

        var resPuedeGenerar = await _inicioService.PuedeGenerarCodigoAsync(localyTpv);
        // A failure is not fatal: PuedeGenerarCodigo keeps its previous value and startup
        // continues.
        if (resPuedeGenerar.Success)
            EstadoGlobalService.PuedeGenerarCodigo = resPuedeGenerar.Valor;
        else
            EstadoGlobalService.Notificar($"⚠️ No se pudo verificar si puede generar QR: {resPuedeGenerar.MensajeError}", "warning");

        // 7) cargar datos iniciales
        await CargarDatosIniciales(localyTpv);

        // Read after the data load; starting replaces any loop already running, and stopping does
        // nothing when no loop exists.
        if (EstadoGlobalService.TieneMonitorCocina)
            StartPollingElaborados();
        else
            StopPollingElaborados();
    }

    /// <summary>
    /// Runs when the settings dialog closes. It hides the dialog and tests the connection with the
    /// injected service; on success it reruns the whole flow, otherwise it shows the dialog again.
    /// </summary>
    private async Task CerrarDialogoConfiguracion()
    {
        mostrarConfiguracionServidor = false;

        if (await ProbarConexionServidor())
            await IniciarAplicacionAsync();
        else
            mostrarConfiguracionServidor = true;

        StateHasChanged();
    }



    // ----------------------------------------------------------------------
    // 2) CargarTerminalesYMostrarSelector()
    // ----------------------------------------------------------------------
    private async Task<bool> CargarTerminalesYMostrarSelector()
    {
        // Callers build _inicioService before calling this, so the null-forgiving operator holds
        // on both paths.
        var resultado = await _inicioService!.ObtenerTerminalesAsync(localyTpv);

        if (!resultado.Success)
        {
            EstadoGlobalService.Notificar(resultado.MensajeError, "error");
            return false;
        }

        // A successful reply with a null list still opens the selector, just with no entries.
        terminales = resultado.Valor?.ToList() ?? new List<TPVDto>();
        mostrarDialogoTerminal = true;
        StateHasChanged();
        return true;
    }

    /// <summary>
    /// Called when the settings dialog reports a working connection. If both terminal keys are
    /// saved, the full flow runs again; otherwise only the selector is shown, skipping every other
    /// startup check.
    /// </summary>
    public async Task MostrarSelectorTerminal()
    {
        try
        {
            // 1) Check si ya hay valores en Preferences
            bool ok =
                Preferences.ContainsKey("CODIGOCOMANDERO_LOCAL")
             && Preferences.ContainsKey("CODIGOCOMANDERO_NRTPV");

            // Both keys must be present; a saved local without a terminal number still leads to
            // the selector.
            if (ok)
            {
                // ya no hace falta pedir terminal
                mostrarConfiguracionServidor = false;
                // vuelve a correr todo el flujo de inicio:
                await IniciarAplicacionAsync();
                return;
            }

            // 2) si no, necesitamos crear _httpClient y _inicioService
            _httpClient?.Dispose();
            // Unlike in the startup flow, an address that cannot be parsed ends up in this
            // method's catch, which only notifies and leaves the settings dialog flag unchanged.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(ConfiguracionService.UrlServidor)
            };
            _inicioService = new InicioService(_httpClient);

            // 3) local/tpv por defecto
            localyTpv = new LocalyTpvDTO
            {
                Local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1),
                NrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0)
            };

            // 4) traer terminales y mostrar selector
            var mostrado = await CargarTerminalesYMostrarSelector();
            // If the terminal list cannot be fetched, the user is sent back to the server
            // settings.
            if (!mostrado)
            {
                mostrarConfiguracionServidor = true;
                return;
            }

            // 5) Ya mostramos el selector, eliminamos el dialogo de configurar
            mostrarConfiguracionServidor = false;
            // No data has been loaded yet. The selector still takes priority in the main area, and
            // if it is closed with CerrarModal, Body renders in place of the spinner.
            _datosCargados = true;
        }
        catch (Exception ex)
        {
            EstadoGlobalService.Notificar($"Error al cargar terminales: {ex.Message}", "error");
        }
    }

    /// <summary>
    /// Each call creates a new completion source; the replace dialog's buttons complete it, which
    /// resumes the awaiting startup flow.
    /// </summary>
    private async Task<bool> MostrarDialogoReemplazoDispositivo()
    {
        tcsReemplazo = new TaskCompletionSource<bool>();
        mostrarDialogoReemplazo = true;
        StateHasChanged();

        return await tcsReemplazo.Task;
    }

    private Task AceptarReemplazo()
    {
        mostrarDialogoReemplazo = false;
        // SetResult throws InvalidOperationException on a source that is already complete, so each
        // source accepts a single answer.
        tcsReemplazo?.SetResult(true);
        StateHasChanged();
        return Task.CompletedTask;
    }

    private Task CancelarReemplazo()
    {
        mostrarDialogoReemplazo = false;
        tcsReemplazo?.SetResult(false);
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tests the connection with the injected InicioService, not _inicioService, and treats any
    /// exception as no connection.
    /// </summary>
    private async Task<bool> ProbarConexionServidor()
    {
        try
        {
            return await InicioService.ProbarConexion();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Hides the selector without saving anything; the main area then shows the spinner or Body,
    /// depending on _datosCargados.
    /// </summary>
    private Task CerrarModal()
    {
        mostrarDialogoTerminal = false;
        StateHasChanged();
        return Task.CompletedTask;
    }

    private Task CerrarApp()
    {
        AppCloser.CloseApp();
        return Task.CompletedTask;
    }

    /// <summary>
    /// InvokeAsync runs the rerender on the component's dispatcher, whichever thread raises the
    /// event.
    /// </summary>
    private void RefrescarMenu() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Used by both the overlay click and the OnCerrarMenu event, which is why it requests a render
    /// itself.
    /// </summary>
    private void CloseDrawer()
    {
        _drawerOpen = false;
        StateHasChanged();
    }

    /// <summary>
    /// The new value is saved immediately, so OnInitializedAsync restores it on the next launch.
    /// </summary>
    private void ToggleDarkMode()
    {
        _isDarkMode = !_isDarkMode;
        Preferences.Set("MODO_OSCURO", _isDarkMode);
    }

    private void ToggleDrawer()
    {
        _drawerOpen = !_drawerOpen;
    }

    /// <summary>
    /// Accepts only a non-null choice with Local and NrTPV both above zero; for example, NrTPV 0 is
    /// ignored and the selector stays open.
    /// </summary>
    private async Task GuardarCodigoTerminal(LocalyTpvDTO seleccion)
    {
        try
        {
            if (seleccion != null && seleccion.NrTPV > 0 && seleccion.Local > 0)
            {
                localyTpv = seleccion;

                // Guardamos ambos campos en Preferences por separado
                Preferences.Set("CODIGOCOMANDERO_LOCAL", seleccion.Local);
                // The startup flow does not run again here; the restart dialog shown next is what
                // makes the new terminal take effect.
                Preferences.Set("CODIGOCOMANDERO_NRTPV", seleccion.NrTPV);

                mostrarDialogoTerminal = false;
                _mostrarReinicio = true;
                StateHasChanged();
            }
        }
        catch (Exception ex)
        {
            EstadoGlobalService.Notificar($"🔥 Error en GuardarCodigoTerminal: {ex.Message}", "error");
        }
    }

    // ----------------------------------------------------------------------
    // 3) CargarDatosIniciales(): usa CargarConReintento
    // ----------------------------------------------------------------------
    private async Task CargarDatosIniciales(LocalyTpvDTO localytpv)
    {
        try
        {
            // Deconstruction reads seven values and a nested group of four, and the order must match
            // EstadoGlobalService.EstablecerDatos. Swapping two collections of the same type would
            // compile but mix up the data.
            var resultado = await CargarConReintento(() =>
                InicioService.CargarDatosInicialesAsync(localytpv));

            // The nested tuple holds the last four collections, so their positions follow the same
            // order as the first seven.
            var (
                camareros,
                grupos,
                productos,
                mesas,
                clientes,
                agrupaciones,
                parametros,
                (tarjetas,
                salones,
                impuestos,
                cabeceraPie)
            ) = resultado;

            EstadoGlobalService.EstablecerDatos(
                camareros, grupos, productos, mesas, clientes,
                agrupaciones, parametros, tarjetas,
                salones, impuestos, cabeceraPie);

            // Only the first parameter row is used. With no rows, the terminal configuration and
            // the current waiter are left as they were.
            var param = parametros.FirstOrDefault();
            if (param != null)
            {
                // Null fields get defaults before being passed on, for example four zeros for
                // ImpresorasControl and "Desglosado" for the breakdown type.
                EstadoGlobalService.EstablecerConfiguracionTPV(
                    param.EmpOpciones ?? string.Empty,
                    param.EmpTarifa,
                    param.MaximoMesas,
                    param.MesasSalones,
                    param.BotonEnvia,
                    param.TamanoLetra,
                    param.TipoCobroAceptado,
                    param.Usuario,
                    param.EmpImpresionCocina ?? string.Empty,
                    param.ImpresorasPedidos ?? new List<string>(),
                    param.ImpresorasControl ?? new List<short>() { 0, 0, 0, 0 },
                    param.TipoDesglose ?? "Desglosado",
                    param.DescripcionImpuesto ?? "I.V.A.",
                    param.TieneVerifactu,
                    param.EsTbai,
                    param.MotivoAnulacion);

                // Si tiene TBAI, mostrar un mensaje amigable (solo en la primera sincronización)
                if (param.EsTbai && !_avisoTbaiMostrado)
                {
                    EstadoGlobalService.Notificar("✅ TicketBAI activado.", "success");
                    _avisoTbaiMostrado = true;
                }

                // With Usuario 3 and cashiers 1 and 2, nothing matches and the current waiter is
                // unchanged; a Usuario of 0 or less sets a placeholder waiter with Cajero 0.
                if (param.Usuario > 0 && camareros != null)
                {
                    var cam = camareros.FirstOrDefault(c => c.Cajero == param.Usuario);
                    if (cam != null)
                        EstadoGlobalService.EstablecerCamareroActual(cam);
                }
                else
                {
                    EstadoGlobalService.EstablecerCamareroActual(new CamareroDTO { Cajero = 0 });
                }
            }

            // Renders explicitly only the first time, which swaps the spinner for Body; later
            // reloads do not request a render here.
            if (!_datosCargados)
            {
                _datosCargados = true;
                StateHasChanged();
            }

            // Two kitchen printing modes force the grouping preference to "No Agrupa"; the other
            // modes leave the saved value untouched.
            var modoImpresion = EstadoGlobalService.Configuracion.ObtenerModoImpresionCocina();
            if (modoImpresion == (int)ModoImpresionCocinaTablet.Mantenerlas_Aparte || modoImpresion == (int)ModoImpresionCocinaTablet.Sin_Agrupacion)
                Preferences.Set("AGRUPACION_PEDIDO", "No Agrupa");
        }
        catch (Exception ex)
        {
            // Any failure while loading or applying the data navigates to the error page, which
            // the body shows only once _datosCargados is set.
            Console.WriteLine("Error al cargar datos: " + ex.Message);
            _datosCargados = true;
            NavigationManager.NavigateTo("/Error", false);
        }
    }

    /// <summary>
    /// Llama a la operación que devuelve OperacionResultado&lt;T&gt;.
    /// Si Success==true y Valor!=null retorna Valor; en caso contrario, muestra diálogo de reintento y repite.
    /// </summary>
    private async Task<T> CargarConReintento<T>(Func<Task<OperacionResultado<T>>> operacion)
    {
        // Retries with no attempt limit: each failure waits for the retry dialog to close before
        // the operation is called again.
        while (true)
        {
            var resultado = await operacion();

            // A successful reply with a null value counts as a failure; for a value type T such as
            // bool, the null test always passes.
            if (resultado.Success && resultado.Valor is not null)
                return resultado.Valor!;

            // Mientras haya error, mostramos el diálogo de reintento antes de volver a intentarlo:
            await DialogReintentoRef.MostrarAsync(resultado.MensajeError);
        }
    }

    private void StartPollingElaborados()
    {
        // Stopping first guarantees that only one polling loop is ever current.
        StopPollingElaborados();

        _pollCts = new CancellationTokenSource();
        _pollTimer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        // The loop keeps its own timer and token, so a later start does not hand it the new ones.
        var timer = _pollTimer;
        var token = _pollCts.Token;

        // The loop runs on the thread pool, so every render and notification it causes goes
        // through InvokeAsync.
        _ = Task.Run(async () =>
        {
            try
            {
                // primera pasada rápida
                await RefrescarIndicadorElaborados();

                // Cancelling the token ends the wait with OperationCanceledException, which the
                // first catch treats as a normal stop.
                while (await timer.WaitForNextTickAsync(token))
                {
                    await RefrescarIndicadorElaborados();
                }
            }
            catch (OperationCanceledException) { /* fin normal */ }
            catch (Exception ex)
            {
                await InvokeAsync(() => EstadoGlobalService.Notificar($"⚠️ Error en el polling de elaborados: {ex.Message}", "warning"));
                // Only this loop's own polling stops; a newer one started meanwhile goes on.
                if (_pollTimer == timer) StopPollingElaborados();
            }
        });
    }

    /// <summary>
    /// Cancels before disposing so a waiting loop ends, then clears both fields so a second call
    /// does nothing and the next start begins fresh.
    /// </summary>
    private void StopPollingElaborados()
    {
        try { _pollCts?.Cancel(); } catch { }
        _pollTimer?.Dispose(); _pollTimer = null;
        _pollCts?.Dispose(); _pollCts = null;
    }

    /// <summary>
    /// Runs on the polling thread and after a successful finalize. With monitoring off, no client
    /// or no valid terminal, the alert is cleared with a count of 0.
    /// </summary>
    private async Task RefrescarIndicadorElaborados()
    {
        // condiciones mínimas antes de llamar al backend
        if (!EstadoGlobalService.TieneMonitorCocina
         || _httpClient == null
         || localyTpv.Local <= 0
         || localyTpv.NrTPV <= 0)
        {
            UpdateAlert(false, 0);
            return;
        }

        var res = await PedidoServicio.ObtenerProductosElaboradosAsync(localyTpv);

        // A failed request hides the alert and resets the count to 0; three pending items show the
        // alert with a badge of 3.
        var hayElaborados = res.Success && (res.Valor?.Any() ?? false);
        var cantidad = res.Success ? (res.Valor?.Count ?? 0) : 0;

        UpdateAlert(hayElaborados, cantidad);
    }

    /// <summary>
    /// Stores the new state and vibrates only when the alert turns on or the count rises while it
    /// is on. Going from 2 to 3 vibrates; going from 3 to 1 only updates the badge.
    /// </summary>
    void UpdateAlert(bool value, int count)
    {
        var cambioEstado = _showKitchenAlert != value;
        var masCantidad = count > _lastElaboradosCount;

        _showKitchenAlert = value;
        _lastElaboradosCount = count;

        if (value && (cambioEstado || masCantidad))
        {
            // Not awaited, so a slow or failing haptic call does not hold up the poll.
            _ = TriggerHapticsNewElaborados.NotifyAsync();   // <- async
        }

        // Called from the polling thread, so the render is marshalled through InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Fetches a fresh list instead of reusing the polled count; on failure the dialog opens with
    /// an empty list.
    /// </summary>
    private async void MostrarAvisoElaborados()
    {
        var resultado = await PedidoServicio.ObtenerProductosElaboradosAsync(localyTpv);
        _elaborados = resultado.Success ? resultado.Valor ?? [] : [];

        _mostrarDialogoElaborados = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Stops the polling loop before removing handlers, so no poll runs against a disposed layout.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        StopPollingElaborados();
        // The service outlives the layout, so its handlers go with it.
        EstadoGlobalService.OnCerrarMenu -= CloseDrawer;
        EstadoGlobalService.OnMenuCambiado -= RefrescarMenu;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// On success, refreshes the indicator right away so the badge updates without waiting for the
    /// next ten-second tick.
    /// </summary>
    private async Task OnAceptarElaborados()
    {
        var resultado = await PedidoServicio.FinalizarProductosElaboradosAsync(localyTpv);

        if (!resultado.Success)
        {
            EstadoGlobalService.Notificar($"❌ No se pudieron finalizar los elaborados: {resultado.MensajeError}", "error");
            _mostrarDialogoElaborados = false;
            await InvokeAsync(StateHasChanged);
            return;
        }

        EstadoGlobalService.Notificar("✅ Elaborados finalizados correctamente.", "success");

        _mostrarDialogoElaborados = false;
        await RefrescarIndicadorElaborados();
        await InvokeAsync(StateHasChanged);
    }

    private Task OnCancelarElaborados()
    {
        _mostrarDialogoElaborados = false;
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Wired to WifiStatusIndicator's OnMostrarInfo; the text it receives becomes the dialog body.
    /// </summary>
    private void MostrarDialogoWifi(string contenido)
    {
        _wifiInfoTexto = contenido;
        _mostrarDialogoWifi = true;
        StateHasChanged();
    }

    /// <summary>
    /// No explicit render is needed: the EventCallback targets this component, which rerenders
    /// after the handler returns.
    /// </summary>
    private Task CerrarDialogoWifi()
    {
        _mostrarDialogoWifi = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diffing can match each position between
    /// renders; conditional blocks keep their numbers even when they are not emitted.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Rendered outside the themed wrapper, so notifications appear on every screen, including
        // during startup.
        builder.OpenComponent<Notificacion>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "layout-wrapper " + (_isDarkMode ? "dark-mode" : ""));

        // Cabecera
        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "header");

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "menu-toggle");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDrawer));
        builder.AddContent(8, "☰");
        builder.CloseElement();

        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "title");
        // The name appears only once a current waiter has been set, either during data load or as
        // the placeholder.
        if (EstadoGlobalService.CamareroActual != null)
        {
            builder.OpenElement(11, "span");
            builder.AddContent(12, "👤 ");
            builder.AddContent(13, EstadoGlobalService.CamareroActual.Nombre);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(14, "<div class=\"spacer\"></div>");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "top-status-icons");
        builder.OpenComponent<WifiStatusIndicator>(17);
        builder.AddComponentParameter(18, "OnMostrarInfo", EventCallback.Factory.Create<string>(this, MostrarDialogoWifi));
        builder.CloseComponent();
        builder.CloseElement();

        // The alert also needs monitoring to be on, so turning it off hides the button even if the
        // last poll found items.
        if (_showKitchenAlert && EstadoGlobalService.TieneMonitorCocina)
        {
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "icon-btn kitchen-alert");
            builder.AddAttribute(21, "title", "Productos elaborados pendientes");
            builder.AddAttribute(22, "aria-label", "Productos elaborados pendientes");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MostrarAvisoElaborados));
            builder.AddMarkupContent(24, "<span class=\"icon\">🍳</span>");
            // The badge appears only for a positive count.
            if (_lastElaboradosCount > 0)
            {
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "badge");
                builder.AddContent(27, _lastElaboradosCount);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "mode-toggle");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDarkMode));
        builder.AddContent(31, _isDarkMode ? "🌙" : "🌞");
        builder.CloseElement();

        builder.CloseElement(); // header

        // The overlay exists only while the drawer is open, and clicking it closes the drawer.
        if (_drawerOpen)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "menu-overlay");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDrawer));
            builder.CloseElement();
        }

        // Cuerpo
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "layout-body");

        builder.OpenElement(37, "nav");
        builder.AddAttribute(38, "class", "sidebar " + (_drawerOpen ? "open" : "closed"));
        if (EstadoGlobalService.MenuLateral != null)
        {
            builder.AddContent(39, EstadoGlobalService.MenuLateral);
        }
        builder.CloseElement();

        builder.OpenElement(40, "main");
        builder.AddAttribute(41, "class", "main-content");
        // Priority in the main area: terminal selector first, then the spinner until data is
        // loaded, then the page Body.
        if (mostrarDialogoTerminal)
        {
            builder.OpenComponent<NumeroTerminal>(42);
            builder.AddComponentParameter(43, "Terminales", terminales);
            builder.AddComponentParameter(44, "OnAceptar", EventCallback.Factory.Create<LocalyTpvDTO>(this, GuardarCodigoTerminal));
            builder.AddComponentParameter(45, "OnCancelar", EventCallback.Factory.Create(this, CerrarModal));
            builder.AddComponentParameter(46, "InicioService", _inicioService);
            builder.CloseComponent();
        }
        else if (!_datosCargados)
        {
            builder.OpenComponent<LoadingSpinner>(47);
            builder.AddComponentParameter(48, "Texto", "Cargando Datos Iniciales ...");
            builder.CloseComponent();
        }
        else
        {
            builder.AddContent(49, Body);
        }
        builder.CloseElement(); // main

        builder.CloseElement(); // layout-body
        builder.CloseElement(); // layout-wrapper

        // Diálogos
        if (_mostrarReinicio)
        {
            // Cancel is hidden and its handler does nothing, so the only way out is closing the
            // app.
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "modal-reinicio");
            builder.OpenComponent<DialogConfirmacion>(52);
            builder.AddComponentParameter(53, "Title", "Reinicio necesario");
            builder.AddComponentParameter(54, "ContentText", "Para aplicar los cambios es necesario reiniciar la aplicación.");
            builder.AddComponentParameter(55, "ButtonText", "Cerrar aplicación");
            builder.AddComponentParameter(56, "Visible", _mostrarReinicio);
            builder.AddComponentParameter(57, "OnAceptar", EventCallback.Factory.Create(this, CerrarApp));
            builder.AddComponentParameter(58, "OnCancelar", EventCallback.Factory.Create(this, () => Task.CompletedTask));
            builder.AddComponentParameter(59, "MostrarCancelar", false);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Both callbacks restart the flow: OnCerrar retests the connection, and OnConexionCorrecta
        // goes to MostrarSelectorTerminal.
        if (mostrarConfiguracionServidor)
        {
            builder.OpenComponent<DialogConfiguracionServidor>(60);
            builder.AddComponentParameter(61, "OnCerrar", EventCallback.Factory.Create(this, CerrarDialogoConfiguracion));
            builder.AddComponentParameter(62, "OnConexionCorrecta", EventCallback.Factory.Create(this, MostrarSelectorTerminal));
            builder.CloseComponent();
        }

        // The buttons complete tcsReemplazo, which resumes the suspended startup flow.
        if (mostrarDialogoReemplazo)
        {
            builder.OpenComponent<DialogConfirmacion>(63);
            builder.AddComponentParameter(64, "Title", tituloDialogo);
            builder.AddComponentParameter(65, "ContentText", mensajeDialogo);
            builder.AddComponentParameter(66, "ButtonText", "Reemplazar");
            builder.AddComponentParameter(67, "Visible", mostrarDialogoReemplazo);
            builder.AddComponentParameter(68, "OnAceptar", EventCallback.Factory.Create(this, AceptarReemplazo));
            builder.AddComponentParameter(69, "OnCancelar", EventCallback.Factory.Create(this, CancelarReemplazo));
            builder.AddComponentParameter(70, "MostrarCancelar", true);
            builder.CloseComponent();
        }

        // No cancel handler is passed; the only action closes the app.
        if (mostrarDialogoVersionIncompatible)
        {
            builder.OpenComponent<DialogConfirmacion>(71);
            builder.AddComponentParameter(72, "Title", tituloDialogoVersion);
            builder.AddComponentParameter(73, "ContentText", mensajeDialogoVersion);
            builder.AddComponentParameter(74, "ButtonText", textoBotonAceptarVersion);
            builder.AddComponentParameter(75, "Visible", mostrarDialogoVersionIncompatible);
            builder.AddComponentParameter(76, "MostrarCancelar", false);
            builder.AddComponentParameter(77, "OnAceptar", EventCallback.Factory.Create(this, CerrarApp));
            builder.CloseComponent();
        }

        if (mostrarDialogoFechaInvalida)
        {
            builder.OpenComponent<DialogConfirmacion>(78);
            builder.AddComponentParameter(79, "Title", tituloDialogoFecha);
            builder.AddComponentParameter(80, "ContentText", mensajeDialogoFecha);
            builder.AddComponentParameter(81, "ButtonText", textoBotonAceptarFecha);
            builder.AddComponentParameter(82, "Visible", mostrarDialogoFechaInvalida);
            builder.AddComponentParameter(83, "MostrarCancelar", false);
            builder.AddComponentParameter(84, "OnAceptar", EventCallback.Factory.Create(this, CerrarApp));
            builder.CloseComponent();
        }

        // Reads _elaborados as MostrarAvisoElaborados last loaded it.
        if (_mostrarDialogoElaborados)
        {
            builder.OpenComponent<DialogElaborados>(85);
            builder.AddComponentParameter(86, "Visible", _mostrarDialogoElaborados);
            builder.AddComponentParameter(87, "DarkMode", _isDarkMode);
            builder.AddComponentParameter(88, "Pedidos", _elaborados);
            builder.AddComponentParameter(89, "OnAceptar", EventCallback.Factory.Create(this, OnAceptarElaborados));
            builder.AddComponentParameter(90, "OnCancelar", EventCallback.Factory.Create(this, OnCancelarElaborados));
            builder.CloseComponent();
        }

        if (_mostrarDialogoWifi)
        {
            builder.OpenComponent<DialogConfirmacion>(91);
            builder.AddComponentParameter(92, "Title", "Información WiFi");
            builder.AddComponentParameter(93, "ContentText", _wifiInfoTexto);
            builder.AddComponentParameter(94, "ButtonText", "Aceptar");
            builder.AddComponentParameter(95, "Visible", _mostrarDialogoWifi);
            builder.AddComponentParameter(96, "MostrarCancelar", false);
            builder.AddComponentParameter(97, "OnAceptar", EventCallback.Factory.Create(this, CerrarDialogoWifi));
            builder.CloseComponent();
        }

        // Always rendered, and rendered last; capturing its reference is what lets
        // CargarConReintento and the session-failure path display it.
        builder.OpenComponent<DialogReintento>(98);
        builder.AddComponentReferenceCapture(99, referencia => DialogReintentoRef = (DialogReintento)referencia);
        builder.CloseComponent();
    }
}
