/*
 * Draws the running-total screen for one table's order: a spinner while the order is being sent or
 * loaded, otherwise a header with the table number, a scrollable table of order lines, a fixed
 * total bar and a fixed action bar whose ☰ button opens a popover of line actions. After that come
 * the dialogs, each drawn only while its own boolean field is true, so event handlers open or
 * close a dialog by changing that field and letting the next render add or drop the component. The
 * selected line is shared through LineaSeleccionada, with -1 meaning no selection, and it drives
 * both the row highlight and which popover options appear. The retry dialog is rendered on every
 * pass and its instance is captured into DialogReintento. A style block at the end sizes the table
 * to fit between the fixed bars.
 */
using Maitre7Shared.Models.DTOs;
using PrivoLor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoLor.Components.Pages
{
    public partial class Total : BaseComponentWithReintento
    {
        /// <summary>
        /// The integer first argument of every builder call is a fixed sequence number that Blazor
        /// uses to match this render's tree against the previous one, so each must stay a literal
        /// that is unique within the method; computed or repeated numbers would make the diff pair
        /// up the wrong elements. Handlers are created with EventCallback.Factory.Create(this,
        /// ...), so after any of them runs this component re-renders and picks up changed fields,
        /// even for plain Action handlers.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // isLoading is checked before cargando, so while an order is being sent its spinner
            // wins even if loading is also in progress. Neither spinner hides the dialogs further
            // down, because those are rendered outside this if/else.
            if (isLoading)
            {
                __builder.OpenComponent<PrivoLor.Components.Layout.LoadingSpinner>(0);
                __builder.AddComponentParameter(1, "Texto", "Enviando pedido...");
                __builder.CloseComponent();
            }
            else
            {
                if (cargando)
                {
                    __builder.OpenComponent<PrivoLor.Components.Layout.LoadingSpinner>(2);
                    __builder.AddComponentParameter(3, "Texto", "Cargando ...");
                    __builder.CloseComponent();
                }
                else
                {
                    // The main layout sits inside a flat MudPaper with no elevation. Everything up
                    // to its CloseComponent is one ChildContent fragment built with the inner
                    // builder __builder2.
                    __builder.OpenComponent<MudBlazor.MudPaper>(4);
                    __builder.AddComponentParameter(5, "Elevation", 0);
                    __builder.AddComponentParameter(6, "Class", "layout-container");
                    __builder.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
                    {
                        __builder2.OpenElement(8, "div");
                        __builder2.AddAttribute(9, "class", "mesa-info");
                        __builder2.OpenElement(10, "span");
                        __builder2.AddAttribute(11, "class", "mesa-title no-select");
                        __builder2.AddContent(12, "Mesa nro.: ");
                        __builder2.OpenElement(13, "b");
                        // MesaNumero is written with AddContent, so it is emitted as text and any
                        // markup characters in it are encoded rather than interpreted.
                        __builder2.AddContent(14, MesaNumero);
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(15, "\r\n\r\n        \r\n        ");
                        __builder2.OpenElement(16, "div");
                        __builder2.AddAttribute(17, "class", "table-container");
                        __builder2.OpenElement(18, "table");
                        __builder2.AddAttribute(19, "style", "width: 100%;");
                        // The header row appears only when the order has at least one line. The
                        // tbody and the trailing spacer row are still rendered for an empty order,
                        // so the screen keeps its layout.
                        if (pedido.Any<PedidoDTO>())
                        {
                            __builder2.AddMarkupContent(20, "<thead><tr><th style=\"text-align: left;\" class=\"no-select\">Cantidad</th>\r\n                            <th style=\"text-align: left;\" class=\"no-select\">Producto</th>\r\n                            <th style=\"text-align: right;\" class=\"no-select\">Importe</th></tr></thead>");
                        }
                        __builder2.OpenElement(21, "tbody");
                        // Each iteration gets its own producto variable, so the click lambdas
                        // below capture that row's line number rather than the last one in the
                        // loop.
                        foreach (var producto in pedido)
                        {
                            __builder2.OpenElement(22, "tr");
                            // A single click selects the row through SeleccionarLinea and a double
                            // click toggles its served state. Browsers fire two click events
                            // before dblclick, so a double click also selects the line before
                            // AlternarServido runs.
                            __builder2.AddAttribute(23, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Func<Task>)(() => SeleccionarLinea(producto.Linea))));
                            __builder2.AddAttribute(24, "ondblclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() =>
                            {
                                AlternarServido(producto.Linea);
                            })));

                 
                            // The class list joins optional names separated by line breaks and
                            // spaces, which the browser treats as ordinary separators. For
                            // example, an associated line that is also selected yields
                            // "producto-asociado" and "producto-seleccionado" with blanks between
                            // them, and a line with no flags yields only whitespace. LineaNegativa
                            // is compared with == true so that a null value counts as not
                            // negative.
                            __builder2.AddAttribute(25, "class",
                                                            (producto.EsAsociado ? "producto-asociado" : "") +
                                                            $"\r\n                               {((producto.LineaNegativa == true) ? " linea-negativa" : "")}" +
                                                            $"\r\n                               {(producto.Linea == LineaSeleccionada ? " producto-seleccionado" : "")}" +
                                                            $"\r\n                               {(producto.Servido ? "producto-servido" : "")}" +
                                                            $"\r\n                               {(producto.EsperaCocina == 1 ? " producto-pendiente-cocina" : "")}");
                            // The order line is matched to the product catalogue by code. When no
                            // catalogue entry matches, productoMaestro is null, the ?. yields
                            // null, and the line falls through to the normal three-cell branch
                            // below.
                            var productoMaestro = productos.FirstOrDefault(p => p.Codigo == producto.CodigoProducto);

                            // Catalogue products of type "N" are drawn as a bold title row showing
                            // only the name, with no quantity or amount.
                            if (productoMaestro?.Tipo == "N")
                            {

                                // The empty leading cell puts the name under the Producto column
                                // rather than under Cantidad.
                                __builder2.AddMarkupContent(26, "<td></td> \r\n                                ");
                                __builder2.OpenElement(27, "td");
                                __builder2.AddAttribute(28, "style", "text-align: left; font-weight: bold;font-size:16px;");
                                __builder2.AddAttribute(29, "colspan", "3");
                                __builder2.AddAttribute(30, "class", "no-select");
                                __builder2.AddContent(31, producto.Nombre);
                                __builder2.CloseElement();
                              
                            }
                            else
                            {
                                __builder2.OpenElement(32, "td");
                                __builder2.AddAttribute(33, "style", "text-align: left;font-size:16px;");
                                __builder2.AddAttribute(34, "class", "no-select");
                                // Whole quantities print without decimals and fractional ones with
                                // three: 2 prints "2", 1.5 prints "1.500" and 0.25 prints "0.250".
                                __builder2.AddContent(35, producto.Cantidad % 1 == 0 ? producto.Cantidad.ToString("0") : producto.Cantidad.ToString("0.000"));
                                __builder2.CloseElement();
                                __builder2.AddMarkupContent(36, "\r\n                                ");
                                __builder2.OpenElement(37, "td");
                                __builder2.AddAttribute(38, "style", "text-align: left;font-size:16px;");
                                __builder2.AddAttribute(39, "class", "no-select");
                                // Markers come before the name: ✅ for a served line and ⏸️ for a
                                // line still waiting to be sent to the kitchen. Both appear
                                // together if both flags are set.
                                if (producto.Servido)
                                {
                                    __builder2.AddMarkupContent(40, "<span>✅ </span>");
                                }

                                if (producto.EsperaCocina == 1)
                                {
                                    __builder2.AddMarkupContent(41, "<span title=\"Pendiente de enviar a cocina\">⏸️ </span>");

                                }
                                // Leading '·' characters are stripped only from what is displayed.
                                // The Nombre value itself is left unchanged.
                                __builder2.AddContent(42, producto.Nombre.TrimStart('·'));
                                // The 🔁 marker follows the name while the line has a pending
                                // replacement.
                                if (producto.ReemplazoPendiente)
                                {
                                    __builder2.AddMarkupContent(43, "<span style=\"margin-left: 6px;\" title=\"Reemplazado\">\r\n                                            🔁\r\n                                        </span>");
                                }
                                __builder2.CloseElement();
                                __builder2.OpenElement(44, "td");
                                __builder2.AddAttribute(45, "style", "text-align: right; font-size:16px;");
                                __builder2.AddAttribute(46, "class", "no-select");
                                // Mostrar importe solo si el usuario tiene permiso para ver subtotales
                                if (EstadoGlobalService.TienePermiso("VerSubtotalesTelecomanda"))
                                {
                                    // The permission is checked separately for every row and again
                                    // for the total bar. Without it, the amount column shows a
                                    // grey placeholder and the total bar stays empty. ImporteLinea
                                    // is formatted with two decimal places using the current
                                    // culture's separator, so 3.5 becomes "3.50" or "3,50".
                                    __builder2.AddContent(47, string.Format("{0:0.00}", producto.ImporteLinea));
                                }
                                else
                                {
                                    __builder2.AddMarkupContent(48, "<span style=\"color: gray;\">--.--</span>");
                                }
                                __builder2.CloseElement();
                            }
                            __builder2.CloseElement();
                        }
                        // This empty row is 90px tall, or as tall as the device's bottom safe-area
                        // inset if that is larger. It adds scroll room after the last order line
                        // so that line can be scrolled up clear of the bottom edge.
                        __builder2.AddMarkupContent(49, "<tr><td colspan=\"3\" style=\"height: max(90px, env(safe-area-inset-bottom)); border: none;\"></td></tr>");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(50, "\r\n\r\n        \r\n        ");
                        // The total bar container is always rendered. Its content is drawn only
                        // when the user may see subtotals.
                        __builder2.OpenElement(51, "div");
                        __builder2.AddAttribute(52, "class", "total-container");
                        // Mostrar total del pedido solo si el usuario tiene permiso para ver subtotales
                        if (EstadoGlobalService.TienePermiso("VerSubtotalesTelecomanda"))
                        {
                            __builder2.OpenElement(53, "span");
                            __builder2.AddAttribute(54, "class", "total-importe");
                            __builder2.AddMarkupContent(55, "\r\n                    Total: ");
                            __builder2.OpenElement(56, "b");
                            // TotalPedidoFinal uses the fixed "0.00" pattern, so 12 shows as
                            // "12.00" or "12,00" depending on the current culture, followed by the
                            // euro sign.
                            __builder2.AddContent(57, TotalPedidoFinal.ToString("0.00"));
                            __builder2.AddMarkupContent(58, "€");
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(59, "\r\n\r\n        \r\n        ");
                        __builder2.OpenElement(60, "div");
                        __builder2.AddAttribute(61, "class", "buttons-container");

                        // When DesdePedido is true, the action bar holds only a Volver button.
                        // Cobro, the cancel button, Invita and the ☰ popover are rendered only in
                        // the else branch.
                        if (DesdePedido)
                        {
                            __builder2.OpenElement(62, "button");
                            __builder2.AddAttribute(63, "class", "btn-app btn-app-secondary action-button");
                            __builder2.AddAttribute(64, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)Volver));
                            __builder2.AddMarkupContent(65, "❌ Volver");
                            __builder2.CloseElement();
                        }
                        else
                        {
                            // Cobro hands off to CobrarMesaAsync, which runs asynchronously
                            // through the Func<Task> callback.
                            __builder2.OpenElement(66, "button");
                            __builder2.AddAttribute(67, "class", "btn-app btn-app-primary action-button");
                            __builder2.AddAttribute(68, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)CobrarMesaAsync));
                            __builder2.AddContent(69, "Cobro");
                            __builder2.CloseElement();

                            // Botón Cancel (distinto estilo si hay productos agregados o no)
                            if (productosAgregados?.Any() == true)
                            {
                                // Both variants call Cancel; only the style and icon differ.
                                // productosAgregados?.Any() == true treats a null collection as
                                // empty, which gives the grey ✖ button, while any added products
                                // give the ✔ info-styled button.
                                __builder2.OpenElement(70, "button");
                                __builder2.AddAttribute(71, "class", "btn-app btn-app-info action-button");
                                __builder2.AddAttribute(72, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)Cancel));
                                __builder2.AddMarkupContent(73, "✔");
                                __builder2.CloseElement();
                            }
                            else
                            {
                                __builder2.OpenElement(74, "button");
                                __builder2.AddAttribute(75, "class", "btn-app btn-app-secondary action-button");
                                __builder2.AddAttribute(76, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)Cancel));
                                __builder2.AddMarkupContent(77, "✖");
                                __builder2.CloseElement();
                            }

                            // Botón Invita
                            __builder2.OpenElement(78, "button");
                            __builder2.AddAttribute(79, "class", "btn-app btn-app-warning action-button");
                            __builder2.AddAttribute(80, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)InvitarProducto));
                            __builder2.AddContent(81, "Invita");
                            __builder2.CloseElement();

                            __builder2.AddMarkupContent(82, "\r\n                ");
                            __builder2.OpenElement(83, "button");
                            __builder2.AddAttribute(84, "class", "btn-app btn-popover-trigger action-button");
                            // The ☰ button toggles _isPopoverOpen through TogglePopover, and the
                            // popover below is drawn only while that field is true.
                            __builder2.AddAttribute(85, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => TogglePopover())));
                            __builder2.AddMarkupContent(86, "☰");
                            __builder2.CloseElement();
                            if (_isPopoverOpen)
                            {
                                // The overlay covers the whole viewport with z-index 998, just
                                // under the menu's 999. A click anywhere outside the menu
                                // therefore lands on the overlay and closes the popover through
                                // CerrarPopover.
                                __builder2.OpenElement(87, "div");
                                __builder2.AddAttribute(88, "class", "popover-overlay");
                                __builder2.AddAttribute(89, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => CerrarPopover())));
                                __builder2.OpenElement(90, "div");
                                __builder2.AddAttribute(91, "class", "menu-popover");
                                // Stopping click propagation on the menu keeps clicks on its items
                                // from reaching the overlay, so pressing an item doesn't also run
                                // CerrarPopover.
                                Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder2, 92, "onclick", true);

                                // Reemplazar appears whenever mostrarOpcionReemplazar is set,
                                // whether or not a line is selected.
                                if (mostrarOpcionReemplazar)
                                {
                                    __builder2.OpenElement(93, "button");
                                    __builder2.AddAttribute(94, "class", "menu-item");
                                    __builder2.AddAttribute(95, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => AbrirDialogoReemplazo())));
                                    __builder2.AddMarkupContent(96, "🔁 Reemplazar");
                                    __builder2.CloseElement();
                                }

                                // A value of -1 in LineaSeleccionada means no line is selected.
                                // Only a real selection can add the served and kitchen options.
                                if (LineaSeleccionada != -1)
                                {
                                    // The selected line is looked up again in pedido on every
                                    // render. If it no longer exists, or it is a negative line,
                                    // neither line-specific option is shown.
                                    var productoSeleccionado = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
                                    if (productoSeleccionado != null && !(productoSeleccionado.LineaNegativa == true))
                                    {
                                        // The served toggle is offered for lines whose Tipo is not
                                        // "S" and that are not waiting for the kitchen. Its label
                                        // flips with the line's current Servido value.
                                        bool mostrarOpcionServido = (productoSeleccionado.Tipo != "S" && productoSeleccionado.EsperaCocina != 1);

                                        if (mostrarOpcionServido)
                                        {
                                            __builder2.OpenElement(97, "button");
                                            __builder2.AddAttribute(98, "class", "menu-item");
                                            // The lambda reads LineaSeleccionada when the item is
                                            // clicked, not when it is rendered, so it acts on
                                            // whichever line is selected at that moment.
                                            __builder2.AddAttribute(99, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => AlternarServido(LineaSeleccionada))));
                                            __builder2.AddContent(100, productoSeleccionado.Servido ? "❌ Desmarcar servido" : "✅ Marcar como servido");
                                            __builder2.CloseElement();
                                        }

                                        // Opción para "Marcar para Enviar" si está pendiente de cocina
                                        if (productoSeleccionado.EsperaCocina == 1 && productoSeleccionado.Tipo != "S" && productoSeleccionado.Tipo != "D" && productoSeleccionado.Tipo != "I")
                                        {
                                            // Marcar para Enviar is offered only for
                                            // kitchen-pending lines whose Tipo is not "S", "D" or
                                            // "I". It needs EsperaCocina == 1 while the served
                                            // option needs the opposite, so at most one of the two
                                            // appears for a line.
                                            __builder2.OpenElement(101, "button");
                                            __builder2.AddAttribute(102, "class", "menu-item");
                                            __builder2.AddAttribute(103, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => MarcarParaEnviar(LineaSeleccionada))));
                                            __builder2.AddMarkupContent(104, "\r\n                                            🍽️ Marcar para Enviar\r\n                                        ");
                                            __builder2.CloseElement();
                                        }
                                    }
                                }

                                // Incrementar and Eliminar are always shown in the popover. They
                                // are disabled when no line is selected or the selected line is
                                // negative.
                                __builder2.OpenElement(105, "button");
                                __builder2.AddAttribute(106, "class", "menu-item");
                                __builder2.AddAttribute(107, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)IncrementarCantidad));
                                __builder2.AddAttribute(108, "disabled", (LineaSeleccionada == -1 || EsLineaNegativaSeleccionada));
                                __builder2.AddMarkupContent(109, "➕ Incrementar");
                                __builder2.CloseElement();
                                __builder2.AddMarkupContent(110, "\r\n                            ");
                                __builder2.OpenElement(111, "button");
                                __builder2.AddAttribute(112, "class", "menu-item");
                                __builder2.AddAttribute(113, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)EliminarProducto));
                                __builder2.AddAttribute(114, "disabled", (LineaSeleccionada == -1 || EsLineaNegativaSeleccionada));
                                __builder2.AddMarkupContent(115, "🗑 Eliminar");
                                __builder2.CloseElement();
                                __builder2.CloseElement();
                                __builder2.CloseElement();
                            }
                        }
                        __builder2.CloseElement();
                    }
                   ));
                    __builder.CloseComponent();
                }
            }
            // Each dialog below is rendered only while its flag is true, and it also receives that
            // flag as Visible. Most cancel handlers only clear the flag, and the re-render that
            // follows removes the component.
            if (mostrarDialogoConfirmacionFactura)
            {
                __builder.OpenComponent<PrivoLor.Components.Layout.DialogConfirmacion>(116);
                __builder.AddComponentParameter(117, "Title", "Confirmación");
                __builder.AddComponentParameter(118, "ContentText", textoDialogoFactura);
                __builder.AddComponentParameter(119, "ButtonText", textoBotonAceptarFactura);
                __builder.AddComponentParameter(120, "Visible", mostrarDialogoConfirmacionFactura);
                // Accepting runs ConfirmarImprimirFactura, and textoDialogoFactura and
                // textoBotonAceptarFactura supply the question and the button label.
                __builder.AddComponentParameter(121, "OnAceptar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (Func<Task>)ConfirmarImprimirFactura));
                __builder.AddComponentParameter(122, "OnCancelar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (System.Action)(() =>
                {
                    mostrarDialogoConfirmacionFactura = false;
                })));
                __builder.CloseComponent();
            }
            // For the table-change confirmation, accepting runs ConfirmarCambioMesa with the
            // prompt from textoConfirmacion, and the title is left empty.
            if (mostrarDialogoConfirmacion)
            {
                __builder.OpenComponent<PrivoLor.Components.Layout.DialogConfirmacion>(123);
                __builder.AddComponentParameter(124, "Title", "");
                __builder.AddComponentParameter(125, "ContentText", textoConfirmacion);
                __builder.AddComponentParameter(126, "ButtonText", "Sí, Cambiar");
                __builder.AddComponentParameter(127, "Visible", mostrarDialogoConfirmacion);
                __builder.AddComponentParameter(128, "OnAceptar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (Func<Task>)ConfirmarCambioMesa));
                __builder.AddComponentParameter(129, "OnCancelar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (System.Action)(() =>
                {
                    mostrarDialogoConfirmacion = false;
                })));
                __builder.CloseComponent();
            }
            // ConfirmarEliminarProducto runs only on accept. Cancelling clears the flag without
            // deleting anything.
            if (mostrarDialogoConfirmacionEliminarProducto)
            {
                __builder.OpenComponent<PrivoLor.Components.Layout.DialogConfirmacion>(130);
                __builder.AddComponentParameter(131, "Title", "Eliminar producto principal");
                __builder.AddComponentParameter(132, "ContentText", textoDialogoEliminarProducto);
                __builder.AddComponentParameter(133, "ButtonText", "Eliminar");
                __builder.AddComponentParameter(134, "Visible", mostrarDialogoConfirmacionEliminarProducto);
                __builder.AddComponentParameter(135, "OnAceptar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (Func<Task>)ConfirmarEliminarProducto));
                __builder.AddComponentParameter(136, "OnCancelar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (System.Action)(() =>
                {
                    mostrarDialogoConfirmacionEliminarProducto = false;
                })));
                __builder.CloseComponent();
            }
            // Every menu value is read from a field at render time, so those fields need to hold
            // the chosen menu line before mostrarDialogoMenu is set. Otherwise the dialog opens
            // with whatever values they held before.
            if (mostrarDialogoMenu)
            {
                __builder.OpenComponent<PrivoLor.Components.Layout.DialogMenu>(137);
                __builder.AddComponentParameter(138, "Visible", mostrarDialogoMenu);
                __builder.AddComponentParameter(139, "CodigoProducto", codigoProductoSeleccionado);
                __builder.AddComponentParameter(140, "NombreMenu", nombreMenuSeleccionado);
                __builder.AddComponentParameter(141, "CodigoMenu", codigoMenuSeleccionado);
                __builder.AddComponentParameter(142, "MaximoProductos", maximoProductosSeleccionados);
                __builder.AddComponentParameter(143, "Enlazar", enlazarSeleccionado);
                __builder.AddComponentParameter(144, "Editing", editandoMenu);
                __builder.AddComponentParameter(145, "Linea", lineaSeleccionadaMenu);
                // These two are passed as plain delegates rather than EventCallbacks.
                // ReemplazarComponenteMenu receives the chosen menu as a tuple of code, name,
                // quantity, selected items, size and size price, and AbrirTecladoTextoTotal
                // returns the text the user enters. A plain delegate has no receiver, so calling
                // it does not re-render this component by itself the way the EventCallbacks here
                // do.
                __builder.AddComponentParameter(146, "OnProductosSeleccionados", new System.Func<(double CodigoMenu, string NombreMenu, int CantidadMenu, List<MenuDTO> ProductosSeleccionados, string TamanoSeleccionado, double PrecioTamanoSeleccionado), Task>(ReemplazarComponenteMenu));
                __builder.AddComponentParameter(147, "OnSolicitarNombre", new System.Func<string, Task<string>>(AbrirTecladoTextoTotal));
                __builder.AddComponentParameter(148, "OnCancelar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (System.Action)(() =>
                {
                    mostrarDialogoMenu = false;
                })));
                __builder.CloseComponent();
            }
            // The invitation dialog takes its title, text and button label from fields. Accepting
            // runs ConfirmarInvitacionProducto as a synchronous Action.
            if (mostrarDialogoInvitar)
            {
                __builder.OpenComponent<PrivoLor.Components.Layout.DialogConfirmacion>(149);
                __builder.AddComponentParameter(150, "Title", tituloInvitar);
                __builder.AddComponentParameter(151, "ContentText", textoInvitar);
                __builder.AddComponentParameter(152, "ButtonText", textoBotonInvitar);
                __builder.AddComponentParameter(153, "Visible", mostrarDialogoInvitar);
                __builder.AddComponentParameter(154, "OnAceptar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (System.Action)ConfirmarInvitacionProducto));
                __builder.AddComponentParameter(155, "OnCancelar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (System.Action)(() =>
                {
                    mostrarDialogoInvitar = false;
                })));
                __builder.CloseComponent();
            }

            // Unlike the other confirmations, cancelling this dialog runs CancelarYSalir instead
            // of only clearing the flag, so both buttons lead to an action. Accepting runs
            // BtnConfirmarCancelar.
            if (mostrarDialogoCancelar)
            {
                __builder.OpenComponent<PrivoLor.Components.Layout.DialogConfirmacion>(156);
                __builder.AddComponentParameter(157, "Title", tituloCancelar);
                __builder.AddComponentParameter(158, "ContentText", textoCancelar);
                __builder.AddComponentParameter(159, "ButtonText", botonCancelar);
                __builder.AddComponentParameter(160, "Visible", mostrarDialogoCancelar);
                __builder.AddComponentParameter(161, "OnAceptar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (Func<Task>)BtnConfirmarCancelar));
                __builder.AddComponentParameter(162, "OnCancelar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (Func<Task>)CancelarYSalir));
                __builder.CloseComponent();
            }
            // The numeric keypad passes a nullable double to AceptarTecladoNumerico or calls
            // CancelarTecladoNumerico. Nothing here clears mostrarTecladoNumerico, so the keypad
            // stays open until something sets that field to false.
            if (mostrarTecladoNumerico)
            {
                __builder.OpenComponent<PrivoLor.Components.Layout.TecladoNumerico>(163);
                __builder.AddComponentParameter(164, "Titulo", tituloTecladoNumerico);
                __builder.AddComponentParameter(165, "OnAceptar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<double?>(this, (Func<double?, Task>)AceptarTecladoNumerico));
                __builder.AddComponentParameter(166, "OnCancelar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (Func<Task>)CancelarTecladoNumerico));
                __builder.CloseComponent();
            }
            // The unit-validation dialog offers two ways out. Accepting calls
            // CerrarDialogoValidacionUnidades, and the extra cancel button enabled by
            // MostrarCancelar abandons the table through AbandonarYSalirDeMesa.
            if (_mostrarDialogoValidacionUnidades)
            {
                __builder.OpenComponent<PrivoLor.Components.Layout.DialogConfirmacion>(167);
                __builder.AddComponentParameter(168, "Visible", _mostrarDialogoValidacionUnidades);
                __builder.AddComponentParameter(169, "Title", tituloDialogoValidacion);
                __builder.AddComponentParameter(170, "ContentText", textoDialogoValidacion);
                __builder.AddComponentParameter(171, "ButtonText", textoBotonValidacion);

                // mostrar también opción de cancelar (Abandonar)
                __builder.AddComponentParameter(172, "MostrarCancelar", true);
                __builder.AddComponentParameter(173, "CancelButtonText", "Abandonar y salir de la mesa");

                __builder.AddComponentParameter(174, "OnAceptar",
                    Microsoft.AspNetCore.Components.EventCallback.Factory.Create(
                        this, (System.Action)(CerrarDialogoValidacionUnidades)));

                __builder.AddComponentParameter(175, "OnCancelar",
                    Microsoft.AspNetCore.Components.EventCallback.Factory.Create(
                        this, (Func<Task>)(AbandonarYSalirDeMesa)));
                __builder.CloseComponent();
            }
            // The cancellation-reason dialog passes the chosen reason as a string to
            // OnMotivoAnulacionSeleccionadoAsync, and cancelling goes to
            // OnCancelarMotivoAnulacionAsync. Nothing here clears _mostrarDialogoMotivoAnulacion.
            if (_mostrarDialogoMotivoAnulacion)
            {
                __builder.OpenComponent<PrivoLor.Components.Layout.DialogMotivoAnulacion>(176);
                __builder.AddComponentParameter(177, "Visible", _mostrarDialogoMotivoAnulacion);
                __builder.AddComponentParameter(178, "OnAceptar",
                    Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this,
                        (Func<string, Task>)(OnMotivoAnulacionSeleccionadoAsync)));
                __builder.AddComponentParameter(179, "OnCancelar",
                    Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this,
                        (Func<Task>)(OnCancelarMotivoAnulacionAsync)));
                __builder.CloseComponent();
            }
            if (mostrarDialogoReservaPedido)
            {
                __builder.OpenComponent<PrivoLor.Components.Layout.DialogConfirmacion>(180);
                __builder.AddComponentParameter(181, "Title", "Confirmar Reserva");
                // If mesaSeleccionada is null, the ?. yields null, and string concatenation treats
                // null as empty. The text then reads "...para hoy: . ¿Deseas..." instead of
                // throwing.
                __builder.AddComponentParameter(182, "ContentText", "Esta mesa tiene una reserva para hoy: " + mesaSeleccionada?.TextoReserva + ". ¿Deseas ocuparla con esta reserva?");
                __builder.AddComponentParameter(183, "ButtonText", "Sí, con reserva");
                __builder.AddComponentParameter(184, "CancelButtonText", "No, abrir libre");
                // Visible is a constant true because the whole block is already gated by
                // mostrarDialogoReservaPedido. Both buttons lead to handlers: ConfirmarReservaMesa
                // occupies the table with the booking, and RechazarReservaMesa opens it free.
                __builder.AddComponentParameter(185, "Visible", true);
                __builder.AddComponentParameter(186, "OnAceptar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (Func<Task>)ConfirmarReservaMesa));
                __builder.AddComponentParameter(187, "OnCancelar", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (Func<Task>)RechazarReservaMesa));
                __builder.CloseComponent();
            }
            // The retry dialog is rendered on every pass, including while a spinner shows. The
            // reference capture stores the instance in DialogReintento only once rendering has
            // completed, so this capture does not fill the field before the first render finishes.
            __builder.OpenComponent<PrivoLor.Components.Layout.DialogReintento>(188);
            __builder.AddComponentReferenceCapture(189, (object __value) => { DialogReintento = (PrivoLor.Components.Layout.DialogReintento)__value; });
            __builder.CloseComponent();
            __builder.AddMarkupContent(190, "\r\n\r\n");
            // Only the table area scrolls: its height is what remains after the total bar, the
            // button bar and the header. The total bar is pinned 70px above the bottom, directly
            // over the 70px button bar. Dark-mode rules recolour the popover, its items, the
            // button bar and served lines, and linea-negativa strikes negative lines through in
            // crimson.
            __builder.AddMarkupContent(191, "<style>\r\n    .mesa-info {\r\n        flex: 0 0 5%;\r\n        display: flex;\r\n        justify-content: space-between;\r\n        align-items: center;\r\n        background-color: #72C02C;\r\n        color: white;\r\n        padding: 8px 16px;\r\n        box-sizing: border-box;\r\n    }\r\n\r\n    .table-container {\r\n        height: calc(100vh - 10vh - 70px - 48px);\r\n        /* viewport - total - botones - cabecera */\r\n        overflow-y: auto;\r\n        box-sizing: border-box;\r\n    }\r\n\r\n    /*  SCROLL */\r\n    .table-container::-webkit-scrollbar {\r\n        width: 8px;\r\n    }\r\n\r\n    .table-container::-webkit-scrollbar-thumb {\r\n        background-color: #888;\r\n        border-radius: 4px;\r\n    }\r\n\r\n    .table-container::-webkit-scrollbar-track {\r\n        background-color: #f1f1f1;\r\n    }\r\n\r\n    .total-container {\r\n        position: fixed;\r\n        bottom: 70px;\r\n        left: 0;\r\n        right: 0;\r\n        height: 10vh;\r\n        background-color: black;\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        font-size: 24px;\r\n        font-weight: bold;\r\n        color: #72C02C;\r\n    }\r\n\r\n    .buttons-container {\r\n        position: fixed;\r\n        bottom: 0;\r\n        left: 0;\r\n        right: 0;\r\n        display: flex;\r\n        justify-content: space-evenly;\r\n        align-items: center;\r\n        background-color: #f5f5f5;\r\n        padding: 12px 8px;\r\n        box-shadow: 0 -2px 5px rgba(0, 0, 0, 0.2);\r\n        z-index: 10;\r\n        height: 70px;\r\n    }\r\n\r\n    .dark-mode .buttons-container {\r\n        background-color: #2a2a2a;\r\n        box-shadow: 0 -2px 5px rgba(255, 255, 255, 0.1);\r\n    }\r\n\r\n    .action-button {\r\n        flex: 1;\r\n        height: 48px;\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        box-sizing: border-box;\r\n        margin: 0 2px;\r\n    }\r\n\r\n    .popover-menu {\r\n        box-shadow: var(--mud-elevation-5);\r\n        border-radius: 4px;\r\n        min-width: 200px;\r\n        padding: 8px;\r\n    }\r\n\r\n    .menu-popover {\r\n        position: absolute;\r\n        bottom: 80px;\r\n        right: 8px;\r\n        border-radius: 8px;\r\n        padding: 12px;\r\n        display: flex;\r\n        flex-direction: column;\r\n        gap: 10px;\r\n        z-index: 999;\r\n        background: white;\r\n        color: #333;\r\n        border: 1px solid #ccc;\r\n        box-shadow: 0 4px 8px rgba(0, 0, 0, 0.2);\r\n    }\r\n\r\n    .dark-mode .menu-popover {\r\n        background: #2a2a2a;\r\n        color: #eee;\r\n        border-color: #444;\r\n    }\r\n\r\n    .dark-mode .menu-item {\r\n        color: #eee;\r\n    }\r\n\r\n    .dark-mode .menu-item:hover {\r\n        background-color: #444 !important;\r\n    }\r\n\r\n    .popover-up {\r\n        bottom: 100%;\r\n        margin-bottom: 10px;\r\n    }\r\n\r\n    .popover-overlay {\r\n        position: fixed;\r\n        inset: 0;\r\n        background: transparent;\r\n        z-index: 998;\r\n    }\r\n\r\n    .btn-popover-trigger {\r\n        border: 2px solid #ccc;\r\n        border-radius: 8px;\r\n    }\r\n\r\n    .menu-item {\r\n        background: none;\r\n        border: none;\r\n        width: 100%;\r\n        padding: 12px;\r\n        font-size: 16px;\r\n        text-align: left;\r\n        cursor: pointer;\r\n        border-bottom: 1px solid #eee;\r\n        transition: background-color 0.2s ease;\r\n    }\r\n\r\n    .menu-item:last-child {\r\n        border-bottom: none;\r\n    }\r\n\r\n    .menu-item:hover {\r\n        background-color: #f1f1f1;\r\n    }\r\n\r\n    .linea-negativa {\r\n        color: crimson;\r\n        font-style: italic;\r\n        text-decoration: line-through;\r\n        opacity: 0.7;\r\n    }\r\n\r\n    .producto-servido {\r\n        background-color: #e6ffe6;\r\n        /* fondo verde muy claro para modo claro */\r\n    }\r\n\r\n    .dark-mode .producto-servido {\r\n        background-color: #264d26;\r\n        /* fondo verde oscuro para modo oscuro */\r\n    }\r\n</style>");
        }

    }
}
