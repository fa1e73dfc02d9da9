/*
 * Shows a modal where the user enters a server host, port and wait time in seconds, pre-filled
 * from ConfigService in OnInitialized. Guardar builds an http URL from those fields and pings its
 * api/Inicio/ping endpoint with a short-lived HttpClient limited to the chosen timeout. Only on a
 * success status does it save the URL and timeout through ConfigService and then raise
 * OnConexionCorrecta. The comprobandoConexion flag, shared by the render and the handlers,
 * disables the buttons and shows a spinner while that ping runs. The DEMO button opens a nested
 * DialogConfirmacion whose accept handler saves a fixed address without any ping, while Cancelar
 * closes the app through AppCloser.
 */
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Net.Http;

namespace PrivoLor.Components.Layout
{
    public class DialogConfiguracionServidor : ComponentBase
    {
        #region ================== PARÁMETROS ==================

        [Parameter] public EventCallback OnCerrar { get; set; }
        /// <summary>
        /// Raised after an address and timeout have been saved, either by a successful ping in
        /// Guardar or by accepting the demo confirmation. Both paths await the saves first, so a
        /// handler reading ConfigService sees the new values.
        /// </summary>
        [Parameter] public EventCallback OnConexionCorrecta { get; set; }

        #region ================== INYECCIONES ==================

        [Inject] private IAppCloser AppCloser { get; set; }
        [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; }
        [Inject] private IConfiguracionService ConfigService { get; set; }

        #endregion

        #endregion

        #region ================== VARIABLES ==================

        /// <summary>
        /// Host part of the URL, bound to the IP input. It starts empty and is filled from the
        /// stored URL in OnInitialized.
        /// </summary>
        private string ip = "";
        /// <summary>
        /// Kept as text because it is bound to a plain text input. Guardar accepts it only when
        /// int.TryParse succeeds.
        /// </summary>
        private string puerto = "5000";
        /// <summary>
        /// Seconds the ping may take before HttpClient gives up. 15 is also the fallback wherever a
        /// stored or typed value is zero or negative.
        /// </summary>
        private int timeoutSegundos = 15;

        /// <summary>
        /// The paragraph under the buttons is rendered only when this is non-empty. The handlers
        /// here report through EstadoGlobalService.Notificar.
        /// </summary>
        private string mensaje;
        /// <summary>
        /// True only while Guardar awaits its ping and saves. It disables both main buttons, swaps
        /// the save label for a spinner and stops the demo confirmation from opening.
        /// </summary>
        private bool comprobandoConexion = false;
        /// <summary>
        /// Passed to the nested DialogConfirmacion as Visible. That dialog never hides itself, so
        /// only ConfirmarConexionDemo and CancelarConexionDemo set this back to false.
        /// </summary>
        private bool mostrarDialogoDemo = false;

        #endregion

        #region ================== RENDERIZADO ==================

        /// <summary>
        /// Each sequence number is fixed to its place in the code so Blazor's diff can match frames
        /// between renders. The two branches inside the save button use separate numbers, 45 and
        /// 46, for that reason.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal-fondo");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "modal-contenido");
            builder.AddMarkupContent(4, "<h2 class=\"modal-titulo\">Configuración del Servidor</h2>\r\n\r\n        ");

