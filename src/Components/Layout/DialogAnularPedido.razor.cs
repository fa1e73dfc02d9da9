/*
 * Shows a full-screen dialog for cancelling the last order. Each line of UltimoPedido is copied
 * with its quantity negated, and the user narrows each line with +/- buttons to a value between
 * minus the original quantity and zero. OnParametersSetAsync builds the copies in PedidoEditable
 * and records each line's original quantity in CantidadesOriginales, keyed by Linea; the two click
 * handlers read and change only these fields. Aceptar hands the lines still below zero to
 * OnAceptar, and Cancelar only raises OnCancelar. Every handler is created with this component as
 * receiver, so Blazor re-renders it after each click.
 */
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PrivoLor.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.JSInterop;

namespace PrivoLor.Components.Layout
{
    /// <summary>
    /// Builds its markup by hand in BuildRenderTree. The parent shows or hides it through Visible
    /// and learns the outcome only through OnAceptar or OnCancelar.
    /// </summary>
    public class DialogAnularPedido : ComponentBase
    {
        /// <summary>
        /// Used only to show info notices when a +/- click hits a limit.
        /// </summary>
        [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; }
        /// <summary>
        /// When false, BuildRenderTree emits only the style block, but PedidoEditable and its
        /// pending edits stay in memory.
        /// </summary>
        [Parameter] public bool Visible { get; set; }
        [Parameter] public EventCallback<List<PedidoDTO>> OnAceptar { get; set; }
        [Parameter] public EventCallback OnCancelar { get; set; }
        /// <summary>
        /// Compared by reference in OnParametersSetAsync, so passing a new list, even with equal
        /// contents, discards pending edits and rebuilds the copies.
        /// </summary>
        [Parameter] public List<PedidoDTO> UltimoPedido { get; set; } = new();
        [Parameter] public int NumeroMesa { get; set; }

        /// <summary>
        /// Holds the negated copies of UltimoPedido's lines, which the +/- handlers change in
        /// place. Cantidad stays between minus the original quantity and zero, for example from -3
        /// to 0 for a line of 3.
        /// </summary>
        private List<PedidoDTO> PedidoEditable = new();

        /// <summary>
        /// Holds the positive original quantity for each Linea, which DecrementarCantidad uses as
        /// the lower bound. If two lines share a Linea, the later one's quantity overwrites the
        /// earlier and bounds both.
        /// </summary>
        private Dictionary<int, double> CantidadesOriginales = new();

        /// <summary>
        /// The UltimoPedido that PedidoEditable was built from.
        /// </summary>
        private List<PedidoDTO> pedidoCargado;

        /// <summary>
        /// Emitted as raw markup on every render. Its unscoped selectors such as table, th and tr
        /// also reach other tables on the page while the component is mounted.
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

    /* 🔢 Control de cantidad */
    .quantity-control {
        display: flex;
        align-items: center;
        gap: 6px;
    }

        .quantity-control button {
            padding: 4px 10px;
            border: none;
            background-color: #ddd;
            font-size: 1rem;
            border-radius: 4px;
            cursor: pointer;
        }

            .quantity-control button:disabled {
                background-color: #ccc;
                cursor: not-allowed;
            }

</style>";

