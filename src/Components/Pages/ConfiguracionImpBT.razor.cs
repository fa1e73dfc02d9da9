/*
 * Lets the user pick a paired Bluetooth printer and a paper width, and stores the choice in device
 * Preferences. On initialization it closes the menu and asks for Bluetooth permissions. Only if
 * they are granted does it load the printer list and preselect the saved MAC and format. The
 * isLoading flag and the list size decide which of three views the render tree shows. The Save,
 * Cancel and Test buttons act on the MAC held in macSeleccionada, which the printer select keeps
 * in sync. Save and Cancel notify through the global state service, wait briefly, then force a
 * full reload of the waiters page.
 */
using PrivoLor.Platforms.Android;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PrivoLor.Components.Pages
{
    [Route("/impresorabt")]
    public class ConfiguracionImpBT : ComponentBase
    {
        [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject] private IImpresoraBluetoothService ImpresoraBluetoothService { get; set; }

        /// <summary>
        /// Name and MAC pairs filled by CargarImpresoras; it stays empty if permissions are refused
        /// or loading fails, which makes the page show the "no paired printers" message.
        /// </summary>
        private List<(string Nombre, string Mac)> impresoras = new();

        /// <summary>
        /// MAC bound to the printer select; an empty or null value means no printer is chosen, and
        /// Guardar and ProbarImpresora refuse to act on it.
        /// </summary>
        private string macSeleccionada = "";
        private string nombreSeleccionado = "";
        /// <summary>
        /// Stays "80" until a saved value is read; the select can only set it to the option values
        /// "58" or "80".
        /// </summary>
        private string formatoSeleccionado = "80";
        /// <summary>
        /// Starts true so that any render before OnInitializedAsync finishes shows the loading text
        /// instead of the empty-list message.
        /// </summary>
        private bool isLoading = true;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "main-content");
            builder.AddMarkupContent(2, "<h2 class=\"mb-3\">🖨️ Configuración de impresora</h2>");

            if (isLoading)
            {
                builder.AddMarkupContent(3, "<p>Cargando impresoras Bluetooth...</p>");
            }
            else if (impresoras.Count == 0)
            {
                builder.AddMarkupContent(4, "<p>No se encontraron impresoras emparejadas. ¿Está el Bluetooth activado?</p>");
            }
            else
            {
                // Selector de impresora
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "select-wrapper");
                builder.AddMarkupContent(7, "<label>Selecciona una impresora emparejada:</label>\r\n            ");
                builder.OpenElement(8, "select");
                builder.AddAttribute(9, "class", "terminal-select");
                // The value attribute, the onchange binder and SetUpdatesAttributeName together
                // give two-way binding: the binder writes the chosen option value into
                // macSeleccionada, and the renderer treats "value" as updated by that event.
                builder.AddAttribute(10, "value", BindConverter.FormatValue(macSeleccionada));
                builder.AddAttribute(11, "onchange",
                    EventCallback.Factory.CreateBinder(this, valor => macSeleccionada = valor, macSeleccionada));
                builder.SetUpdatesAttributeName("value");
                // Every option reuses sequence numbers 12 to 16; they mark a position in this
                // method, not a printer, so options are matched by order when the list is diffed.
                foreach (var impresora in impresoras)
                {
                    builder.OpenElement(12, "option");
                    // The option value is the MAC, so the binder stores the MAC and never the
                    // display name.
                    builder.AddAttribute(13, "value", impresora.Mac);
                    builder.AddContent(14, impresora.Nombre);
                    builder.AddMarkupContent(15, " — ");
                    builder.AddContent(16, impresora.Mac);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // Selector de formato
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "select-wrapper mt-3");
                builder.AddMarkupContent(19, "<label>Formato de impresión:</label>\r\n            ");
                builder.OpenElement(20, "select");
                builder.AddAttribute(21, "class", "terminal-select");
                builder.AddAttribute(22, "value", BindConverter.FormatValue(formatoSeleccionado));
                builder.AddAttribute(23, "onchange",
                    EventCallback.Factory.CreateBinder(this, valor => formatoSeleccionado = valor, formatoSeleccionado));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(24, "option");
                builder.AddAttribute(25, "value", "58");
                builder.AddContent(26, "58 mm");
                builder.CloseElement();
                builder.AddMarkupContent(27, "\r\n                ");
                builder.OpenElement(28, "option");
                builder.AddAttribute(29, "value", "80");
                builder.AddContent(30, "80 mm");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Botones
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "btn-grid");

                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "class", "btn-app btn-app-primary");
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
                builder.AddContent(36, "Guardar impresora");
                builder.CloseElement();
                builder.AddMarkupContent(37, "\r\n            ");

                builder.OpenElement(38, "button");
                builder.AddAttribute(39, "class", "btn-app btn-app-secondary");
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
                builder.AddContent(41, "Cancelar impresora");
                builder.CloseElement();
                builder.AddMarkupContent(42, "\r\n            ");

                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "class", "btn-app btn-app-warning");
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ProbarImpresora));
                builder.AddMarkupContent(46, "Probar impresión");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n\r\n\r\n");
            // Inline styles lay the buttons out in one column on narrow screens and three equal
            // columns from 480px wide.
            builder.AddMarkupContent(48,
                "<style>\r\n" +
                "    .btn-grid {\r\n" +
                "        display: grid;\r\n" +
                "        grid-template-columns: 1fr;\r\n" +
                "        gap: 12px;\r\n" +
                "        margin-top: 1rem;\r\n" +
                "    }\r\n\r\n" +
                "    /* A partir de ~480px, muestra 3 columnas */\r\n" +
                "    @media (min-width: 480px) {\r\n" +
                "        .btn-grid\r\n" +
                "        {\r\n" +
                "            grid-template-columns: repeat(3, 1fr);\r\n" +
                "        }\r\n\r\n" +
                "    }\r\n" +
                "</style>");
        }

        protected override async Task OnInitializedAsync()
        {
            isLoading = true;
            // Closes the menu first, so it closes even if the permission request fails.
            EstadoGlobalService.CerrarMenu();

            // ⭐ 1) Pedir permisos si faltan
            bool ok = await BluetoothPermissionHelper.SolicitarPermisosBluetoothAsync(
                Microsoft.Maui.ApplicationModel.Platform.CurrentActivity
            );

            if (!ok)
            {
                // With permissions refused the list stays empty, so clearing isLoading makes the
                // page show the "no printers" message.
                EstadoGlobalService.Notificar("❌ Permisos Bluetooth no concedidos", "error");
                isLoading = false;
                return;
            }

            // ⭐ 2) Cargar impresoras SOLO si ya hay permisos
            try
            {
                // A failure while loading is only notified and logged; execution still reaches the
                // line that clears isLoading, so the page never stays on the loading text.
                await CargarImpresoras();
            }
            catch (Exception ex)
            {
                EstadoGlobalService.Notificar("❌ Error al cargar impresoras", "error");
                Console.WriteLine("Error al cargar impresoras: " + ex.Message);
            }

            isLoading = false;
        }

        private async Task CargarImpresoras()
        {
            // Replaces the whole list, so selection and name are worked out again below from the
            // fresh contents.
            impresoras = await ImpresoraBluetoothService.ObtenerImpresorasBluetoothAsync();

            // 1️⃣ Leer MAC guardada
            string macGuardada = Preferences.Get("MacImpresora", "");

            // 2️⃣ Si existe y sigue en la lista, úsala
            if (impresoras.Any(i => i.Mac == macGuardada))
            {
                // A saved MAC is kept only if that printer is still paired. For example, with m1
                // and m2 listed, a saved m2 is kept, while a saved m9 falls back to m1.
                macSeleccionada = macGuardada;
            }
            else
            {
                // 3️⃣ Si no existe o no es válida, coger la primera
                macSeleccionada = impresoras.FirstOrDefault().Mac;
            }

            // 4️⃣ Buscar el nombre asociado a la MAC seleccionada
            var imp = impresoras.FirstOrDefault(i => i.Mac == macSeleccionada);
            // When nothing matches, including an empty list, imp is the default tuple, so both the
            // MAC and the name end up null rather than throwing.
            nombreSeleccionado = imp.Nombre;

            // 5️⃣ Formato guardado
            formatoSeleccionado = Preferences.Get("FormatoImpresion", "80");
        }

        /// <summary>
        /// Saves the current selection under the keys NombreImpresora, MacImpresora and
        /// FormatoImpresion, which CargarImpresoras reads back on the next visit.
        /// </summary>
        private async Task Guardar()
        {
            if (string.IsNullOrEmpty(macSeleccionada))
            {
                EstadoGlobalService.Notificar("⚠️ Debes seleccionar una impresora.", "info");
                return;
            }

            // The name is looked up again here because the select binding only updates the MAC,
            // not nombreSeleccionado.
            nombreSeleccionado = impresoras.FirstOrDefault(i => i.Mac == macSeleccionada).Nombre;

            Preferences.Set("NombreImpresora", nombreSeleccionado);
            Preferences.Set("MacImpresora", macSeleccionada);
            Preferences.Set("FormatoImpresion", formatoSeleccionado);

            EstadoGlobalService.Notificar(
                $"✅ Impresora guardada: {nombreSeleccionado} ({formatoSeleccionado} mm)",
                "success"
            );

            // Waits 1.2 seconds so the notification can be seen before forceLoad reloads the page
            // and replaces this component.
            await Task.Delay(1200);
            Navigation.NavigateTo("/camareros", forceLoad: true);
        }

        /// <summary>
        /// Removes only the name and MAC, so the saved print format survives and is preselected the
        /// next time a printer is chosen.
        /// </summary>
        private async Task Cancelar()
        {
            Preferences.Remove("NombreImpresora");
            Preferences.Remove("MacImpresora");

            EstadoGlobalService.Notificar("❌ Impresora desconfigurada correctamente", "info");

            await Task.Delay(1200);
            Navigation.NavigateTo("/camareros", forceLoad: true);
        }

        private async Task ProbarImpresora()
        {
            if (string.IsNullOrEmpty(macSeleccionada))
            {
                EstadoGlobalService.Notificar("⚠️ Selecciona primero una impresora.", "info");
                return;
            }

            EstadoGlobalService.Notificar("⌛ Enviando ticket de prueba...", "info");

            // Tests the MAC currently selected, even if it has not been saved yet; the returned
            // bool picks both the message and its level.
            var ok = await ImpresoraBluetoothService.ProbarAsync(macSeleccionada, "CP437");

            EstadoGlobalService.Notificar(
                ok ? "🖨️ Prueba enviada correctamente" : "❌ No se pudo imprimir la prueba",
                ok ? "success" : "error"
            );
        }
    }
}
