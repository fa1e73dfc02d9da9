/*
 * Draws the tables of one salon as a floor plan: each table sits at its stored coordinates and is
 * coloured by occupancy, with marks for invoices, reservations and labels. On initialization it
 * reads the local and TPV numbers from preferences, installs the lateral menu whose choice calls
 * CambiarSalonAsync, loads every table with retries, and starts a ten-second timer. Each timer
 * tick is guarded by a busy flag; it reloads without retries and compares the result with the last
 * sorted snapshot. On any difference it replaces Mesas, MesasSalon and the snapshot, then
 * re-renders. After rendering, a JavaScript long press is wired on each table element with a .NET
 * reference whose invokable methods navigate. Dispose cancels the token source, stops the timer
 * and releases that reference.
 */
#nullable disable
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Components.Layout;
using PrivoLor.Helpers;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Microsoft.Maui.Graphics;
using MudBlazor;
using System.Threading;

namespace PrivoLor.Components.Pages
{
    [Route("/salones")]
    public class Salones : BaseComponentWithReintento, IDisposable
    {
        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; }
        [Inject] private IMesaServicio MesaServicio { get; set; }
        [Inject] private IIdentificadorDispositivoService IdentificadorService { get; set; }
        [Inject] private IInicioService InicioService { get; set; }
        /// <summary>
        /// Every loaded table across all salons; switching salon filters this list without a new
        /// request.
        /// </summary>
        private List<MesaDTO> Mesas = new();
        /// <summary>
        /// The subset of Mesas whose NrSalon equals NrSalon; only these are rendered and wired for
        /// long press.
        /// </summary>
        private List<MesaDTO> MesasSalon = new();
        private LocalyTpvDTO LocalyTpv = new();
        private int NrSalon;
        /// <summary>
        /// Set once the long-press handlers have been attached after a render that had tables.
        /// </summary>
        private bool _longPressInicializado = false;
        private DotNetObjectReference<Salones> _dotNetRef;
        private System.Threading.Timer? _timer;
        private bool _sesionValidada = false;
        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can test and set it atomically from
        /// timer threads.
        /// </summary>
        private int _timerRunning = 0; // 0 = libre, 1 = ocupado
        private readonly TimeSpan intervaloActualizacion = TimeSpan.FromSeconds(10);
        private System.Threading.CancellationTokenSource? _timerCts;
        private bool _destruido; // set by Dispose, so a load still running then starts no timer
        /// <summary>
        /// Kept sorted by NrMesa, because VerificarCambiosEnMesas compares it index by index with a
        /// list sorted the same way.
        /// </summary>
        private List<MesaDTO> _ultimaListaMesas = new();