            // Dirección IP
            builder.OpenElement(5, "div");
            builder.AddMarkupContent(6, "<label for=\"ipServidor\">Dirección IP:</label>\r\n            ");
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "id", "ipServidor");
            builder.AddAttribute(9, "class", "input-texto");
            builder.AddAttribute(10, "placeholder", "192.168.X.X");
            // Value and onchange form a two-way binding: FormatValue writes the field into the
            // input, and the binder writes the typed text back on the browser's change event.
            builder.AddAttribute(11, "value", BindConverter.FormatValue(ip));
            builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => ip = valor, ip));
            // Marks onchange as the updater of value, so the renderer records the user's edit as
            // the current value instead of treating the DOM as out of date.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n\r\n        \r\n        ");

            // Puerto + timeout
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "fila-puerto-timeout");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "columna-corta");
            builder.AddMarkupContent(18, "<label for=\"puertoServidor\">Puerto:</label>\r\n                ");
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "id", "puertoServidor");
            builder.AddAttribute(21, "class", "input-texto");
            builder.AddAttribute(22, "placeholder", "5000");
            builder.AddAttribute(23, "value", BindConverter.FormatValue(puerto));
            builder.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => puerto = valor, puerto));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n\r\n            ");

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "columna-corta");
            builder.AddMarkupContent(28, "<label for=\"timeoutSegundos\">Seg. Espera</label>\r\n                ");
            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "id", "timeoutSegundos");
            builder.AddAttribute(31, "type", "number");
            // min and max are browser-side hints only. Guardar itself replaces just values of zero
            // or less with 15.
            builder.AddAttribute(32, "min", "2");
            builder.AddAttribute(33, "max", "60");
            builder.AddAttribute(34, "class", "input-texto");
            builder.AddAttribute(35, "placeholder", "10");
            builder.AddAttribute(36, "value", BindConverter.FormatValue(timeoutSegundos, CultureInfo.InvariantCulture));
            // Parses with InvariantCulture to match FormatValue above, so the number round-trips
            // the same way whatever the current culture is.
            builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => timeoutSegundos = valor, timeoutSegundos, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n\r\n        ");

            // Botones
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "modal-buttons-inline");

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "btn-app btn-app-primary");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
            // A false value makes Blazor leave out the disabled attribute, so the button is
            // enabled whenever no check is running.
            builder.AddAttribute(44, "disabled", comprobandoConexion);
            if (comprobandoConexion)
                builder.AddMarkupContent(45, "<span class=\"spinner\"></span>");
            else
                builder.AddMarkupContent(46, "<span>✔ Guardar</span>");
            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n\r\n            ");

            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "class", "btn-app btn-app-secondary");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
            builder.AddAttribute(51, "disabled", comprobandoConexion);
            builder.AddMarkupContent(52, "✖ Cancelar");
            builder.CloseElement();

            builder.CloseElement();

            if (!string.IsNullOrEmpty(mensaje))
            {
                builder.OpenElement(53, "p");
                builder.AddAttribute(54, "class", "mensaje-info");
                builder.AddContent(55, mensaje);
                builder.CloseElement();
            }

            // Botón demo
            builder.OpenElement(56, "button");
            // This button is not disabled during a check. MostrarConfirmacionDemo ignores the
            // click instead.
            builder.AddAttribute(57, "class", "demo-button");
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MostrarConfirmacionDemo));
            builder.AddAttribute(59, "title", "Conectar a demo");
            builder.AddContent(60, "DEMO");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(61, "\r\n\r\n");

            // Confirmación modo demo
            builder.OpenComponent<DialogConfirmacion>(62);
            // The confirmation component is always part of the tree. Whether it shows anything
            // depends on Visible, which follows mostrarDialogoDemo.
            builder.AddComponentParameter(63, nameof(DialogConfirmacion.Title), "Probar app de demostración");
            builder.AddComponentParameter(64, nameof(DialogConfirmacion.ContentText), "¿Estás seguro de que quieres conectar con el servidor DEMO?");
            builder.AddComponentParameter(65, nameof(DialogConfirmacion.ButtonText), "Sí, conectar");
            builder.AddComponentParameter(66, nameof(DialogConfirmacion.CancelButtonText), "Cancelar");
            builder.AddComponentParameter(67, nameof(DialogConfirmacion.Visible), mostrarDialogoDemo);
            builder.AddComponentParameter(68, nameof(DialogConfirmacion.MostrarCancelar), true);
            // Both callbacks clear mostrarDialogoDemo. Because they target this component, it
            // re-renders afterwards and the confirmation disappears.
            builder.AddComponentParameter(69, nameof(DialogConfirmacion.OnAceptar), EventCallback.Factory.Create(this, ConfirmarConexionDemo));
            builder.AddComponentParameter(70, nameof(DialogConfirmacion.OnCancelar), EventCallback.Factory.Create(this, CancelarConexionDemo));
            builder.CloseComponent();

            builder.AddMarkupContent(71, "\r\n\r\n\r\n\r\n");
            // The style block is emitted after the markup on every render. Its .dark-mode
            // selectors apply whenever an ancestor element carries that class.
            builder.AddMarkupContent(72, Estilos);
        }

        /// <summary>
        /// .modal-fondo is a fixed, full-viewport flex layer that centres .modal-contenido. That
        /// fixed layer is also the nearest positioned ancestor of the absolutely positioned DEMO
        /// button, so the button sits at the bottom-left of the viewport.
        /// </summary>
        private const string Estilos = """
            <style>
                .input-texto {
                    width: 100%;
                    padding: 0.8rem;
                    font-size: 1.1rem;
                    border: 1px solid #ccc;
                    border-radius: 10px;
                    margin-top: 0.5rem;
                    margin-bottom: 1.5rem;
                    background-color: white;
                    color: black;
                }

                .dark-mode .input-texto {
                    background-color: #2a2a2a;
                    color: white;
                    border-color: #555;
                }

                .modal-titulo {
                    font-size: 1.5rem;
                    margin-bottom: 1.5rem;
                    text-align: center;
                }

                .mensaje-info {
                    text-align: center;
                    margin-top: 1rem;
                    color: #0077cc;
                    font-size: 0.95rem;
                }

                .dark-mode .mensaje-info {
                    color: #66aaff;
                }

                .modal-fondo {
                    position: fixed;
                    top: 0;
                    left: 0;
                    width: 100vw;
                    height: 100vh;
                    display: flex;
                    justify-content: center;
                    align-items: center;
                    z-index: 9999;
                }

                .modal-contenido {
                    background-color: white;
                    padding: 2rem;
                    border-radius: 10px;
                    max-width: 400px;
                    width: 90%;
                    box-shadow: 0 10px 30px rgba(0,0,0,0.3);
                    color: black;
                }

                .dark-mode .modal-contenido {
                    background-color: #1e1e1e;
                    color: white;
                }

                /* 🆕 Puerto + Timeout en la misma fila */
                .fila-puerto-timeout {
                    display: flex;
                    gap: 0.75rem;
                }

                    .fila-puerto-timeout .columna-corta {
                        flex: 1;
                    }

                .spinner {
                    border: 3px solid #f3f3f3;
                    border-top: 3px solid #0077cc;
                    border-radius: 50%;
                    width: 16px;
                    height: 16px;
                    animation: spin 1s linear infinite;
                    display: inline-block;
                    vertical-align: middle;
                    margin-right: 8px;
                }

                .dark-mode .spinner {
                    border: 3px solid #444;
                    border-top: 3px solid #66aaff;
                }

                .demo-button {
                    position: absolute;
                    bottom: 1.2rem;
                    left: 1.5rem;
                    font-size: 0.8rem;
                    padding: 4px 10px;
                    border: none;
                    border-radius: 6px;
                    background-color: #e0e0e0;
                    color: #333;
                    cursor: pointer;
                    z-index: 10;
                    opacity: 0.8;
                    transition: all 0.2s ease;
                }

                    .demo-button:hover {
                        background-color: #c7c7c7;
                        opacity: 1;
                    }

                .dark-mode .demo-button {
                    background-color: #444;
                    color: #fff;
                }

                    .dark-mode .demo-button:hover {
                        background-color: #666;
                    }
            </style>
            """;

        #endregion

        #region ================== CICLO DE VIDA ==================

        protected override void OnInitialized()
        {
            if (!string.IsNullOrWhiteSpace(ConfigService.UrlServidor))
            {
                try
                {
                    // Text that Uri cannot parse throws here. The catch then restores the same
                    // defaults the fields start with.
                    Uri url = new(ConfigService.UrlServidor);
                    ip = url.Host;
                    puerto = url.Port.ToString();
                }
                catch
                {
                    ip = "";
                    puerto = "5000";
                }
            }

            // A stored timeout of zero or less falls back to 15 seconds.
            timeoutSegundos = ConfigService.TimeoutSegundos > 0
                ? ConfigService.TimeoutSegundos
                : 15;
        }

        #endregion

        #region ================== LÓGICA PRINCIPAL ==================

        /// <summary>
        /// Validates the fields, then proves the server answers before persisting anything, so a
        /// failed check leaves the saved configuration untouched.
        /// </summary>
        private async Task Guardar()
        {
            if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(puerto))
            {
                EstadoGlobalService.Notificar("Por favor, introduce IP y puerto.", "error");
                return;
            }

            // This only checks that the text is an integer. An address the Uri constructor
            // rejects, such as an unparseable host or an out-of-range port, throws inside the try
            // below and ends in the same connection error.
            if (!int.TryParse(puerto, out _))
            {
                EstadoGlobalService.Notificar("El puerto debe ser un número válido.", "error");
                return;
            }

            if (timeoutSegundos <= 0)
                timeoutSegundos = 15;

            string nuevaUrl = $"http://{ip}:{puerto}/";
            comprobandoConexion = true;
            // Renders once before the first await so the spinner and disabled buttons appear while
            // the ping is pending.
            StateHasChanged();

            // A new client per attempt lets the timeout follow the field. When that time runs out,
            // HttpClient throws and the catch reports the failure.
            try
            {
                using HttpClient httpTest = new()
                {
                    BaseAddress = new Uri(nuevaUrl),
                    Timeout = TimeSpan.FromSeconds(timeoutSegundos)
                };

                // Any 2xx status counts as reachable. The response body is not read.
                var respuesta = await httpTest.GetAsync("api/Inicio/ping");

                if (respuesta.IsSuccessStatusCode)
                {
                    // The URL is saved before the timeout, and both are saved before
                    // OnConexionCorrecta is raised.
                    await ConfigService.GuardarConfiguracionAsync(nuevaUrl);
                    await ConfigService.GuardarTimeoutAsync(timeoutSegundos);
                    EstadoGlobalService.Notificar("✅ Conexión correcta. Cargando terminales...", "success");
                    // Keeps the spinner for one second so the success notification is visible
                    // before the parent moves on.
                    await Task.Delay(1000);

                    if (OnConexionCorrecta.HasDelegate)
                        await OnConexionCorrecta.InvokeAsync();
                }
                else
                {
                    EstadoGlobalService.Notificar("No se pudo conectar con el servidor.", "error");
                }
            }
            catch
            {
                EstadoGlobalService.Notificar("No se pudo conectar con el servidor.", "error");
            }
            finally
            {
                // Runs after success, failure and exceptions alike, so the buttons are re-enabled
                // whenever the check ends.
                comprobandoConexion = false;
                StateHasChanged();
            }
        }

        private async Task Cancelar()
        {
            // Closes the whole application through AppCloser, not just this dialog.
            AppCloser.CloseApp();
        }

        #endregion

        #region ================== LÓGICA DEMO ==================

        private void MostrarConfirmacionDemo()
        {
            // Not while Guardar is checking a server: both would save and go on.
            if (comprobandoConexion) return;
            mostrarDialogoDemo = true;
        }

        /// <summary>
        /// Unlike Guardar, this does no ping. The fixed demo address and a 20-second timeout are
        /// written straight to ConfigService, and then OnConexionCorrecta is raised.
        /// </summary>
        private async Task ConfirmarConexionDemo()
        {
            // Cleared first so the confirmation is hidden on the next render even while the saves
            // are still awaited.
            mostrarDialogoDemo = false;
            EstadoGlobalService.Notificar("🍽️ Conectando a modo demo...", "success");

            // The fields are overwritten too, so the inputs show the demo server if this dialog
            // renders again.
            ip = "203.0.113.10";
            puerto = "5000";
            timeoutSegundos = 20;

            await ConfigService.GuardarConfiguracionAsync($"http://{ip}:{puerto}/");
            await ConfigService.GuardarTimeoutAsync(timeoutSegundos);

            if (OnConexionCorrecta.HasDelegate)
                await OnConexionCorrecta.InvokeAsync();
        }

        private void CancelarConexionDemo()
        {
            // Only hides the confirmation. ip, puerto and the saved configuration stay as they
            // were.
            mostrarDialogoDemo = false;
            // No se hace nada en especial
        }

        #endregion
    }
}
