/*
 * Shows a full-screen dialog for picking one client from Clientes, with a text box that filters
 * the rows by name. The search text and the selection live in the component, and FiltrarClientes
 * recomputes ClientesFiltrados from them on every parameter set and every keystroke. Clicking a
 * row stores its code in ClienteSeleccionado, which enables Aceptar and is handed to OnAceptar;
 * Cancelar only raises OnCancelar. Handlers use this component as receiver, so Blazor re-renders
 * it after each event.
 */
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoLor.Components.Layout
{
    public class DialogClientes : ComponentBase
    {
        /// <summary>
        /// Used only to call the page's blurActiveElement JavaScript function after Enter is
        /// pressed.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Parameter] public bool Visible { get; set; }
        /// <summary>
        /// Filtered on every parameter set; when the filter is empty, the table shows this same
        /// list object.
        /// </summary>
        [Parameter] public List<ClienteDTO> Clientes { get; set; } = new();
        [Parameter] public EventCallback OnCancelar { get; set; }
        /// <summary>
        /// Receives the chosen client's code, not the ClienteDTO.
        /// </summary>
        [Parameter] public EventCallback<double> OnAceptar { get; set; }

        /// <summary>
        /// Stays null until a row is clicked. It is not reset when the filter or Clientes change,
        /// so a client hidden by the filter can still be confirmed.
        /// </summary>
        private double? ClienteSeleccionado { get; set; } = null;
        /// <summary>
        /// Kept across parameter sets, so a new Clientes list arrives already filtered by the
        /// current text.
        /// </summary>
        private string FiltroBusqueda { get; set; } = "";
        private List<ClienteDTO> ClientesFiltrados { get; set; } = new();

        /// <summary>
        /// Rendered on every pass, visible or not. Its unscoped table, th and tr rules reach every
        /// table on the page while this component is mounted.
        /// </summary>
        private const string Estilos = @"<style>
    .modal-fullscreen {
        width: 100vw;
        height: 100vh;
        max-width: 100vw;
        max-height: 100vh;
        padding: 16px;
        box-sizing: border-box;
        display: flex;
        flex-direction: column;
        background-color: white;
    }

    .cliente-scrollable {
        flex: 1;
        overflow-y: auto;
        border: 1px solid #ddd;
        border-radius: 8px;
        margin-top: 12px;
        background-color: white;
    }

        /* tabla dentro del scroll */
        .cliente-scrollable table {
            width: 100%;
            border-collapse: collapse;
            font-size: 0.95rem;
        }

        .cliente-scrollable th, .cliente-scrollable td {
            padding: 12px 16px;
            border-bottom: 1px solid #eee;
            text-align: left;
        }

        .cliente-scrollable th {
            background-color: #7DBA00;
            color: white;
            position: sticky;
            top: 0;
            z-index: 1;
        }

    /* botones fijos abajo */
    .modal-footer-fixed {
        display: flex;
        justify-content: space-between;
        gap: 12px;
        padding-top: 16px;
    }

        .modal-footer-fixed .btn-app {
            flex: 1;
        }

    .dark-mode .modal-fullscreen {
        background-color: #1e1e1e;
        color: white;
    }

    .dark-mode .cliente-scrollable {
        background-color: #2a2a2a;
        border-color: #444;
    }

        .dark-mode .cliente-scrollable th {
            background-color: #4caf50;
            color: white;
        }

        .dark-mode .cliente-scrollable td {
            color: white;
        }

    .dark-mode table .fila-seleccionada td {
        background-color: #ffee58 !important;
        color: black !important;
    }


    .dark-mode .input-busqueda {
        background-color: #333;
        color: white;
        border: 1px solid #555;
    }

        .dark-mode .input-busqueda::placeholder {
            color: #aaa;
        }

    .dark-mode .modal-footer-fixed {
        background-color: #1e1e1e;
    }


    .input-busqueda {
        width: 100%;
        padding: 10px;
        font-size: 1rem;
        border: 1px solid #ccc;
        border-radius: 8px;
        margin-bottom: 12px;
    }

    .buscador-container {
        margin-bottom: 12px;
    }

    .fila-seleccionada {
        background-color: #ffeb3b !important;
        font-weight: bold;
    }

    .table-container {
        max-height: 60vh;
        overflow-y: auto;
        border: 1px solid #ddd;
        border-radius: 8px;
        background-color: white;
        margin-top: 8px;
    }

    table {
        width: 100%;
        border-collapse: collapse;
        font-size: 0.95rem;
    }

    th, td {
        border-bottom: 1px solid #eee;
        padding: 12px 16px;
        text-align: left;
        vertical-align: middle;
    }

    th {
        background-color: #7DBA00;
        color: white;
        font-weight: bold;
        position: sticky;
        top: 0;
        z-index: 1;
    }

    tr {
        transition: background-color 0.2s ease;
    }

        tr:hover {
            background-color: #f0f0f0;
            cursor: pointer;
        }

    .fila-seleccionada {
        background-color: #ffeb3b !important;
        font-weight: bold;
    }

</style>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Visible)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "modal-overlay");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "modal-content modal-fullscreen");
                builder.AddMarkupContent(4, "<h3>Seleccionar Cliente</h3>");

                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "buscador-container");
                builder.OpenElement(7, "input");
                builder.AddAttribute(8, "type", "text");
                builder.AddAttribute(9, "class", "input-busqueda");
                builder.AddAttribute(10, "placeholder", "Buscar cliente...");
                // Only sets the box's value from FiltroBusqueda; the oninput handler below writes
                // typed text back, keeping the two in step.
                builder.AddAttribute(11, "value", FiltroBusqueda);
                // Fires on each keystroke, so the table narrows while the user types.
                builder.AddAttribute(12, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ActualizarBusqueda));
                builder.AddAttribute(13, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, DetectarEnter));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "cliente-scrollable");
                builder.OpenElement(16, "table");
                builder.AddMarkupContent(17, "<thead><tr><th>Código</th><th>Nombre</th></tr></thead>");
                builder.OpenElement(18, "tbody");
                foreach (var cliente in ClientesFiltrados)
                {
                    builder.OpenElement(19, "tr");
                    // Compares the row's code with the nullable selection, so no row is
                    // highlighted while nothing is selected.
                    builder.AddAttribute(20, "class", cliente.Cliente == ClienteSeleccionado ? "fila-seleccionada" : "");
                    // The lambda captures this iteration's cliente, so each row selects its own
                    // code.
                    builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SeleccionarCliente(cliente.Cliente)));

                    builder.OpenElement(22, "td");
                    builder.AddContent(23, cliente.Cliente);
                    builder.CloseElement();

                    builder.OpenElement(24, "td");
                    builder.AddContent(25, cliente.Nombre);
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "modal-footer-fixed");

                builder.OpenElement(28, "button");
                builder.AddAttribute(29, "class", "btn-app btn-app-primary");
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirmar));
                // Blazor omits a boolean attribute whose value is false, so the button is enabled
                // as soon as a row is selected.
                builder.AddAttribute(31, "disabled", ClienteSeleccionado is null);
                builder.AddMarkupContent(32, "✅ Aceptar");
                builder.CloseElement();

                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "class", "btn-app btn-app-secondary");
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
                builder.AddMarkupContent(36, "❌ Cancelar");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(37, Estilos);
        }


        /// <summary>
        /// Reapplies the current filter to whatever Clientes the parent passes, including a new
        /// list.
        /// </summary>
        protected override void OnParametersSet()
        {
            FiltrarClientes();
        }


        /// <summary>
        /// Whitespace-only text counts as no filter. Otherwise, matching is a case-insensitive
        /// substring test on Nombre after trimming: "  ana " becomes "ana" and matches "Mariana".
        /// The client code is not searched.
        /// </summary>
        private void FiltrarClientes()
        {

            if (string.IsNullOrWhiteSpace(FiltroBusqueda))
            {
                ClientesFiltrados = Clientes;
            }
            else
            {
                var filtro = FiltroBusqueda.Trim().ToLower();

                ClientesFiltrados = Clientes
                   .Where(c => c.Nombre.ToLower().Contains(filtro))
                   .ToList();
            }
        }

        private async Task ActualizarBusqueda(ChangeEventArgs e)
        {
            // A null value becomes empty text, which shows the full list.
            FiltroBusqueda = e.Value?.ToString() ?? "";
            FiltrarClientes();
        }

        /// <summary>
        /// Only stores the code. The highlight and the Aceptar button's state update on the
        /// re-render after this click.
        /// </summary>
        private void SeleccionarCliente(double clienteId)
        {
            ClienteSeleccionado = clienteId;

        }

        private async Task Confirmar()
        {
            // Checks for a null selection as well as relying on the disabled button.
            if (ClienteSeleccionado is not null)
                await OnAceptar.InvokeAsync(ClienteSeleccionado.Value);
        }

        private async Task Cancelar()
        {
            await OnCancelar.InvokeAsync();
        }

        /// <summary>
        /// Refilters with the text that oninput already stored, so the list does not change, and
        /// then runs the JS call. Other keys are ignored.
        /// </summary>
        private async Task DetectarEnter(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {

                FiltrarClientes();
                // InvokeVoidAsync resolves the name from the window object, so blurActiveElement
                // has to be defined globally on the page.
                await JS.InvokeVoidAsync("blurActiveElement"); 
            }
        }

    }
}