        private const string EstilosSalon = """
<style>
    html, body {
        margin: 0;
        padding: 0;
        height: 100%;
        overflow: hidden;
    }

    .salon-fullscreen {
        position: relative;
        width: 100%;
        min-height: 90vh;
        background: #f9f9f9;
        overflow: auto;
    }

    /* 🌙 Modo oscuro */
    .dark-mode .salon-fullscreen {
        background-color: #1e1e1e;
    }

    .mesa-icon {
        user-select: none;
        -webkit-user-select: none;
        -webkit-touch-callout: none;
        position: absolute;
        width: 60px;
        height: 60px;
        background: #c0ffc0;
        font-weight: bold;
        box-shadow: 0 0 4px rgba(0,0,0,0.2);
        cursor: pointer;
        transition: transform 0.2s ease;
        color: black;
        display: flex;
        align-items: center;
        justify-content: center;
        text-align: center;
        overflow: visible;
        flex-direction: column;
        position: absolute;
    }

        .mesa-icon:hover {
            transform: scale(1.1);
        }

        .mesa-icon.libre {
            background-color: #c0ffc0;
        }

        .mesa-icon.ocupada {
            background-color: #ffadad;
        }

    .dark-mode .mesa-icon.libre {
        background-color: #2f8440;
        color: white;
    }

    .dark-mode .mesa-icon.ocupada {
        background-color: #b14f4f;
        color: white;
    }

    .mesa-icon.facturada {
        border: 3px solid #2b2bff;
        box-shadow: 0 0 8px rgba(43, 43, 255, 0.6);
    }

    .dark-mode .mesa-icon.facturada {
        border: 3px solid #7c7cff;
        box-shadow: 0 0 8px rgba(124, 124, 255, 0.7);
    }

    .mesa-icon .factura-icon {
        position: absolute;
        top: -6px;
        right: -6px;
        width: 20px;
        height: 20px;
        background-color: white;
        color: black;
        border-radius: 50%;
        font-size: 14px;
        border: 1px solid #ccc;
        display: flex;
        align-items: center;
        justify-content: center;
        box-shadow: 0 0 2px rgba(0,0,0,0.3);
        z-index: 10;
    }

    .dark-mode .mesa-icon .factura-icon {
        background-color: #2a2a2a;
        color: white;
        border: 1px solid #666;
    }

    .mesa-icon .etiqueta {
        position: absolute;
        bottom: 0;
        left: 0;
        width: 100%;
        height: 16px;
        background-color: rgba(0, 0, 0, 0.75);
        color: white;
        font-size: 10px;
        line-height: 16px;
        text-align: center;
        padding: 0 4px;
        box-sizing: border-box;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .dark-mode .mesa-icon .etiqueta {
        background-color: rgba(255, 255, 255, 0.15);
        color: white;
    }

    .mesa-icon .reserva-cartel {
        position: absolute;
        top: -12px;
        left: 50%;
        transform: translateX(-50%);
        background-color: #ff9800;
        color: white;
        font-size: 10px;
        font-weight: bold;
        padding: 2px 6px;
        border-radius: 4px;
        white-space: nowrap;
        box-shadow: 0 1px 3px rgba(0,0,0,0.3);
        z-index: 11;
        max-width: 150px;
        overflow: hidden;
        text-overflow: ellipsis;
    }
</style>
""";


