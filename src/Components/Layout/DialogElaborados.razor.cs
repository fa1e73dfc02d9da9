/*
 * Renders a full-screen modal that lists pending prepared products as a table of quantity, name
 * and table number, and reports the user's choice through two callbacks. The parent controls it
 * entirely through parameters: it shows the dialog by setting Visible, supplies the orders in
 * Pedidos, and decides what happens in OnAceptar or OnCancelar. The component keeps no state of
 * its own and never hides itself.
 */
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoLor.Components.Layout
{
    public class DialogElaborados : ComponentBase
    {
        [Parameter] public bool Visible { get; set; }
        [Parameter] public bool DarkMode { get; set; }

        /// <summary>
        /// Defaults to an empty list. A null value set by the parent is still handled: it shows the
        /// empty-state row and disables Aceptar.
        /// </summary>
        [Parameter] public List<PedidoDTO> Pedidos { get; set; } = new();

        [Parameter] public EventCallback OnAceptar { get; set; }
        [Parameter] public EventCallback OnCancelar { get; set; }

        /// <summary>
        /// Both handlers only forward to the parent's callbacks. The dialog never changes Visible
        /// itself, so it stays open until the parent re-renders it with Visible set to false.
        /// </summary>
        private async Task Aceptar() => await OnAceptar.InvokeAsync();
        private async Task Cancelar() => await OnCancelar.InvokeAsync();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Visible)
            {
                builder.OpenElement(0, "div");
                // With DarkMode the overlay gets the dark-mode class, which the .dark-mode rules
                // in the style block use to recolor the content, table and headers inside it.
                // Otherwise only a trailing space is added, which a class list ignores.
                builder.AddAttribute(1, "class", "modal-overlay " + (DarkMode ? "dark-mode" : ""));
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "modal-content modal-fullscreen");
                builder.AddMarkupContent(4, "<h3 style=\"margin-top: 40px;\">Productos elaborados</h3>");

                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "cliente-scrollable");
                builder.OpenElement(7, "table");
                builder.AddMarkupContent(8, "<thead><tr><th>Unidades</th><th>Nombre</th><th>Mesa</th></tr></thead>");
                builder.OpenElement(9, "tbody");
                if (Pedidos != null && Pedidos.Any())
                {
                    // Rows are sorted by table number and then by name, so orders for the same
                    // table sit together. For example, tables 5, 2, 5 with names B, A, A render as
                    // 2 A, 5 A, 5 B. Reusing the same sequence numbers on each pass is allowed
                    // inside a loop.
                    foreach (var pedido in Pedidos.OrderBy(p => p.NrMesa).ThenBy(p => p.Nombre))
                    {
                        builder.OpenElement(10, "tr");
                        builder.OpenElement(11, "td");
                        // The quantity follows an "x " prefix, so a Cantidad of 3 appears as "x
                        // 3".
                        builder.AddContent(12, "x ");
                        builder.AddContent(13, pedido.Cantidad);
                        builder.CloseElement();
                        builder.OpenElement(14, "td");
                        builder.AddContent(15, pedido.Nombre);
                        builder.CloseElement();
                        builder.OpenElement(16, "td");
                        builder.AddContent(17, pedido.NrMesa);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                else
                {
                    // A single cell spanning all three columns keeps the table layout intact when
                    // there is nothing to list.
                    builder.AddMarkupContent(18, "<tr><td colspan=\"3\">No hay productos elaborados pendientes.</td></tr>");
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "modal-footer-fixed");
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "class", "btn-app btn-app-primary");
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Aceptar));
                // Aceptar is disabled under the same condition that shows the empty-state row, so
                // the parent only receives OnAceptar while at least one order is listed.
                builder.AddAttribute(24, "disabled", Pedidos == null || !Pedidos.Any());
                builder.AddMarkupContent(25, "✅ Aceptar");
                builder.CloseElement();
                builder.OpenElement(26, "button");
                builder.AddAttribute(27, "class", "btn-app btn-app-secondary");
                builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
                builder.AddMarkupContent(29, "❌ Cancelar");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // The style block is emitted even while the dialog is hidden. It defines the
            // full-screen layout, the scrolling table area with a sticky header row, and the
            // dark-mode overrides.
            builder.AddMarkupContent(30, @"<style>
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
    .cliente-scrollable table { width: 100%; border-collapse: collapse; font-size: 0.95rem; }
    .cliente-scrollable th, .cliente-scrollable td {
        padding: 12px 16px; border-bottom: 1px solid #eee; text-align: left;
    }
    .cliente-scrollable th { background-color: #7DBA00; color: white; position: sticky; top: 0; z-index: 1; }
    .modal-footer-fixed { display: flex; justify-content: space-between; gap: 12px; padding-top: 16px; }
    .modal-footer-fixed .btn-app { flex: 1; }

    .dark-mode .modal-fullscreen { background-color: #1e1e1e; color: white; }
    .dark-mode .cliente-scrollable { background-color: #2a2a2a; border-color: #444; }
    .dark-mode .cliente-scrollable th { background-color: #4caf50; color: white; }
    .dark-mode .cliente-scrollable td { color: white; }
</style>");
        }
    }
}
