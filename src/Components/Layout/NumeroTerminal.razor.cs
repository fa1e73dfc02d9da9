/*
 * Shows a full-screen modal where the user picks a local and then a terminal from the terminal
 * list passed in by the parent, and reports the pair back through OnAceptar. When the parameters
 * change, a signature of the list decides whether InicializarAsync runs again; it fills Tiendas
 * and TerminalesFiltrados and sets the initial selection. The select change handlers update
 * SelectedTienda and SelectedTerminal, and PuedeAceptar gates the Aceptar button. If the list is
 * null or empty, the render switches to a countdown view and the app is closed through IAppCloser
 * when it reaches zero. Markup is built by hand in BuildRenderTree with fixed sequence numbers
 * that are shared across the helper render methods.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace PrivoLor.Components.Layout
{
    public class NumeroTerminal : ComponentBase
    {

        [Parameter] public List<TPVDto> Terminales { get; set; } = new();
        [Parameter] public EventCallback<LocalyTpvDTO> OnAceptar { get; set; }
        [Parameter] public EventCallback OnCancelar { get; set; }
        [Inject] private ILogger<NumeroTerminal> Logger { get; set; } = default!;
        /// <summary>
        /// This is a parameter, not an injected service, so the parent must supply it;
        /// InicializarAsync only calls it when the terminals span more than one local.
        /// </summary>
        [Parameter] public Services.IInicioService InicioService { get; set; } = default!;
        [Inject] private Services.IAppCloser AppCloser { get; set; } = null!;
        private bool Cargando = false;
        private string MensajeError = string.Empty;
        /// <summary>
        /// Maps local code to display name; the local dropdown is only rendered when this holds
        /// more than one entry.
        /// </summary>
        private Dictionary<int, string> Tiendas = new();
        /// <summary>
        /// Terminals of the currently selected local, rebuilt each time the local changes; the
        /// terminal dropdown is rendered from this list.
        /// </summary>
        private List<TPVDto> TerminalesFiltrados = new();

        private int SelectedTienda = 0;
        private int SelectedTerminal = 0;
        /// <summary>
        /// Counts down from 5 to 0 during the closing sequence and is not reset afterwards.
        /// </summary>
        private int contadorCierre = 5; // segundos para cerrar
        /// <summary>
        /// When true, BuildRenderTree renders the countdown view instead of the selector.
        /// </summary>
        private bool mostrandoContador = false;

        // ✅ Anti re-disparo: reinyecciones del mismo ctx NO deben resetear local/terminal
        private string _firmaTerminales = "";
        /// <summary>
        /// False until the first initialization, so the first OnParametersSetAsync always
        /// initializes, even when the signature matches the initial empty string.
        /// </summary>
        private bool _initDone = false;


        /// <summary>
        /// Both values must be positive; 0 is the placeholder option value, so choosing a
        /// placeholder or failing to parse a value disables Aceptar.
        /// </summary>
        private bool PuedeAceptar => SelectedTienda > 0 && SelectedTerminal > 0;

        /// <summary>
        /// CSS block emitted after whichever view is rendered.
        /// </summary>
        private const string Estilos = "<style>\r\n    .modal-overlay {\r\n        position: fixed;\r\n        top: 0;\r\n        left: 0;\r\n        width: 100vw;\r\n        height: 100vh;\r\n        background-color: rgba(0, 0, 0, 0.6);\r\n        z-index: 9999;\r\n        display: flex;\r\n        justify-content: center;\r\n        align-items: center;\r\n    }\r\n\r\n    .modal-fullscreen {\r\n        background-color: #fff;\r\n        width: 95%;\r\n        height: 95%;\r\n        border-radius: 12px;\r\n        display: flex;\r\n        flex-direction: column;\r\n        padding: 20px;\r\n        box-shadow: 0 8px 24px rgba(0, 0, 0, 0.25);\r\n    }\r\n\r\n    .modal-header {\r\n        text-align: center;\r\n        margin-bottom: 20px;\r\n    }\r\n\r\n    .modal-body {\r\n        flex: 1;\r\n        display: flex;\r\n        flex-direction: column;\r\n        justify-content: center;\r\n        align-items: center;\r\n    }\r\n\r\n    .modal-footer {\r\n        display: flex;\r\n        justify-content: space-between;\r\n        gap: 12px;\r\n    }\r\n\r\n        .modal-footer .btn-app {\r\n            flex: 1;\r\n        }\r\n\r\n    .error {\r\n        color: red;\r\n        font-weight: bold;\r\n        margin-top: 16px;\r\n    }\r\n\r\n    .mensaje-cierre {\r\n        margin-top: 20px;\r\n        text-align: center;\r\n        font-size: 1.4rem;\r\n        color: #333;\r\n        font-weight: 500;\r\n        background: #f8f8f8;\r\n        padding: 20px;\r\n        border-radius: 8px;\r\n        box-shadow: 0 4px 12px rgba(0, 0, 0, 0.2);\r\n        animation: fadeIn 0.5s ease-in-out;\r\n    }\r\n\r\n        .mensaje-cierre p {\r\n            margin: 10px 0;\r\n        }\r\n\r\n        .mensaje-cierre b {\r\n            font-size: 1.8rem;\r\n            color: #d9534f;\r\n        }\r\n\r\n</style>";

        /// <summary>
        /// Exactly one of the two views is rendered per pass, and the style markup always follows
        /// at sequence 59, which no other call site uses.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (mostrandoContador)
                RenderContadorCierre(builder);
            else
                RenderSelector(builder);

            builder.AddMarkupContent(59, Estilos);
        }

        private void RenderSelector(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal-overlay");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "modal-fullscreen");
            // Static header markup; the embedded whitespace only mirrors template formatting.
            builder.AddMarkupContent(4, "<div class=\"modal-header\"><h2>Selecciona un terminal</h2></div>\r\n\r\n            ");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "modal-body");
            // The three body states are exclusive in this order: loading text first, then the
            // error message if one is set, and otherwise the dropdowns.
            if (Cargando)
            {
                builder.AddMarkupContent(7, "<p>Cargando terminales...</p>");
            }
            else if (!string.IsNullOrEmpty(MensajeError))
            {
                builder.OpenElement(8, "p");
                builder.AddAttribute(9, "class", "error");
                builder.AddContent(10, MensajeError);
                builder.CloseElement();
            }
            else
            {
                RenderDesplegables(builder);
            }
            builder.CloseElement();

            builder.AddMarkupContent(40, "\r\n\r\n            ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "modal-footer");
            builder.OpenElement(43, "button");
            builder.AddAttribute(44, "class", "btn-app btn-app-primary");
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Aceptar));
            // Blazor omits a boolean attribute whose value is false, so the button is only
            // disabled while PuedeAceptar is false.
            builder.AddAttribute(46, "disabled", !PuedeAceptar);
            builder.AddContent(47, "Aceptar");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderDesplegables(RenderTreeBuilder builder)
        {
            // With a single local the selection is already made in InicializarAsync, so only the
            // terminal dropdown appears.
            if (Tiendas.Count > 1)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "select-wrapper");
                builder.OpenElement(13, "select");
                builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SeleccionarTienda));
                builder.AddAttribute(15, "class", "terminal-select");
                builder.OpenElement(16, "option");
                builder.AddAttribute(17, "value", "0");
                builder.AddContent(18, "-- Selecciona un local --");
                builder.CloseElement();
                foreach (var tienda in Tiendas)
                {
                    builder.OpenElement(19, "option");
                    builder.AddAttribute(20, "value", tienda.Key);
                    // Marks the option for the current selection so re-renders keep the chosen
                    // local shown.
                    builder.AddAttribute(21, "selected", tienda.Key == SelectedTienda);
                    builder.AddContent(22, tienda.Key);
                    builder.AddContent(23, " - ");
                    builder.AddContent(24, tienda.Value);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // An empty list hides the terminal dropdown; this happens before any local is chosen
            // and when the chosen local has no terminals.
            if (TerminalesFiltrados != null && TerminalesFiltrados.Any())
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "select-wrapper");
                builder.OpenElement(27, "select");
                builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SeleccionarTerminal));
                builder.AddAttribute(29, "class", "terminal-select");
                builder.OpenElement(30, "option");
                builder.AddAttribute(31, "value", "0");
                builder.AddContent(32, "-- Selecciona un terminal --");
                builder.CloseElement();
                foreach (var terminal in TerminalesFiltrados)
                {
                    builder.OpenElement(33, "option");
                    builder.AddAttribute(34, "value", terminal.Clave);
                    builder.AddAttribute(35, "selected", terminal.Clave == SelectedTerminal);
                    builder.AddContent(36, terminal.Clave);
                    builder.AddContent(37, " - ");
                    builder.AddContent(38, terminal.Nombre);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (Tiendas.Count > 1 && SelectedTienda > 0)
            {
                builder.AddMarkupContent(39, "<p class=\"error\">No hay terminales para el local seleccionado.</p>");
            }
        }

        /// <summary>
        /// Reuses MensajeError for the reason text and shows contadorCierre, which InicializarAsync
        /// decrements and re-renders each second.
        /// </summary>
        private void RenderContadorCierre(RenderTreeBuilder builder)
        {
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "mensaje-cierre");
            builder.OpenElement(50, "p");
            builder.AddAttribute(51, "class", "error");
            builder.AddContent(52, MensajeError);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n        ");
            builder.OpenElement(54, "p");
            builder.AddMarkupContent(55, "Cerrando aplicación en... ");
            builder.OpenElement(56, "b");
            builder.AddContent(57, contadorCierre);
            builder.CloseElement();
            builder.AddContent(58, " segundos");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Each terminal becomes Tienda|Clave|Nombre and the entries are joined with ';'. For
        /// example (1,2,"A") and (1,3,"B") give "1|2|A;1|3|B", and the same terminals in the
        /// opposite order give a different signature, which triggers a new initialization. A null
        /// list gives "null" and an empty list gives "".
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // Firma determinista: mismas terminales en el mismo orden => misma firma
            var firma = Terminales == null
                ? "null"
                : string.Join(";", Terminales
                    .Select(t => $"{t.Tienda}|{t.Clave}|{t.Nombre}"));

            // Si ya estaba inicializado y llegan las mismas terminales => NO reinicializar ni resetear selección
            if (_initDone && _firmaTerminales == firma)
            {
                // The early return keeps the user's current selection when the parent re-renders
                // with an equal list.
                Logger.LogInformation(
                    "🟡 [NumeroTerminal] OnParametersSetAsync omitido (ya inicializado). SelectedTienda={SelectedTienda} SelectedTerminal={SelectedTerminal}",
                    SelectedTienda, SelectedTerminal);
                return;
            }

            // The signature is stored before the await, so a parameter set that arrives while
            // initialization is still running with the same list is skipped.
            _firmaTerminales = firma;
            _initDone = true;

            Logger.LogInformation(
                "🔄 [NumeroTerminal] OnParametersSetAsync → InicializarAsync | FirmaLen={Len} TerminalesCount={Count}",
                _firmaTerminales?.Length ?? 0, Terminales?.Count ?? 0);

            await InicializarAsync();
        }



        /// <summary>
        /// Every path except the empty-list countdown ends in the finally block, which clears
        /// Cargando and re-renders. That includes the early returns for a single local and for a
        /// service failure.
        /// </summary>
        private async Task InicializarAsync()
        {
            try
            {
                Cargando = true;
                MensajeError = string.Empty;

                Logger.LogInformation("🚀 [NumeroTerminal] InicializarAsync | Terminales.Count={Count}", Terminales?.Count ?? 0);

                // Sin terminales: se muestra el mensaje y se cierra la app tras la cuenta atrás.
                if (Terminales == null || Terminales.Count == 0)
                {
                    Cargando = false;

                    MensajeError = "No existen creados terminales en la base de datos.";
                    // Switching views here means the selector is never rendered again during the
                    // countdown.
                    mostrandoContador = true;

                    Logger.LogWarning(
                        "⛔ [NumeroTerminal] Sin terminales → cerrando app en {Segundos}s",
                        contadorCierre
                    );

                    // Five one-second delays, each followed by a re-render, so the view shows 4,
                    // 3, 2, 1, 0 before CloseApp is called.
                    while (contadorCierre > 0)
                    {
                        await Task.Delay(1000);
                        contadorCierre--;
                        StateHasChanged();

                        Logger.LogWarning("⏳ [NumeroTerminal] Cierre en {Segundos}s", contadorCierre);
                    }

                    // The return after closing still runs the finally block, which sets Cargando
                    // to false and re-renders once more.
                    AppCloser.CloseApp();
                    return;
                }


                // The distinct local codes decide the branch. For example, codes [7, 7, 9] give
                // [7, 9], so there are two locals and the service is called, while [7, 7] gives
                // [7] and local 7 is selected directly.
                var codTiendas = Terminales.Select(t => t.Tienda).Distinct().ToList();
                Logger.LogInformation("🏬 [NumeroTerminal] Tiendas distintas detectadas: {Tiendas}", string.Join(",", codTiendas));

                if (codTiendas.Count == 1)
                {
                    SelectedTienda = codTiendas[0];
                    // With one local no names are looked up, so the label is built from the code
                    // only. It is never displayed, because the local dropdown needs more than one
                    // entry.
                    Tiendas = new Dictionary<int, string> { { SelectedTienda, $"Tienda {SelectedTienda}" } };
                    FiltrarTerminalesPorTienda(SelectedTienda);

                    Logger.LogInformation("✅ [NumeroTerminal] Solo 1 tienda => SelectedTienda={SelectedTienda} TerminalesFiltrados={Count}",
                        SelectedTienda, TerminalesFiltrados.Count);

                    return;
                }

                Logger.LogInformation("🔎 [NumeroTerminal] Varias tiendas → ObtenerLocalesAsync()");
                var resultadoLocales = await InicioService.ObtenerLocalesAsync();

                // A failed lookup leaves Tiendas as it was and shows the service's error message
                // instead of the dropdowns.
                if (!resultadoLocales.Success)
                {
                    MensajeError = resultadoLocales.MensajeError;
                    Logger.LogWarning("❌ [NumeroTerminal] Error ObtenerLocalesAsync: {Mensaje}", MensajeError);
                    return;
                }

                // Only locals that own at least one terminal are kept, and a terminal whose local
                // the service did not return gets no entry. ToDictionary throws if the service
                // returns the same CodLocal twice, and the catch block turns that into an error
                // message.
                Tiendas = resultadoLocales.Valor
                    .Where(l => codTiendas.Contains(l.CodLocal))
                    .ToDictionary(k => k.CodLocal, v => v.NombreLocal);

                // ✅ IMPORTANTÍSIMO: NO preseleccionamos tienda/terminal aquí.

                SelectedTienda = 0;
                // Clears the selection so a new terminal list never keeps a choice from the
                // previous one.
                SelectedTerminal = 0;
                TerminalesFiltrados = new List<TPVDto>();

                Logger.LogInformation("✅ [NumeroTerminal] Tiendas cargadas={Count}. Esperando selección...", Tiendas.Count);
            }
            catch (Exception ex)
            {
                // Any exception from the service call or from the dictionary build is shown to the
                // user as the error text.
                MensajeError = $"Error al cargar terminales: {ex.Message}";
                Logger.LogError(ex, "🔥 [NumeroTerminal] EX en InicializarAsync");
            }
            finally
            {
                Cargando = false;
                // InvokeAsync moves the re-render onto the renderer's dispatcher, since the awaits
                // above may have resumed elsewhere.
                await InvokeAsync(StateHasChanged);
            }
        }




        private void SeleccionarTienda(ChangeEventArgs e)
        {
            // The placeholder option parses to 0 and is applied like any other value, which clears
            // the terminal list and the terminal selection.
            if (int.TryParse(e?.Value?.ToString(), out int tiendaId))
            {
                Logger.LogInformation("🏬 [NumeroTerminal] SeleccionarTienda => {Tienda}", tiendaId);
                FiltrarTerminalesPorTienda(tiendaId);
                StateHasChanged();
            }
            else
            {
                Logger.LogWarning("⚠️ [NumeroTerminal] SeleccionarTienda parse fallido. Value={Value}", e?.Value);
            }
        }

        /// <summary>
        /// Changing the local always clears SelectedTerminal, so Aceptar stays disabled until a
        /// terminal from the new list is chosen.
        /// </summary>
        private void FiltrarTerminalesPorTienda(int tiendaSeleccionada)
        {
            SelectedTienda = tiendaSeleccionada;
            SelectedTerminal = 0; // reset terminal
            TerminalesFiltrados = Terminales.Where(t => t.Tienda == tiendaSeleccionada).ToList();

            Logger.LogInformation("📌 [NumeroTerminal] FiltrarTerminalesPorTienda => SelectedTienda={SelectedTienda} TerminalesFiltrados={Count}",
                SelectedTienda, TerminalesFiltrados.Count);
        }

        private void SeleccionarTerminal(ChangeEventArgs e)
        {
            if (!int.TryParse(e?.Value?.ToString(), out int terminalId))
            {
                Logger.LogWarning("⚠️ [NumeroTerminal] SeleccionarTerminal parse fallido. Value={Value}", e?.Value);
                // Resetting to 0 on bad input disables Aceptar rather than keeping a stale
                // terminal.
                SelectedTerminal = 0;
                return;
            }

            SelectedTerminal = terminalId;

            // ✅ Si por cualquier motivo SelectedTienda está a 0, lo deducimos del terminal elegido
            if (SelectedTienda <= 0 && SelectedTerminal > 0)
            {
                // If the same Clave exists in several locals, the first matching terminal in
                // Terminales decides the local. For example, with SelectedTienda 0, picking Clave
                // 3 that belongs to local 12 sets SelectedTienda to 12.
                var ter = Terminales.FirstOrDefault(x => x.Clave == SelectedTerminal);
                if (ter != null)
                {
                    SelectedTienda = ter.Tienda;

                    // reconstruye filtrados por tienda (por si TerminalesFiltrados venía vacío)
                    TerminalesFiltrados = Terminales.Where(x => x.Tienda == SelectedTienda).ToList();

                    Logger.LogWarning("🟡 [NumeroTerminal] SelectedTienda estaba a 0 → deducida desde terminal. SelectedTienda={SelectedTienda}",
                        SelectedTienda);
                }
            }

            Logger.LogInformation("🖥️ [NumeroTerminal] SeleccionarTerminal => SelectedTienda={SelectedTienda} SelectedTerminal={SelectedTerminal}",
                SelectedTienda, SelectedTerminal);
        }




        /// <summary>
        /// Passes cancellation to the parent with no payload.
        /// </summary>
        private async Task Cancelar()
        {
            Logger.LogInformation("↩️ [NumeroTerminal] Cancelar");
            await OnCancelar.InvokeAsync();
        }

        private async Task Aceptar()
        {
            Logger.LogInformation("✅ [NumeroTerminal] Aceptar clicked => SelectedTienda={SelectedTienda} SelectedTerminal={SelectedTerminal}",
                SelectedTienda, SelectedTerminal);

            // Repeats the check behind the disabled button, so an invocation while the selection
            // is incomplete only sets an error message.
            if (!PuedeAceptar)
            {
                MensajeError = "Selecciona un local y un terminal válido.";
                Logger.LogWarning("⛔ [NumeroTerminal] No puede aceptar (faltan datos)");
                return;
            }

            // Only the two selected codes are sent; the parent receives, for example, Local 12 and
            // NrTPV 3.
            var resultado = new LocalyTpvDTO
            {
                Local = SelectedTienda,
                NrTPV = SelectedTerminal
            };

            Logger.LogInformation("📤 [NumeroTerminal] OnAceptar.InvokeAsync | Local={Local} NrTPV={NrTPV}", resultado.Local, resultado.NrTPV);
            await OnAceptar.InvokeAsync(resultado);
        }
    }
}