        /// <summary>
        /// Sequence numbers are fixed per source position, as Blazor's diffing requires, so every
        /// table in the loop reuses 2 to 14.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "salon-fullscreen");
            if (MesasSalon != null)
            {
                foreach (var mesa in MesasSalon)
                {
                    // A table shows as libre only when Hora is exactly "12:00:59". Any other
                    // value, null included, gives ocupada.
                    string estado = mesa.Hora != "12:00:59" ? "ocupada" : "libre";
                    string facturada = mesa.NrFactura > 0 ? "facturada" : "";

                    builder.OpenElement(2, "div");
                    builder.AddAttribute(3, "class", $"mesa-icon {estado} {facturada}");
                    // This id is the handle that setupLongPress receives in OnAfterRenderAsync and
                    // CambiarSalonAsync.
                    builder.AddAttribute(4, "id", $"mesa-{mesa.NrMesa}");
                    // MesTop and MesLef are used as pixel offsets inside the relatively positioned
                    // salon container.
                    builder.AddAttribute(5, "style", $"top:{mesa.MesTop}px; left:{mesa.MesLef}px; position:absolute;");
                    builder.AddContent(6, mesa.NrMesa);

                    if (mesa.NrFactura > 0)
                    {
                        builder.AddMarkupContent(7, "<span class=\"factura-icon\">🧾</span>");
                    }

                    if (mesa.TieneReservaHoy)
                    {
                        builder.OpenElement(8, "div");
                        builder.AddAttribute(9, "class", "reserva-cartel");
                        builder.AddAttribute(10, "title", mesa.TextoReservas);
                        // The badge shows TextoReserva, while the fuller TextoReservas appears
                        // only as the hover title.
                        builder.AddContent(11, mesa.TextoReserva);
                        builder.CloseElement();
                    }

                    if (!string.IsNullOrWhiteSpace(mesa.Etiqueta))
                    {
                        builder.OpenElement(12, "div");
                        builder.AddAttribute(13, "class", "etiqueta");
                        builder.AddContent(14, mesa.Etiqueta);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            // The style block is emitted after the container on every render, so the classes above
            // always have their rules.
            builder.AddMarkupContent(15, EstilosSalon);
        }


        protected override async Task OnInitializedAsync()
        {
            // Defaults to local 1 and TPV 0 when the preferences hold no value; both go into every
            // table request and the session check.
            int local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1);
            int nrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0);
            LocalyTpv = new LocalyTpvDTO
            {
                Local = local,
                NrTPV = nrTPV
            };


            EstadoGlobalService.MenuLateral = builder =>
            {
                builder.OpenComponent<NavMenuSalones>(0);
                // The callback is created with this component as receiver, so picking a salon in
                // the menu runs CambiarSalonAsync here and re-renders this page.
                builder.AddComponentParameter(1, nameof(NavMenuSalones.SalonSeleccionado), EventCallback.Factory.Create<int>(this, CambiarSalonAsync));
                builder.CloseComponent();
            };
            EstadoGlobalService.CerrarMenu();
            Mesas = await ObtenerMesasFiltradasAsync();
            // Sorted so that the first timer comparison lines up with the sorted list the no-retry
            // load returns.
            _ultimaListaMesas = Mesas.OrderBy(m => m.NrMesa).ToList();
            // A page disposed while the tables loaded gets no timer: Dispose has already run.
            if (_destruido)
                return;
            _timerCts = new();
            // The token is read here, while the source is alive: Dispose disposes it, and reading
            // Token from a disposed source throws.
            var ct = _timerCts.Token;
            // The first tick comes ten seconds after creation and then every ten seconds on a
            // thread-pool thread. The task is discarded, so errors must be handled inside the
            // tick.
            _timer = new System.Threading.Timer(
                _ => {
                    var cts = _timerCts;
                    // Dispose sets _timerCts to null, so a tick already queued when the page is
                    // torn down does nothing.
                    if (cts == null) return;
                    _ = VerificarCambiosEnMesasSafeAsync(ct);
                },
                null,
                intervaloActualizacion,
                intervaloActualizacion
            );
            // ✅ Valor inicial y visualización de mesas del salón seleccionado
            if (EstadoGlobalService.SalonActivo == 0)
            {
                // With no active salon yet (0), the first salon's number is used, or 1 when the
                // list has no first item. It is stored so an initialization that finds it set
                // takes the other branch.
                NrSalon = EstadoGlobalService.Salones.FirstOrDefault()?.NrSalon ?? 1;
                EstadoGlobalService.SalonActivo = NrSalon;
            }
            else
            {
                NrSalon = EstadoGlobalService.SalonActivo;
            }

            MesasSalon = Mesas.Where(m => m.NrSalon == NrSalon).ToList();
            StateHasChanged();
        }



        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The flag is set before awaiting, so renders that happen while the check runs do not
            // start a second one.
            if (!_sesionValidada)
            {
                _sesionValidada = true;

                // 🔥 Verificación de sesión activa SOLO AQUI
                bool ok = await CargarConReintento<bool>(
                    () => ValidacionDispositivoHelper.ValidarSesionActivaConResultadoAsync(
                        IdentificadorService,
                        InicioService,
                        LocalyTpv,
                        EstadoGlobalService));

                // A failed check skips the long-press setup for this render.
                if (!ok)
                    return;

            }