        /// <summary>
        /// Uses fixed sequence numbers for each element. The row block inside the loop reuses 10 to
        /// 28 for every line, and the rows carry no key, so Blazor diffs them by position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Visible)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "modal-overlay");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "modal-content modal-fullscreen");
                builder.AddMarkupContent(4, "<h3>Anular último pedido</h3>");

                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "cliente-scrollable");
                builder.OpenElement(7, "table");
                builder.AddMarkupContent(8, "<thead><tr><th style=\"width: 30%;\">Cantidad</th><th>Producto</th><th style=\"text-align: right;\">Importe</th></tr></thead>");
                builder.OpenElement(9, "tbody");
                // Each foreach iteration gets its own producto variable, so the lambdas below bind
                // to their own row's object.
                foreach (var producto in PedidoEditable)
                {
                    builder.OpenElement(10, "tr");

                    builder.OpenElement(11, "td");
                    builder.OpenElement(12, "div");
                    builder.AddAttribute(13, "class", "quantity-control");

                    builder.OpenElement(14, "button");
                    // ➕ moves the negative quantity toward zero, so one unit fewer is cancelled.
                    builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IncrementarCantidad(producto)));
                    builder.AddMarkupContent(16, "➕");
                    builder.CloseElement();

                    builder.OpenElement(17, "span");
                    builder.AddAttribute(18, "class", "cantidad");
                    // Shown as the negative value: for example, -2 means two units will be
                    // cancelled.
                    builder.AddContent(19, producto.Cantidad);
                    builder.CloseElement();

                    builder.OpenElement(20, "button");
                    // ➖ moves the quantity further below zero, cancelling one more unit, down to
                    // minus the original quantity.
                    builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DecrementarCantidad(producto)));
                    builder.AddMarkupContent(22, "➖");
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(23, "td");
                    builder.AddContent(24, producto.Nombre);
                    builder.CloseElement();

                    builder.OpenElement(25, "td");
                    builder.AddAttribute(26, "style", "text-align: right;");
                    // Shows ImporteLinea as copied from the original line, because the buttons
                    // change only Cantidad. The format follows the current culture, so 12.5 prints
                    // as 12.50 or 12,50.
                    builder.AddContent(27, producto.ImporteLinea.ToString("0.00"));
                    builder.AddMarkupContent(28, " €");
                    builder.CloseElement();

                    builder.CloseElement();
                }
                // Closes tbody, table and the scrolling div, in that order.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "modal-footer-fixed");

                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "class", "btn-app btn-app-primary");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirmar));
                builder.AddMarkupContent(34, "✅ Aceptar");
                builder.CloseElement();

                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "class", "btn-app btn-app-secondary");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
                builder.AddMarkupContent(38, "❌ Cancelar");
                builder.CloseElement();

                // Closes the footer, the modal content and the overlay, matching the three
                // elements opened above.
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            // Placed outside the Visible check, so the style block is rendered even while the
            // dialog is hidden.
            builder.AddMarkupContent(39, Estilos);
        }

        /// <summary>
        /// pedidoCargado starts as null, so the first call always builds the copies, even from the
        /// default empty list.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // The editable list is rebuilt only for a new UltimoPedido, so a re-render of the
            // parent with the same order keeps the pending +/- edits.
            if (ReferenceEquals(UltimoPedido, pedidoCargado)) return;
            // Remembered before the copies are built, so the next call with this same list returns
            // early.
            pedidoCargado = UltimoPedido;
            // Cleared so that lines from a previous order do not set bounds for the new one.
            CantidadesOriginales.Clear();
            // Each field is copied into a new PedidoDTO, so +/- edits never touch the parent's
            // objects. For an original Cantidad of 3, the copy starts at -3, meaning the whole
            // line is cancelled.
            PedidoEditable = UltimoPedido.Select(p =>
            {
                // Creamos una copia con cantidad negativa
                var productoAnulado = new PedidoDTO
                {
                    CodigoProducto = p.CodigoProducto,
                    Cantidad = -p.Cantidad,
                    Nombre = p.Nombre,
                    PrecioUnitario = p.PrecioUnitario,
                    ImporteLinea = p.ImporteLinea,
                    Linea = p.Linea,
                    PrecioNivel = p.PrecioNivel,
                    Tipo = p.Tipo,
                    TipMenu = p.TipMenu,
                    CodigoMenuPadre = p.CodigoMenuPadre,
                    Peso = p.Peso,
                    LimiteDia = p.LimiteDia,
                    Grupo = p.Grupo,
                    GrupoAsociado = p.GrupoAsociado,
                    EsAsociado = p.EsAsociado,
                    PrecioReal = p.PrecioReal,
                    NrMesa = p.NrMesa,
                    NrTienda = p.NrTienda,
                    TipoIVA = p.TipoIVA,
                    Cocina = p.Cocina,
                    Articulo2 = p.Articulo2,
                    Camarero = p.Camarero,
                    Tamano = p.Tamano,
                    GrupoCocina = p.GrupoCocina,
                    NoImprimirFactura = p.NoImprimirFactura,
                    ProductoInvitado = p.ProductoInvitado,
                    Descuento = p.Descuento,
                    LineaNegativa = p.LineaNegativa,
                    LineaOriginal = p.LineaOriginal,
                    ReemplazoPendiente = p.ReemplazoPendiente,
                    TipoDevolucion = p.TipoDevolucion
                };

                // Stores the positive original, for example 3, which DecrementarCantidad negates
                // to -3 as the floor.
                CantidadesOriginales[productoAnulado.Linea] = p.Cantidad;

                return productoAnulado;
            }).ToList();



        }

        /// <summary>
        /// The upper bound is zero. From -1 a click gives 0; at 0 the line is left out of the
        /// cancellation, and further clicks only show a notice.
        /// </summary>
        private void IncrementarCantidad(PedidoDTO producto)
        {
            if (producto.Cantidad < 0)
            {
                producto.Cantidad += 1;
            }
            else
            {
                EstadoGlobalService.Notificar("Ya has cancelado la anulación de este producto.", "info");
            }
        }

        /// <summary>
        /// The lower bound is minus the original quantity. For an original of 3, clicks go from -1
        /// to -2 to -3, and after that only show a notice.
        /// </summary>
        private void DecrementarCantidad(PedidoDTO producto)
        {
            // GetValueOrDefault gives 0 for a Linea with no entry, which makes the floor 0, so
            // such a line cannot be lowered below zero.
            var cantidadOriginal = -CantidadesOriginales.GetValueOrDefault(producto.Linea);

            if (producto.Cantidad > cantidadOriginal)
            {
                producto.Cantidad -= 1;
            }
            else
            {
                EstadoGlobalService.Notificar("Has llegado al máximo permitido para anular este producto.", "info");
            }
        }

        /// <summary>
        /// Passes the same objects held in PedidoEditable, not copies, and drops lines brought back
        /// to 0. If every line is at 0, OnAceptar receives an empty list.
        /// </summary>
        private async Task Confirmar()
        {
            var productosAAnular = PedidoEditable.Where(p => p.Cantidad < 0).ToList();
            await OnAceptar.InvokeAsync(productosAAnular);
        }


        /// <summary>
        /// Raises OnCancelar only. PedidoEditable keeps its edits and is rebuilt only when a
        /// different UltimoPedido list arrives.
        /// </summary>
        private async Task Cancelar()
        {
            await OnCancelar.InvokeAsync();
        }
    }
}
