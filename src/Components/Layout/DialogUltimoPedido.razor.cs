/*
 * Shows the lines of the last order with quantity steppers and returns only the lines the user
 * keeps. Edits happen on field-by-field copies built in OnParametersSet, so the parent's
 * UltimoPedido stays unchanged. Confirmar sends the copies with a positive quantity through
 * OnAceptar. Cancelar just signals the parent.
 */
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;

namespace PrivoLor.Components.Layout
{
    public partial class DialogUltimoPedido
    {
        [Parameter]
        public bool Visible { get; set; }

        [Parameter]
        public List<PedidoDTO> UltimoPedido { get; set; } = new();

        [Parameter]
        public EventCallback<List<PedidoDTO>> OnAceptar { get; set; }

        [Parameter]
        public EventCallback OnCancelar { get; set; }

        /// <summary>
        /// The copies the UI binds to and the steppers change. The list passed to OnAceptar is
        /// taken from here.
        /// </summary>
        private List<PedidoDTO> PedidoEditable = new();

        /// <summary>
        /// The UltimoPedido that PedidoEditable was built from.
        /// </summary>
        private List<PedidoDTO> pedidoCargado;

        /// <summary>
        /// Rebuilds the editable copy when UltimoPedido is a new list. Quantity edits live only in
        /// the copy, so a parent re-render with the same list keeps them, and the caller's list is
        /// never changed.
        /// </summary>
        protected override void OnParametersSet()
        {
            // The check compares references, not contents. Changing items inside the same list
            // instance does not rebuild the copy, while passing a new list, even with equal
            // contents, throws away the current edits.
            if (ReferenceEquals(UltimoPedido, pedidoCargado)) return;
            pedidoCargado = UltimoPedido;
            // Crear copia para edición local
            PedidoEditable = UltimoPedido.Select(p => new PedidoDTO
            {
                CodigoProducto = p.CodigoProducto,
                Cantidad = p.Cantidad,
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
            }).ToList();
        }

        private void IncrementarCantidad(PedidoDTO producto)
        {
            // No upper limit is applied.
            producto.Cantidad += 1;
        }

        private void DecrementarCantidad(PedidoDTO producto)
        {
            // Quantity stops at zero. A zero line stays on screen and can be raised again, but
            // Confirmar leaves it out.
            if (producto.Cantidad > 0)
                producto.Cantidad -= 1;
        }

        private async Task Confirmar()
        {
            // Example: edited quantities 2, 0 and 1 give two lines. These are the edited copies,
            // not the parent's original objects. If every line is zero, an empty list is sent.
            var seleccionados = PedidoEditable
                .Where(p => p.Cantidad > 0)
                .ToList();

            await OnAceptar.InvokeAsync(seleccionados);
        }

        private async Task Cancelar()
        {
            await OnCancelar.InvokeAsync();
        }
    }
}