            // If the first render has no tables for the salon, the setup waits for a later render
            // that has them. After a salon change, CambiarSalonAsync wires the new elements
            // instead.
            if (!_longPressInicializado && MesasSalon.Any())
            {
                _longPressInicializado = true;
                _dotNetRef = DotNetObjectReference.Create(this);

                foreach (var mesa in MesasSalon)
                {
                    Console.WriteLine($"Asignando longpress a mesa-{mesa.NrMesa}");
                    // Passes the element id, the shared .NET reference and the table number. The
                    // [JSInvokable] methods below are what the reference exposes to script.
                    await JSRuntime.InvokeVoidAsync("setupLongPress", $"mesa-{mesa.NrMesa}", _dotNetRef, mesa.NrMesa);
                }
            }
        }



        /// <summary>
        /// Refreshes on a count change or on the first index whose compared fields differ. For
        /// example, same count but table 5 with Importe 10 before and 12 now triggers a refresh.
        /// Fields not compared, such as MesTop, MesLef, Etiqueta or NrSalon, never trigger one by
        /// themselves.
        /// </summary>
        private async Task VerificarCambiosEnMesas(CancellationToken ct)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                var mesas = await ObtenerMesasFiltradasSinReintentoAsync("Salones_Timer", ct);
                // Null means the load failed and was already logged, so the current display is
                // kept until the next tick.
                if (mesas == null)
                    return;

                // Checked again after the await so a page disposed during the request does not
                // update its state.
                ct.ThrowIfCancellationRequested();

                if (mesas.Count != _ultimaListaMesas.Count)
                {
                    RefrescarMesas(mesas);
                    return;
                }

                for (int i = 0; i < mesas.Count; i++)
                {
                    var mesa = mesas[i];
                    var anterior = _ultimaListaMesas[i];

                    if (mesa.NrMesa != anterior.NrMesa ||
                        mesa.Importe != anterior.Importe ||
                        mesa.NrFactura != anterior.NrFactura ||
                        mesa.FechaDia != anterior.FechaDia ||
                        mesa.Hora != anterior.Hora ||
                        mesa.Cliente != anterior.Cliente ||
                        mesa.TieneReservaHoy != anterior.TieneReservaHoy ||
                        mesa.TextoReserva != anterior.TextoReserva ||
                        mesa.TextoReservas != anterior.TextoReservas ||
                        mesa.NrLineaReserva != anterior.NrLineaReserva ||
                        mesa.PersonasReserva != anterior.PersonasReserva)
                    {
                        RefrescarMesas(mesas);
                        return;
                    }

                }
            }
            catch (OperationCanceledException)
            {
                // normal en cancelación
            }
            catch (Exception ex)
            {
                // Any other error is only written out; the timer keeps running and the next tick
                // tries again.
                Console.WriteLine("Error al verificar cambios en mesas del salón: " + ex.Message);
            }
        }


        /// <summary>
        /// Exchange returns the previous value. A 1 means an earlier tick is still running, for
        /// example a request slower than ten seconds, so this tick is dropped rather than queued.
        /// </summary>
        private async Task VerificarCambiosEnMesasSafeAsync(CancellationToken ct)
        {
            // Busy-flag: si ya hay un tick en ejecución, ignorar este tick
            if (Interlocked.Exchange(ref _timerRunning, 1) == 1)
                return;

            try
            {
                await VerificarCambiosEnMesas(ct);
            }
            catch (OperationCanceledException)
            {
                // cancelado en teardown, no es un error
            }
            finally
            {
                // Reset in finally so an exception cannot leave the flag set and silence every
                // later tick.
                Interlocked.Exchange(ref _timerRunning, 0);
            }
        }


        private void RefrescarMesas(List<MesaDTO> nuevasMesas)
        {
            // The snapshot, Mesas and the new list are the same instance, so the next comparison
            // is against exactly what was rendered.
            _ultimaListaMesas = nuevasMesas;
            Mesas = nuevasMesas;
            // Filters with the current NrSalon, so a salon change made between ticks is respected.
            MesasSalon = nuevasMesas.Where(m => m.NrSalon == NrSalon).ToList();

            // thread-safe UI update
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The order matters: _destruido first, so an initialization resuming after its await
        /// starts no timer. The source is cancelled before it is disposed, then nulled so queued
        /// ticks return.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _destruido = true;
                _timerCts?.Cancel();
                _timerCts?.Dispose();
                _timerCts = null;

                _timer?.Dispose();
                _timer = null;

                // Releasing the reference cuts script callbacks into this disposed component.
                _dotNetRef?.Dispose();
            }
            catch
            {
                // Swallow; page is tearing down
            }
        }

        /// <summary>
        /// Works only from the cached Mesas, with no new request; fresh data arrives on the next
        /// timer tick that detects a change.
        /// </summary>
        private async Task CambiarSalonAsync(int nuevoSalon)
        {
            // ✅ 1. Guardar el salón seleccionado
            NrSalon = (short)nuevoSalon;
            EstadoGlobalService.SalonActivo = NrSalon;

            // ✅ 2. Filtrar mesas del nuevo salón
            MesasSalon = Mesas.Where(m => m.NrSalon == NrSalon).ToList();

            // ✅ 3. Refrescar el DOM para que las mesas aparezcan
            StateHasChanged();

            // ✅ 4. Breve espera (opcional) por si hay lag en el layout
            await Task.Delay(100); // puedes ajustar el tiempo si hiciera falta

            // ✅ 5. Volver a inicializar los longpress asegurando que el DotNetRef está activo
            _dotNetRef ??= DotNetObjectReference.Create(this);

            foreach (var mesa in MesasSalon)
            {
                await JSRuntime.InvokeVoidAsync("setupLongPress", $"mesa-{mesa.NrMesa}", _dotNetRef, mesa.NrMesa);
            }
        }


        /// <summary>
        /// Loads with the base class's retry. On failure it notifies the user and returns an empty
        /// list, so the page renders an empty salon instead of failing. Unlike the no-retry
        /// variant, it does not sort.
        /// </summary>
        private async Task<List<MesaDTO>> ObtenerMesasFiltradasAsync()
        {
            bool soloSalones = EstadoGlobalService.Configuracion.MesasSalones == 1;
            int maximo = EstadoGlobalService.Configuracion.MaximoMesas;

            var mesas = await CargarConReintento(
                operacion: () => MesaServicio.ObtenerMesasAsync(LocalyTpv, soloSalones)
            );

            if (mesas == null)
            {
                EstadoGlobalService.Notificar("Hubo un problema al obtener las mesas", "error");
                return new List<MesaDTO>();
            }

            // MaximoMesas above zero keeps the first N in the order received (maximo 20 with 35
            // tables gives 20); zero or less keeps all.
            return maximo > 0 ? mesas.Take(maximo).ToList() : mesas;
        }
        /// <summary>
        /// The timer's single-attempt load: it returns null on an unsuccessful result, a missing
        /// value or an exception, logging a warning tagged with caller.
        /// </summary>
        private async Task<List<MesaDTO>?> ObtenerMesasFiltradasSinReintentoAsync(string caller, CancellationToken ct)
        {
            bool soloSalones = EstadoGlobalService.Configuracion.MesasSalones == 1;
            int maximo = EstadoGlobalService.Configuracion.MaximoMesas;

            try
            {
                var resultado = await MesaServicio.ObtenerMesasAsync(LocalyTpv, soloSalones);
                // Thrown after the request completes, so a result arriving after cancellation is
                // discarded.
                ct.ThrowIfCancellationRequested();

                if (!resultado.Success || resultado.Valor == null)
                {
                    Logger.LogWarning("⚠️(API_AutoRefresh_Error) Caller:{Caller} Operacion:ObtenerMesas Tipo:List`1 Msg:'{Msg}'",
                        caller,
                        resultado.MensajeError ?? "Error desconocido");
                    return null;
                }

                // The cap is applied before sorting, so it keeps the first N as received, which
                // are then ordered by NrMesa.
                var mesas = maximo > 0 ? resultado.Valor.Take(maximo) : resultado.Valor;
                return mesas.OrderBy(m => m.NrMesa).ToList();
            }
            catch (OperationCanceledException)
            {
                // Rethrown so VerificarCambiosEnMesas treats cancellation as normal shutdown
                // rather than logging it as an API failure.
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex,
                    "⚠️(API_AutoRefresh_Exception) Caller:{Caller} Operacion:ObtenerMesas Tipo:List`1 Msg:'{Msg}'",
                    caller, ex.Message);
                return null;
            }
        }



        private void IrAComanda(int numeroMesa)
        {
            NavigationManager.NavigateTo($"/comanda/{numeroMesa}");
        }
        // ✅ Añade esto para permitir IrAComanda desde JS
        [JSInvokable]
        public void IrAComandaDesdeJS(int mesaNumero)
        {
            // Entry point for the long-press script through the .NET reference; it opens the
            // comanda page for that table.
            IrAComanda(mesaNumero);
        }
        [JSInvokable]
        public void IrATotalDesdeJS(int mesaNumero)
        {
            // Opens the total page for the table, with the second route segment always 0.
            NavigationManager.NavigateTo($"/total/{mesaNumero}/0");
        }
    }
}
