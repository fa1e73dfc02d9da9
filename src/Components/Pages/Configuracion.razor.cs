/*
 * A settings page at /configuracion lets the user choose a font size and move this device to
 * another local and terminal. On initialization it closes the menu and resolves the font size from
 * global state or stored preferences. It then loads terminals through InicioService and, when they
 * span more than one local, the local names; the render tree draws selects from those fields and
 * the handlers update them. Saving the size writes it to the server through AjustesServicio, then
 * to global state and preferences, and reloads /camareros. Changing terminal checks for an open
 * order, confirms the terminal exists and validates the device identifier, offering a replace
 * dialog when validation fails, before storing the new pair in preferences and showing a restart
 * dialog.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Components.Layout;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;

namespace PrivoLor.Components.Pages
{
    [Route("/configuracion")]
    public class Configuracion : ComponentBase
    {
        /// <summary>
        /// Used only by CerrarApp, which closes the application from the restart dialog after a
        /// terminal change.
        /// </summary>
        [Inject] private IAppCloser AppCloser { get; set; } = default!;
        /// <summary>
        /// Supplies the identifier attached to the selection in GuardarTerminal; that same object
        /// is later sent to ComprobarSiExisteTerminalAsync, ValidarIdentificadorDispositivoAsync
        /// and RegistrarSesionDispositivoAsync.
        /// </summary>
        [Inject] private IIdentificadorDispositivoService IdentificadorService { get; set; } = default!;
        [Inject] private IInicioService InicioService { get; set; } = default!;
        [Inject] private IAjustesServicio AjustesServicio { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        /// <summary>
        /// Holds the pending order (PedidoTemporal), the shared Configuracion and notifications; a
        /// non-empty PedidoTemporal blocks a terminal change both in the rendered button and again
        /// in GuardarTerminal.
        /// </summary>
        [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; } = default!;

        /// <summary>
        /// Every terminal from the last load, across all locales; terminalesFiltrados is the subset
        /// whose Tienda equals localSeleccionado and is what the terminal select renders, while
        /// locales maps local code to display name for codes found in terminales.
        /// </summary>
        private List<TPVDto> terminales = new();
        private Dictionary<int, string> locales = new();
        private List<TPVDto> terminalesFiltrados = new();

        /// <summary>
        /// Font size being edited, kept within 13..18 by OnInitializedAsync so it always matches
        /// one of the rendered options.
        /// </summary>
        private int tamanoSeleccionado;
        /// <summary>
        /// localActual and terminalActual are read from preferences when the page loads and are not
        /// changed afterwards, even after a switch is saved; the two Seleccionado fields hold the
        /// user's picks, where 0 means nothing selected.
        /// </summary>
        private int localActual;
        private int terminalActual;
        private int localSeleccionado;
        private int terminalSeleccionado;

        private bool hayVariosLocales;
        /// <summary>
        /// Starts true so the first render, which happens while OnInitializedAsync is still
        /// awaiting, shows the loading message instead of empty selects.
        /// </summary>
        private bool cargandoTerminales = true;
        /// <summary>
        /// A non-empty value means loading failed; the render then shows this text in place of both
        /// selects and the change button.
        /// </summary>
        private string mensajeErrorTerminal = string.Empty;
        private bool mostrarReinicio;
        private bool mostrarDialogoReemplazoTerminal;
        private string mensajeDialogoReemplazoTerminal = string.Empty;
        /// <summary>
        /// Keeps the selection whose device validation failed so that AceptarReemplazoTerminal
        /// registers and saves exactly that selection once the user confirms; it is cleared on
        /// accept or cancel.
        /// </summary>
        private LocalyTpvDTO? seleccionPendienteReemplazo;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Evaluated on every render, so the warning and the disabled button follow the global
            // order state each time the page re-renders.
            bool hayPedidoEnCurso = EstadoGlobalService.PedidoTemporal.Any();

            // Each builder call carries a constant sequence number that Blazor uses to diff
            // renders; keep each call site's number fixed, and note that numbers inside loops
            // repeat on every iteration by design.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "main-content");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "config-container");

            // Tamaño de letra
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "config-card");
            builder.AddMarkupContent(6, "<h2 class=\"mb-3\">🔠 Tamaño de letra</h2>\r\n            ");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "select-wrapper");
            builder.AddMarkupContent(9, "<label>Selecciona el tamaño de letra:</label>\r\n                ");
            builder.OpenElement(10, "select");
            builder.AddAttribute(11, "class", "terminal-select");
            // The value attribute, the binder and SetUpdatesAttributeName together form a two-way
            // binding: the select shows tamanoSeleccionado and the binder converts the chosen
            // option back to an int and stores it.
            builder.AddAttribute(12, "value", BindConverter.FormatValue(tamanoSeleccionado));
            builder.AddAttribute(13, "onchange", EventCallback.Factory.CreateBinder(this, valor => tamanoSeleccionado = valor, tamanoSeleccionado));
            builder.SetUpdatesAttributeName("value");
            // Six options, 13 to 18 inclusive, matching the clamp in OnInitializedAsync.
            for (int tamano = 13; tamano <= 18; tamano++)
            {
                builder.OpenElement(14, "option");
                builder.AddAttribute(15, "value", tamano);
                builder.AddContent(16, tamano);
                builder.AddContent(17, " px");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n            ");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "modal-buttons-inline mt-3");
            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "btn-app btn-app-primary");
            // The size is only persisted when this button is pressed; changing the select just
            // updates tamanoSeleccionado.
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarTamano));
            builder.AddMarkupContent(24, "Guardar tamaño");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n\r\n        \r\n        ");

            // Configuración de terminal
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "config-card mt-4");
            builder.AddMarkupContent(28, "<h2 class=\"mb-3\">🖥\uFE0F Configuración de Terminal</h2>\r\n            \r\n            ");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "current-terminal-info mb-3");
            builder.OpenElement(31, "p");
            builder.AddMarkupContent(32, "<strong>Terminal actual:</strong> Local ");
            builder.AddContent(33, localActual);
            builder.AddContent(34, " / TPV ");
            builder.AddContent(35, terminalActual);
            builder.CloseElement();
            builder.CloseElement();

            // Only a warning; the actual blocking happens through cambioDeshabilitado and the
            // first check in GuardarTerminal.
            if (hayPedidoEnCurso)
            {
                builder.AddMarkupContent(36, "<div class=\"warning-box mb-3\"><p class=\"warning-text\">⚠\uFE0F Hay un pedido en curso. No se puede cambiar de terminal mientras haya un pedido abierto.</p></div>");
            }

            // Three mutually exclusive states: loading, failed with a message, or loaded with
            // selects.
            if (cargandoTerminales)
            {
                builder.AddMarkupContent(37, "<div class=\"loading-box mb-3\"><p>Cargando terminales disponibles...</p></div>");
            }
            else if (!string.IsNullOrEmpty(mensajeErrorTerminal))
            {
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "error-box mb-3");
                builder.OpenElement(40, "p");
                builder.AddAttribute(41, "class", "error-text");
                builder.AddMarkupContent(42, "❌ ");
                builder.AddContent(43, mensajeErrorTerminal);
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // The local select appears only when terminals span more than one Tienda; with a
                // single local, loading has already set localSeleccionado to that code.
                if (hayVariosLocales)
                {
                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "class", "select-wrapper mb-3");
                    builder.AddMarkupContent(46, "<label class=\"d-block mb-1\">Local:</label>\r\n                        ");
                    builder.OpenElement(47, "select");
                    // Uses a plain change handler rather than a binder because picking a local
                    // must also refilter the terminal list; the shown selection comes from the
                    // per-option selected attribute.
                    builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLocalCambiado));
                    builder.AddAttribute(49, "class", "terminal-select");
                    builder.OpenElement(50, "option");
                    // Choosing this placeholder parses to 0, so FiltrarTerminalesPorLocal(0) runs
                    // and the change button becomes disabled.
                    builder.AddAttribute(51, "value", "0");
                    builder.AddContent(52, "-- Selecciona un local --");
                    builder.CloseElement();
                    foreach (var local in locales)
                    {
                        builder.OpenElement(53, "option");
                        builder.AddAttribute(54, "value", local.Key);
                        builder.AddAttribute(55, "selected", local.Key == localSeleccionado);
                        builder.AddContent(56, local.Key);
                        builder.AddContent(57, " - ");
                        builder.AddContent(58, local.Value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "select-wrapper mb-3");
                builder.AddMarkupContent(61, "<label class=\"d-block mb-1\">Terminal:</label>\r\n                    ");
                builder.OpenElement(62, "select");
                // Terminal options come only from terminalesFiltrados, so OnTerminalCambiado can
                // store whatever number it receives.
                builder.AddAttribute(63, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTerminalCambiado));
                builder.AddAttribute(64, "class", "terminal-select");
                builder.OpenElement(65, "option");
                builder.AddAttribute(66, "value", "0");
                builder.AddContent(67, "-- Selecciona un terminal --");
                builder.CloseElement();
                foreach (var terminal in terminalesFiltrados)
                {
                    builder.OpenElement(68, "option");
                    builder.AddAttribute(69, "value", terminal.Clave);
                    // When FiltrarTerminalesPorLocal has reset terminalSeleccionado to 0, no
                    // option matches and the placeholder is shown.
                    builder.AddAttribute(70, "selected", terminal.Clave == terminalSeleccionado);
                    builder.AddContent(71, ObtenerTextoTerminal(terminal));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // Example: with localActual 1 and terminalActual 3, picking local 1 and terminal 3
                // disables the button; picking local 2 and terminal 3 enables it, provided no
                // order is open.
                bool cambioDeshabilitado = localSeleccionado <= 0
                    || terminalSeleccionado <= 0
                    || (localSeleccionado == localActual && terminalSeleccionado == terminalActual)
                    || hayPedidoEnCurso;

                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "modal-buttons-inline mt-3");
                builder.OpenElement(74, "button");
                builder.AddAttribute(75, "class", "btn-app btn-app-primary");
                builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarTerminal));
                builder.AddAttribute(77, "disabled", cambioDeshabilitado);
                builder.AddMarkupContent(78, "\r\n                        Cambiar terminal\r\n                    ");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(79, "\r\n\r\n        \r\n        ");

            // Volver
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "mt-4 text-center");
            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "class", "btn-app btn-app-secondary");
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
            builder.AddAttribute(85, "style", "max-width: 200px; margin: 0 auto; display: block;");
            builder.AddContent(86, "Volver");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The restart dialog hides its cancel button and its OnCancelar does nothing, so the
            // only action it offers is closing the app through CerrarApp.
            if (mostrarReinicio)
            {
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "modal-reinicio");
                builder.OpenComponent<DialogConfirmacion>(89);
                builder.AddComponentParameter(90, "Title", "Reinicio necesario");
                builder.AddComponentParameter(91, "ContentText", "Para aplicar el cambio de terminal es necesario reiniciar la aplicación.");
                builder.AddComponentParameter(92, "ButtonText", "Cerrar aplicación");
                builder.AddComponentParameter(93, "Visible", mostrarReinicio);
                builder.AddComponentParameter(94, "OnAceptar", EventCallback.Factory.Create(this, CerrarApp));
                builder.AddComponentParameter(95, "OnCancelar", EventCallback.Factory.Create(this, () => Task.CompletedTask));
                builder.AddComponentParameter(96, "MostrarCancelar", false);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Shown only after ValidarIdentificadorDispositivoAsync fails; accepting registers
            // this device for the pending selection, cancelling discards it.
            if (mostrarDialogoReemplazoTerminal)
            {
                builder.OpenComponent<DialogConfirmacion>(97);
                builder.AddComponentParameter(98, "Title", "Reemplazar dispositivo");
                builder.AddComponentParameter(99, "ContentText", mensajeDialogoReemplazoTerminal);
                builder.AddComponentParameter(100, "ButtonText", "Reemplazar");
                builder.AddComponentParameter(101, "CancelButtonText", "Cancelar");
                builder.AddComponentParameter(102, "Visible", mostrarDialogoReemplazoTerminal);
                builder.AddComponentParameter(103, "OnAceptar", EventCallback.Factory.Create(this, AceptarReemplazoTerminal));
                builder.AddComponentParameter(104, "OnCancelar", EventCallback.Factory.Create(this, CancelarReemplazoTerminal));
                builder.AddComponentParameter(105, "MostrarCancelar", true);
                builder.CloseComponent();
            }

            // The page styles are emitted as markup at the end of every render instead of coming
            // from a separate stylesheet.
            builder.AddMarkupContent(106, EstilosPagina);
        }

        private const string EstilosPagina = """
            <style>
                .config-container {
                    max-width: 600px;
                    margin: 0 auto;
                    padding: 1rem 0;
                }

                .config-card {
                    background-color: #ffffff;
                    border: 1px solid #e0e0e0;
                    border-radius: 12px;
                    padding: 24px;
                    box-shadow: 0 4px 12px rgba(0, 0, 0, 0.05);
                    margin-bottom: 24px;
                    transition: transform 0.2s, box-shadow 0.2s;
                }

                .dark-mode .config-card {
                    background-color: #2a2a2a;
                    border-color: #444;
                    box-shadow: 0 4px 12px rgba(0, 0, 0, 0.3);
                }

                .config-card h2 {
                    font-size: 1.3rem;
                    font-weight: 600;
                    margin-bottom: 1rem;
                    border-bottom: 1.5px solid #f0f0f0;
                    padding-bottom: 8px;
                }

                .dark-mode .config-card h2 {
                    border-bottom-color: #3f3f3f;
                }

                .current-terminal-info {
                    background-color: #e3f2fd;
                    color: #0d47a1;
                    padding: 12px 16px;
                    border-radius: 8px;
                    font-size: 1.05rem;
                    border-left: 4px solid #1976d2;
                }

                .dark-mode .current-terminal-info {
                    background-color: #1e3a5f;
                    color: #90caf9;
                    border-left-color: #42a5f5;
                }

                .warning-box {
                    background-color: #fff3e0;
                    color: #e65100;
                    padding: 12px 16px;
                    border-radius: 8px;
                    font-size: 1rem;
                    border-left: 4px solid #ff9800;
                }

                .dark-mode .warning-box {
                    background-color: #432c0d;
                    color: #ffb74d;
                    border-left-color: #ffa726;
                }

                .error-box {
                    background-color: #ffebee;
                    color: #c62828;
                    padding: 12px 16px;
                    border-radius: 8px;
                    font-size: 1rem;
                    border-left: 4px solid #f44336;
                }

                .dark-mode .error-box {
                    background-color: #3e1b1b;
                    color: #ef9a9a;
                    border-left-color: #e57373;
                }

                .loading-box {
                    color: #666;
                    font-style: italic;
                    padding: 10px 0;
                }

                .dark-mode .loading-box {
                    color: #aaa;
                }

                .d-block {
                    display: block;
                }

                .mb-1 {
                    margin-bottom: 0.25rem;
                }

                .mb-3 {
                    margin-bottom: 1rem;
                }

                .mt-3 {
                    margin-top: 1rem;
                }

                .mt-4 {
                    margin-top: 1.5rem;
                }

                .text-center {
                    text-align: center;
                }

                .terminal-select {
                    width: 100%;
                    padding: 10px;
                    font-size: 1.05rem;
                    border: 1px solid #ccc;
                    border-radius: 8px;
                    background-color: #fafafa;
                    color: #333;
                    transition: border-color 0.2s;
                }

                .dark-mode .terminal-select {
                    background-color: #333;
                    color: #fff;
                    border-color: #555;
                }

                .terminal-select:focus {
                    border-color: #7DBA00;
                    outline: none;
                }

                .select-wrapper {
                    border: none;
                    padding: 0;
                    margin-bottom: 16px;
                    box-shadow: none;
                    width: 100%;
                    background-color: transparent;
                }

                .select-wrapper label {
                    font-weight: 500;
                    color: #555;
                }

                .dark-mode .select-wrapper label {
                    color: #ccc;
                }
            </style>
            """;

        /// <summary>
        /// Runs once when the page is created: closes the menu, settles the font size and then
        /// loads terminals, which switches the page out of its loading state.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            EstadoGlobalService.CerrarMenu();
            // The shared configuration value wins when it is within 13..18; otherwise the stored
            // preference is used and clamped, so for example a value of 0 with a stored 20 becomes
            // 18.
            tamanoSeleccionado = EstadoGlobalService.Configuracion.TamanoLetra;

            if (tamanoSeleccionado < 13 || tamanoSeleccionado > 18)
            {
                // Preferences.Get returns 13 when the key has never been stored.
                tamanoSeleccionado = Preferences.Get("TamanoLetra", 13);
                if (tamanoSeleccionado < 13) tamanoSeleccionado = 13;
                if (tamanoSeleccionado > 18) tamanoSeleccionado = 18;
            }

            await CargarTerminalesYLocalesAsync();
        }

        /// <summary>
        /// Reads the current local and terminal from preferences (defaults 1 and 0), asks for the
        /// terminal list, derives the set of locales from it and fills the local names; any
        /// exception becomes the error message, and the finally block clears the loading flag on
        /// every path, including the early returns.
        /// </summary>
        private async Task CargarTerminalesYLocalesAsync()
        {
            try
            {
                cargandoTerminales = true;
                mensajeErrorTerminal = string.Empty;

                localActual = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1);
                terminalActual = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0);
                // Preselects the current pair so it shows as selected if it appears in the loaded
                // list.
                localSeleccionado = localActual;
                terminalSeleccionado = terminalActual;

                var parametros = new LocalyTpvDTO
                {
                    Local = localActual,
                    NrTPV = terminalActual
                };

                var terminalesResultado = await InicioService.ObtenerTerminalesAsync(parametros);

                if (!terminalesResultado.Success)
                {
                    mensajeErrorTerminal = terminalesResultado.MensajeError;
                    return;
                }

                // A null list is treated as empty and therefore ends in the "no terminals" message
                // below.
                terminales = terminalesResultado.Valor?.ToList() ?? new();

                if (terminales.Count == 0)
                {
                    mensajeErrorTerminal = "No existen creados terminales en la base de datos.";
                    return;
                }

                // Distinct Tienda codes decide whether a local select is needed and which locales
                // may be offered.
                var codTiendas = terminales
                    .Select(t => t.Tienda)
                    .Distinct()
                    .ToList();

                hayVariosLocales = codTiendas.Count > 1;

                if (hayVariosLocales)
                {
                    var localesResultado = await InicioService.ObtenerLocalesAsync();

                    if (localesResultado.Success && localesResultado.Valor != null)
                    {
                        // Keeps only names for locales that actually have terminals.
                        locales = localesResultado.Valor
                            .Where(l => codTiendas.Contains(l.CodLocal))
                            .ToDictionary(k => k.CodLocal, v => v.NombreLocal);
                    }
                    else
                    {
                        // When names cannot be loaded, each code is shown as "Local n" and a
                        // warning notification is raised, but loading still continues.
                        locales = codTiendas.ToDictionary(k => k, v => $"Local {v}");
                        EstadoGlobalService.Notificar(localesResultado.MensajeError ?? "No se pudieron cargar los nombres de los locales.", "warning");
                    }

                    // TryAdd fills codes the server list did not name without overwriting names
                    // already found, so every code in codTiendas ends up in the select.
                    foreach (var cod in codTiendas)
                    {
                        locales.TryAdd(cod, $"Local {cod}");
                    }
                }
                else
                {
                    // terminales is non-empty here, so codTiendas has one real code; selection is
                    // forced to it even if the stored local differs, e.g. stored local 1 with all
                    // terminals in Tienda 2 gives localSeleccionado 2.
                    int primerLocal = codTiendas.FirstOrDefault();
                    localSeleccionado = primerLocal;
                    locales = new Dictionary<int, string>
                    {
                        { primerLocal, $"Local {primerLocal}" }
                    };
                }

                // Builds the terminal list for the chosen local and drops the preselected terminal
                // if it does not belong there.
                FiltrarTerminalesPorLocal(localSeleccionado);
            }
            catch (Exception ex)
            {
                mensajeErrorTerminal = "Error al cargar terminales: " + ex.Message;
            }
            finally
            {
                cargandoTerminales = false;
            }
        }

        /// <summary>
        /// Sets the local, rebuilds terminalesFiltrados and resets terminalSeleccionado to 0 if it
        /// is absent; e.g. terminal 3 selected in local 1, switching to a local with terminals 5
        /// and 6 leaves it at 0.
        /// </summary>
        private void FiltrarTerminalesPorLocal(int localId)
        {
            localSeleccionado = localId;
            terminalesFiltrados = terminales.Where(t => t.Tienda == localId).ToList();

            if (!terminalesFiltrados.Any(t => t.Clave == terminalSeleccionado))
            {
                terminalSeleccionado = 0;
            }
        }

        /// <summary>
        /// A value that does not parse as an int is ignored and the previous selection stays.
        /// </summary>
        private void OnLocalCambiado(ChangeEventArgs e)
        {
            if (int.TryParse(e.Value?.ToString(), out int localId))
            {
                FiltrarTerminalesPorLocal(localId);
            }
        }

        private void OnTerminalCambiado(ChangeEventArgs e)
        {
            if (int.TryParse(e.Value?.ToString(), out int terminalId))
            {
                terminalSeleccionado = terminalId;
            }
        }

        /// <summary>
        /// The " (Actual)" suffix needs both Clave and Tienda to match, so a terminal with the same
        /// number in another local is not marked; e.g. Clave 3 named Barra gives "3 - Barra
        /// (Actual)".
        /// </summary>
        private string ObtenerTextoTerminal(TPVDto terminal)
        {
            string actual = (terminal.Clave == terminalActual && terminal.Tienda == localActual) ? " (Actual)" : string.Empty;
            return $"{terminal.Clave} - {terminal.Nombre}{actual}";
        }

        /// <summary>
        /// Sends the size with the local and terminal stored in preferences, not the page's
        /// selection; only on success does it update global state and the preference, and in both
        /// cases it waits one second and forces a full reload of /camareros.
        /// </summary>
        private async Task GuardarTamano()
        {
            var ajuste = new ActualizarTamanoLetraRequestDTO
            {
                Local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1),
                NrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0),
                TamanoLetra = tamanoSeleccionado
            };

            bool exito = await AjustesServicio.ActualizarTamanoLetraAsync(ajuste);

            if (exito)
            {
                EstadoGlobalService.Configuracion.TamanoLetra = tamanoSeleccionado;
                Preferences.Set("TamanoLetra", tamanoSeleccionado);
                EstadoGlobalService.Notificar($"✅ Tamaño guardado: {tamanoSeleccionado}px", "success");
            }
            else
            {
                EstadoGlobalService.Notificar("❌ Error al guardar el tamaño en la base de datos", "error");
            }

            await Task.Delay(1000);
            Navigation.NavigateTo("/camareros", true);
        }

        /// <summary>
        /// Repeats the checks behind cambioDeshabilitado, since the button state reflects the last
        /// render rather than the state at click time.
        /// </summary>
        private async Task GuardarTerminal()
        {
            if (EstadoGlobalService.PedidoTemporal.Any())
            {
                EstadoGlobalService.Notificar("⚠️ No se puede cambiar de terminal con un pedido en curso.", "error");
                return;
            }

            if (localSeleccionado <= 0 || terminalSeleccionado <= 0)
            {
                EstadoGlobalService.Notificar("❌ Selecciona un local y un terminal válido.", "error");
                return;
            }

            if (localSeleccionado == localActual && terminalSeleccionado == terminalActual)
            {
                EstadoGlobalService.Notificar("ℹ️ El terminal seleccionado es el mismo que el actual.", "info");
                return;
            }

            try
            {
                // The device identifier travels with the selection so existence check, validation
                // and a later registration all see the same data.
                var seleccion = new LocalyTpvDTO
                {
                    Local = localSeleccionado,
                    NrTPV = terminalSeleccionado,
                    Identificador = await IdentificadorService.ObtenerIdentificadorAsync()
                };

                var existeResultado = await InicioService.ComprobarSiExisteTerminalAsync(seleccion);

                // Fails both when the call fails and when it reports false; a null message falls
                // back to the default text.
                if (!existeResultado.Success || !existeResultado.Valor)
                {
                    string mensaje = existeResultado.MensajeError ?? "El terminal seleccionado no existe.";
                    EstadoGlobalService.Notificar("❌ " + mensaje, "error");
                    return;
                }

                // A failed identifier validation is not reported as an error: it stores the
                // selection and opens the replace dialog, requesting a render so the dialog
                // appears.
                var validacionIdentificador = await InicioService.ValidarIdentificadorDispositivoAsync(seleccion);

                if (!validacionIdentificador.Success)
                {
                    string mensajeError = validacionIdentificador.MensajeError ?? "El terminal pertenece a otro dispositivo y no puede ser cambiado desde aquí.";
                    seleccionPendienteReemplazo = seleccion;
                    mensajeDialogoReemplazoTerminal = mensajeError + " ¿Deseas reemplazarlo por este dispositivo?";
                    mostrarDialogoReemplazoTerminal = true;
                    StateHasChanged();
                    return;
                }

                // Only preferences are written; localActual and terminalActual on this page keep
                // their old values, and the restart dialog asks the user to close the app.
                GuardarPreferenciasTerminal(seleccion);
                mostrarReinicio = true;
                StateHasChanged();
            }
            catch (Exception ex)
            {
                EstadoGlobalService.Notificar("🔥 Error al validar terminal: " + ex.Message, "error");
            }
        }

        /// <summary>
        /// Handles confirmation of the replace dialog: registers the device for the pending
        /// selection and, on success, saves it and shows the restart dialog.
        /// </summary>
        private async Task AceptarReemplazoTerminal()
        {
            if (seleccionPendienteReemplazo is null)
            {
                mostrarDialogoReemplazoTerminal = false;
                EstadoGlobalService.Notificar("❌ No hay terminal pendiente de reemplazo.", "error");
                return;
            }

            // On failure the dialog closes with an error but the pending selection is left set; a
            // later GuardarTerminal attempt overwrites it.
            var registroResultado = await InicioService.RegistrarSesionDispositivoAsync(seleccionPendienteReemplazo);

            if (!registroResultado.Success)
            {
                mostrarDialogoReemplazoTerminal = false;
                EstadoGlobalService.Notificar(registroResultado.MensajeError, "error");
                return;
            }

            GuardarPreferenciasTerminal(seleccionPendienteReemplazo);

            seleccionPendienteReemplazo = null;
            mostrarDialogoReemplazoTerminal = false;
            mostrarReinicio = true;
            StateHasChanged();
        }

        /// <summary>
        /// Discards the pending selection without saving anything.
        /// </summary>
        private Task CancelarReemplazoTerminal()
        {
            seleccionPendienteReemplazo = null;
            mostrarDialogoReemplazoTerminal = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing chosen on the page is persisted here; it notifies, waits one second and forces a
        /// full reload of /camareros, dropping unsaved selections.
        /// </summary>
        private async Task Cancelar()
        {
            EstadoGlobalService.Notificar("❌ Cambios cancelados", "info");
            await Task.Delay(1000);
            Navigation.NavigateTo("/camareros", true);
        }

        /// <summary>
        /// Writes the same two keys that CargarTerminalesYLocalesAsync and GuardarTamano read.
        /// </summary>
        private static void GuardarPreferenciasTerminal(LocalyTpvDTO seleccion)
        {
            Preferences.Set("CODIGOCOMANDERO_LOCAL", seleccion.Local);
            Preferences.Set("CODIGOCOMANDERO_NRTPV", seleccion.NrTPV);
        }

        /// <summary>
        /// Called from the restart dialog's accept action.
        /// </summary>
        private void CerrarApp()
        {
            AppCloser.CloseApp();
        }
    }
}
