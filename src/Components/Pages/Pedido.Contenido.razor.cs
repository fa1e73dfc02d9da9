/*
 * Builds by hand the render tree for the order screen. The screen has four parts in order: a
 * header with the table number, a grouping toggle and a price-level selector; a table of order
 * lines; a grid of group cards followed by a grid of product cards; and a bottom button bar with a
 * pop-up menu. Every click is bound to a handler on this partial Pedido class. The values read
 * here (pedido, LineaSeleccionada, _mostrarMenu, permissions, preloaded images) decide what
 * appears on each render. The Open and Close calls must stay balanced in the same nested order, or
 * the tree is malformed.
 */
using System;
using System.Linq;
using MudBlazor;
using Maitre7.Shared.Models.Enums;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Helpers;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq.Expressions;

namespace PrivoLor.Components.Pages
{
    public partial class Pedido : BaseComponentWithReintento
    {
        /// <summary>
        /// Called during rendering to emit all page content into the given builder. The sequence
        /// numbers are fixed literals on purpose: Blazor diffs by sequence number, so they must
        /// stay constant for each source position. Computing them or reusing one for a different
        /// element would break diffing. Loops may repeat a number because every iteration emits the
        /// same structure.
        /// </summary>
        private void ConstruirContenidoPedido(RenderTreeBuilder builder)
        {
            // Cabecera de la mesa
            builder.OpenElement(6, "div");
            // Opens the header container, which stays open until the third CloseElement after the
            // price-level block.
            builder.AddAttribute(7, "class", "mesa-info");

            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "mesa-title no-select");
            builder.AddContent(10, "Mesa nro.: ");
            builder.OpenElement(11, "b");
            builder.AddContent(12, MesaNumero);
            builder.CloseElement();
            builder.CloseElement();
            // Whitespace text between the inline spans keeps the same visual spacing a markup
            // template would produce; removing it can change the gap between header items.
            builder.AddMarkupContent(13, "\r\n            ");

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "mesa-detail no-select");
            // Tapping the grouping text calls AlternarAgrupacion; the text shown comes from
            // AgrupaoNo, read at render time.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AlternarAgrupacion));
            builder.AddAttribute(17, "style", "cursor: pointer;");
            builder.OpenElement(18, "b");
            builder.AddContent(19, AgrupaoNo);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n            ");

            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "mesa-detail");
            builder.AddAttribute(23, "style", "color: white; display: flex; align-items: center;");
            builder.OpenElement(24, "div");
            // The relative positioning here is what lets the absolute overlay added below cover
            // exactly the select and nothing else.
            builder.AddAttribute(25, "style", "position: relative; display: inline-block;");

            // The permission is read once for the select's disabled state; the overlay check below
            // asks the service again.
            var puedeCambiarPrecios = EstadoGlobalService.TienePermiso("CambioPrecios");

            builder.OpenElement(26, "select");
            builder.AddAttribute(27, "class", "nivel-select no-select");
            builder.AddAttribute(28, "style", "margin-left: 8px;");
            // The shown option comes from NivelSeleccionado at render time; a user change is only
            // reported through OnSelectNivel, which receives the chosen option value as a string
            // such as "2" or "0".
            builder.AddAttribute(29, "value", NivelSeleccionado);
            builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSelectNivel));
            // Without the CambioPrecios permission the select is disabled, so it cannot be opened
            // or changed.
            builder.AddAttribute(31, "disabled", !puedeCambiarPrecios);
            builder.OpenElement(32, "option");
            builder.AddAttribute(33, "value", "1");
            builder.AddContent(34, "Nivel 1");
            builder.CloseElement();
            builder.AddMarkupContent(35, "\r\n                        ");
            builder.OpenElement(36, "option");
            builder.AddAttribute(37, "value", "2");
            builder.AddContent(38, "Nivel 2");
            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n                        ");
            builder.OpenElement(40, "option");
            builder.AddAttribute(41, "value", "3");
            builder.AddContent(42, "Nivel 3");
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n                        ");
            builder.OpenElement(44, "option");
            builder.AddAttribute(45, "value", "4");
            builder.AddContent(46, "Nivel 4");
            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n                        ");
            builder.OpenElement(48, "option");
            // The manual price option uses value "0" and is placed last, after levels 1 to 4.
            builder.AddAttribute(49, "value", "0");
            builder.AddContent(50, "Pr. Manual");
            builder.CloseElement();
            builder.CloseElement();

            // Browsers do not fire click events on a disabled select, so this transparent layer
            // stretches over it to catch the tap and call MostrarAvisoSinPermiso; without it a tap
            // would do nothing and show no message.
            if (!EstadoGlobalService.TienePermiso("CambioPrecios"))
            {
                // Capa que intercepta el toque cuando no hay permiso
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MostrarAvisoSinPermiso));
                builder.AddAttribute(53, "style", "position: absolute; top: 0; left: 0; right: 0; bottom: 0; cursor: not-allowed;");
                builder.CloseElement();
            }

            // Closes, in order, the relative wrapper div, the price span and the header container
            // opened above.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n\r\n        \r\n        ");

            // Lineas del pedido
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "table-container");
            // The reference is filled in after the element renders, so tableContainerRef is only
            // meaningful once the first render has completed.
            builder.AddElementReferenceCapture(57, value => tableContainerRef = value);
            builder.OpenElement(58, "table");
            builder.AddAttribute(59, "style", "width: 100%;");

            // The column header row is only emitted when the order has lines; an empty order gets
            // a text message after the table instead.
            if (pedido.Any())
            {
                builder.AddMarkupContent(60, "<thead><tr><th style=\"text-align: left;\" class=\"no-select\">Cant.</th>\r\n                            <th style=\"text-align: left;\" class=\"no-select\">Producto</th>\r\n                            <th style=\"text-align: right\" class=\"no-select\">Importe</th></tr></thead>");
            }

            builder.OpenElement(61, "tbody");
            foreach (var producto in pedido)
            {
                // Row classes are joined with literal whitespace, so unset parts just leave blank
                // space, which the class attribute ignores. Example: a selected line waiting for
                // the kitchen gets the whitespace-separated classes producto-seleccionado and
                // producto-pendiente-cocina, and no producto-asociado.
                var claseFila = (producto.PuedeSerAsociado ? "producto-asociado" : "")
                    + "\r\n                                    "
                    + (producto.Linea == LineaSeleccionada ? "producto-seleccionado" : "")
                    + "\r\n                                    "
                    + (producto.EsperaCocina == 1 ? " producto-pendiente-cocina" : "");

                builder.OpenElement(62, "tr");
                // The lambda captures the loop variable, which C# creates fresh on each foreach
                // iteration, so each row selects its own Linea.
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SeleccionarLinea(producto.Linea)));
                builder.AddAttribute(64, "class", claseFila);

                // Looks up the catalog entry by product code; if none matches, the
                // null-conditional yields null, the comparison with "N" is false, and the line
                // renders as an ordinary product.
                var esNota = productos.FirstOrDefault(p => p.Codigo == producto.CodigoProducto)?.Tipo == "N";
                if (esNota)
                {
                    // A note line leaves the quantity cell empty and lets its bold text span the
                    // remaining columns instead of showing an amount.
                    builder.AddMarkupContent(65, "<td></td>");
                    builder.OpenElement(66, "td");
                    builder.AddAttribute(67, "style", "text-align: left; font-weight: bold;font-size:16px;");
                    builder.AddAttribute(68, "colspan", "3");
                    builder.AddAttribute(69, "class", "no-select");
                    builder.AddContent(70, producto.Nombre);
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(71, "td");
                    builder.AddAttribute(72, "style", "text-align: left;font-size:16px;");
                    builder.AddAttribute(73, "class", "no-select");
                    // With Peso equal to 1 the quantity keeps three decimals, so 1.5 shows as
                    // "1.500"; otherwise it is formatted with no decimals, so 2 shows as "2". Both
                    // formats follow the current culture's separators.
                    builder.AddContent(74, producto.Peso == 1
                        ? string.Format("{0:0.000}", producto.Cantidad)
                        : producto.Cantidad.ToString("0"));
                    builder.CloseElement();
                    builder.AddMarkupContent(75, "\r\n                                ");

                    builder.OpenElement(76, "td");
                    builder.AddAttribute(77, "style", "text-align: left;font-size:16px;");
                    builder.AddAttribute(78, "class", "no-select");
                    if (producto.EsperaCocina == 1)
                    {
                        // Lines with EsperaCocina equal to 1 get a pause icon before the name,
                        // matching the pending-kitchen row class set above.
                        builder.AddMarkupContent(79, "<span title=\"Pendiente de enviar a cocina\">⏸\uFE0F </span>");
                    }
                    builder.AddContent(80, producto.Nombre);
                    builder.CloseElement();
                    builder.AddMarkupContent(81, "\r\n                                ");

                    builder.OpenElement(82, "td");
                    builder.AddAttribute(83, "style", "text-align: right; font-size:16px;");
                    builder.AddAttribute(84, "class", "no-select");
                    // The line amount is shown only to users with the VerSubtotalesTelecomanda
                    // permission and only for lines where PuedeSerAsociado is false; every other
                    // case gets the gray placeholder.
                    if (EstadoGlobalService.TienePermiso("VerSubtotalesTelecomanda") && !producto.PuedeSerAsociado)
                    {
                        builder.AddContent(85, string.Format("{0:0.00}", producto.ImporteLinea));
                    }
                    else
                    {
                        builder.AddMarkupContent(86, "<span style=\"color: gray;\">--.--</span>");
                    }
                    builder.CloseElement();
                }

                // Closes the row; the next two closes end tbody and table, and the container
                // closes only after the empty-order message.
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            if (!pedido.Any())
            {
                // Placed after the table but inside the scroll container, so the message takes the
                // table's place when there are no lines.
                builder.AddMarkupContent(87, "<div style=\"text-align: center; padding: 16px; color: #666;\" class=\"no-select\">\r\n                    No hay productos en el pedido.\r\n                </div>");
            }

            builder.CloseElement();
            builder.AddMarkupContent(88, "\r\n\r\n\r\n\r\n        \r\n        ");

            // Grupos y productos
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "grupos-container");
            // The captured reference to the groups and products scroll area is stored in
            // productosScrollContainer after rendering.
            builder.AddElementReferenceCapture(91, value => productosScrollContainer = value);

            builder.OpenElement(92, "div");
            // The groups grid is always built; only this wrapper's class from
            // GetGrupoVisibilityClass changes, so showing or hiding groups does not rebuild the
            // cards.
            builder.AddAttribute(93, "class", GetGrupoVisibilityClass());
            builder.OpenComponent<MudGrid>(94);
            builder.AddComponentParameter(95, "Spacing", 0);
            builder.AddComponentParameter(96, "Justify", Justify.Center);
            // The ChildContent fragment runs when MudGrid renders its content, not at this call,
            // so group data is read at that moment.
            builder.AddComponentParameter(97, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                // A null group list, or one with no entry whose GrupoMayor is 0, shows the
                // no-groups text. If such groups exist but none is visible today, the grid is left
                // empty with no message.
                if (grupos != null && grupos.Any(g => g.GrupoMayor == 0d))
                {
                    // The day filter runs before Take, so an unregistered app shows up to 4 of the
                    // groups that are visible today; a registered app takes int.MaxValue, which in
                    // practice means every matching group.
                    var gruposVisibles = grupos
                        .Where(g => g.GrupoMayor == 0d && EsVisibleHoy(g.OculDias))
                        .Take(EstadoGlobalService.AppRegistrada ? int.MaxValue : 4);

                    foreach (var grupo in gruposVisibles)
                    {
                        gridBuilder.OpenComponent<MudItem>(98);
                        gridBuilder.AddComponentParameter(99, "xs", 3);
                        gridBuilder.AddComponentParameter(100, "ChildContent", (RenderFragment)(itemBuilder =>
                        {
                            itemBuilder.OpenComponent<MudCard>(101);
                            itemBuilder.AddComponentParameter(102, "Class", "grupo-card");
                            itemBuilder.AddComponentParameter(103, "Outlined", true);
                            // The click handler awaits SelectGrupo with this card's group code;
                            // grupo is captured per foreach iteration, so each card opens its own
                            // group.
                            itemBuilder.AddComponentParameter(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () => await SelectGrupo(grupo.Grupo)));
                            // The card background comes from the same preloaded group image
                            // dictionary that feeds the img element below, keyed by group code.
                            itemBuilder.AddComponentParameter(105, "style", this.GetBackgroundStyle<double>(grupo.Grupo, EstadoGlobalService.ImagenesGruposPrecargadas));
                            itemBuilder.AddComponentParameter(106, "ChildContent", (RenderFragment)(cardBuilder =>
                            {
                                cardBuilder.OpenElement(107, "div");
                                cardBuilder.AddAttribute(108, "class", "imagen-container");

                                // An img is only emitted when the dictionary has a non-blank entry
                                // for the group that does not start with "color:"; a "color:"
                                // value never becomes an image source.
                                if (EstadoGlobalService.ImagenesGruposPrecargadas.TryGetValue(grupo.Grupo, out var imagenGrupo)
                                    && !string.IsNullOrWhiteSpace(imagenGrupo)
                                    && !imagenGrupo.StartsWith("color:"))
                                {
                                    cardBuilder.OpenElement(109, "img");
                                    cardBuilder.AddAttribute(110, "class", "grupo-imagen");
                                    cardBuilder.AddAttribute(111, "src", imagenGrupo);
                                    cardBuilder.AddAttribute(112, "alt", grupo.Nombre);
                                    // When the browser finishes loading the image, ImagenCargada
                                    // is called with the group code and the imagenesGruposCargadas
                                    // collection.
                                    cardBuilder.AddAttribute(113, "onload", new Action(() => this.ImagenCargada<double>(grupo.Grupo, imagenesGruposCargadas)));
                                    cardBuilder.CloseElement();
                                }

                                cardBuilder.OpenElement(114, "div");
                                cardBuilder.AddAttribute(115, "class", "texto-overlay no-select");
                                cardBuilder.OpenElement(116, "div");
                                cardBuilder.AddAttribute(117, "class", "texto-nombre");
                                cardBuilder.AddAttribute(118, "style", $"font-size:{TamanoLetra}px");
                                // Uses the button label when it has visible text; otherwise the
                                // group name, so a blank Boton never leaves an empty card.
                                cardBuilder.AddContent(119, !string.IsNullOrWhiteSpace(grupo.Boton) ? grupo.Boton : grupo.Nombre);
                                cardBuilder.CloseElement();
                                cardBuilder.CloseElement();
                                cardBuilder.CloseElement();
                            }));
                            itemBuilder.CloseComponent();
                        }));
                        gridBuilder.CloseComponent();
                    }
                }
                else
                {
                    gridBuilder.AddMarkupContent(120, "<p>No hay grupos disponibles.</p>");
                }
            }));
            builder.CloseComponent();
            // Closes the wrapper that carries the visibility class; the products grid that follows
            // sits directly inside grupos-container.
            builder.CloseElement();
            builder.AddMarkupContent(121, "\r\n\r\n            ");

            builder.OpenComponent<MudGrid>(122);
            builder.AddComponentParameter(123, "Spacing", 0);
            builder.AddComponentParameter(124, "Justify", Justify.Center);
            builder.AddComponentParameter(125, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                // ProductosAMostrar is read again by each check and by the loop, so it is
                // evaluated at every use during this render.
                if (ProductosAMostrar.Any())
                {
                    foreach (var producto in ProductosAMostrar)
                    {
                        gridBuilder.OpenComponent<MudItem>(126);
                        gridBuilder.AddComponentParameter(127, "xs", 3);
                        gridBuilder.AddComponentParameter(128, "ChildContent", (RenderFragment)(itemBuilder =>
                        {
                            itemBuilder.OpenComponent<MudCard>(129);
                            itemBuilder.AddComponentParameter(130, "Class", "producto-card no-select");
                            itemBuilder.AddComponentParameter(131, "Outlined", true);
                            // Each product card gets a DOM id built from its code, for example
                            // "prod-" followed by the code text, so cards can be found in the page
                            // by id.
                            itemBuilder.AddComponentParameter(132, "id", $"prod-{producto.Codigo}");
                            // A tap hands the product code to ProcesarTapProducto; producto is
                            // captured per iteration, so each card reports its own code.
                            itemBuilder.AddComponentParameter(133, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ProcesarTapProducto(producto.Codigo)));
                            itemBuilder.AddComponentParameter(134, "style", this.GetBackgroundStyle<double>(producto.Codigo, EstadoGlobalService.ImagenesProductosPrecargadas));
                            itemBuilder.AddComponentParameter(135, "ChildContent", (RenderFragment)(cardBuilder =>
                            {
                                cardBuilder.OpenElement(136, "div");
                                cardBuilder.AddAttribute(137, "class", "imagen-container");

                                // Same rule as for groups: only a non-blank entry not starting
                                // with "color:" becomes an img, here looked up in the product
                                // image dictionary.
                                if (EstadoGlobalService.ImagenesProductosPrecargadas.TryGetValue(producto.Codigo, out var imagenProducto)
                                    && !string.IsNullOrWhiteSpace(imagenProducto)
                                    && !imagenProducto.StartsWith("color:"))
                                {
                                    cardBuilder.OpenElement(138, "img");
                                    cardBuilder.AddAttribute(139, "class", "producto-imagen");
                                    cardBuilder.AddAttribute(140, "src", imagenProducto);
                                    cardBuilder.AddAttribute(141, "alt", producto.Nombre);
                                    // Image load completion calls ImagenCargada with the product
                                    // code and the imagenesProductosCargadas collection.
                                    cardBuilder.AddAttribute(142, "onload", new Action(() => this.ImagenCargada<double>(producto.Codigo, imagenesProductosCargadas)));
                                    cardBuilder.CloseElement();
                                }

                                cardBuilder.OpenElement(143, "div");
                                cardBuilder.AddAttribute(144, "class", "texto-overlay no-select");
                                cardBuilder.OpenElement(145, "div");
                                cardBuilder.AddAttribute(146, "class", "texto-nombre");
                                cardBuilder.AddAttribute(147, "style", $"font-size:{TamanoLetra}px");
                                cardBuilder.AddContent(148, !string.IsNullOrWhiteSpace(producto.Boton) ? producto.Boton : producto.Nombre);
                                cardBuilder.CloseElement();
                                cardBuilder.CloseElement();
                                cardBuilder.CloseElement();
                            }));
                            itemBuilder.CloseComponent();
                        }));
                        gridBuilder.CloseComponent();
                    }

                    // The lock notice follows the product cards whenever the app is unregistered
                    // and notes are not being shown.
                    if (!EstadoGlobalService.AppRegistrada && !mostrandoNotas)
                    {
                        gridBuilder.AddMarkupContent(149, "<p class=\"text-center text-warning mt-2\">🔒 Solo se muestran los primeros 4 grupos con los primeros 4 productos por grupo.</p>");
                    }
                }
                else if (!ProductosAMostrar.Any() && !MostrarGrupos && !mostrandoNotas)
                {
                    gridBuilder.AddMarkupContent(150, "<p class=\"text-center text-muted mt-2\">No hay productos disponibles.</p>");
                }
            }));
            builder.CloseComponent();
            // Closes grupos-container, which holds both the groups wrapper and the products grid.
            builder.CloseElement();
            builder.AddMarkupContent(151, "\r\n\r\n\r\n        \r\n        ");

            // Botonera inferior
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "buttons-container");

            builder.OpenElement(154, "button");
            builder.AddAttribute(155, "class", "btn-app btn-app-primary action-button");
            builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Accept));
            // The accept button stays disabled while PuedeAceptar is false; cancel and the groups
            // button below have no such condition.
            builder.AddAttribute(157, "disabled", !PuedeAceptar);
            builder.AddMarkupContent(158, "✔");
            builder.CloseElement();
            builder.AddMarkupContent(159, "\r\n            ");

            builder.OpenElement(160, "button");
            builder.AddAttribute(161, "class", "btn-app btn-app-secondary action-button");
            builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddMarkupContent(163, "✖");
            builder.CloseElement();
            builder.AddMarkupContent(164, "\r\n            ");

            builder.OpenElement(165, "button");
            builder.AddAttribute(166, "class", "btn-app btn-app-warning action-button");
            builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VolverGrupos));
            builder.AddContent(168, "Grupos");
            builder.CloseElement();
            builder.AddMarkupContent(169, "\r\n            ");

            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "popover-container");
            builder.OpenElement(172, "button");
            builder.AddAttribute(173, "class", "btn-app btn-popover-trigger");
            builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
            builder.AddMarkupContent(175, "\r\n                    ☰\r\n                ");
            builder.CloseElement();

            // The pop-up menu is only in the tree while _mostrarMenu is true; the trigger button
            // above calls ToggleMenu.
            if (_mostrarMenu)
            {
                builder.OpenElement(176, "div");
                builder.AddAttribute(177, "class", "popover-menu popover-up");

                if (mostrarOpcionReemplazar)
                {
                    builder.OpenElement(178, "button");
                    builder.AddAttribute(179, "class", "menu-item");
                    builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirDialogoReemplazo));
                    builder.AddMarkupContent(181, "🔁 Reemplazar");
                    builder.CloseElement();
                }

                // In the Mantenerlas_Aparte kitchen print mode the menu offers course buttons that
                // call AplicarOrden with 1 to 6; the move buttons further down use the opposite
                // condition, so exactly one of the two sets appears.
                if (EstadoGlobalService.Configuracion.ObtenerModoImpresionCocina() == (int)ModoImpresionCocinaTablet.Mantenerlas_Aparte)
                {
                    builder.OpenElement(182, "button");
                    builder.AddAttribute(183, "class", "menu-item");
                    builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AplicarOrden(1)));
                    builder.AddMarkupContent(185, "🥤 Bebidas");
                    builder.CloseElement();
                    builder.AddMarkupContent(186, "\r\n                            ");

                    builder.OpenElement(187, "button");
                    builder.AddAttribute(188, "class", "menu-item");
                    builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AplicarOrden(2)));
                    builder.AddMarkupContent(190, "🍤 Entrantes");
                    builder.CloseElement();
                    builder.AddMarkupContent(191, "\r\n                            ");

                    builder.OpenElement(192, "button");
                    builder.AddAttribute(193, "class", "menu-item");
                    builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AplicarOrden(3)));
                    builder.AddMarkupContent(195, "🍽\uFE0F Primer plato");
                    builder.CloseElement();
                    builder.AddMarkupContent(196, "\r\n                            ");

                    builder.OpenElement(197, "button");
                    builder.AddAttribute(198, "class", "menu-item");
                    builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AplicarOrden(4)));
                    builder.AddMarkupContent(200, "🥩 Segundo plato");
                    builder.CloseElement();
                    builder.AddMarkupContent(201, "\r\n                            ");

                    builder.OpenElement(202, "button");
                    builder.AddAttribute(203, "class", "menu-item");
                    builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AplicarOrden(5)));
                    builder.AddMarkupContent(205, "🍲 Tercer plato");
                    builder.CloseElement();
                    builder.AddMarkupContent(206, "\r\n                            ");

                    builder.OpenElement(207, "button");
                    builder.AddAttribute(208, "class", "menu-item");
                    builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AplicarOrden(6)));
                    builder.AddMarkupContent(210, "🍰 Postres");
                    builder.CloseElement();
                }

                builder.OpenElement(211, "button");
                builder.AddAttribute(212, "class", "menu-item");
                builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IncrementarCantidad));
                // A LineaSeleccionada of -1 means no line is selected, which disables the actions
                // that work on a single line.
                builder.AddAttribute(214, "disabled", LineaSeleccionada == -1);
                builder.AddMarkupContent(215, "➕ Incrementar");
                builder.CloseElement();

                // Price changes for a line follow the same CambioPrecios permission as the
                // price-level selector; without it the entry is not rendered at all.
                if (EstadoGlobalService.TienePermiso("CambioPrecios"))
                {
                    builder.OpenElement(216, "button");
                    builder.AddAttribute(217, "class", "menu-item");
                    builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CambiarPrecioLinea));
                    builder.AddAttribute(219, "disabled", LineaSeleccionada == -1);
                    builder.AddMarkupContent(220, "💲 Cambiar PVP");
                    builder.CloseElement();
                }

                builder.OpenElement(221, "button");
                builder.AddAttribute(222, "class", "menu-item");
                builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EliminarProducto));
                builder.AddAttribute(224, "disabled", LineaSeleccionada == -1);
                builder.AddMarkupContent(225, "🗑 Eliminar");
                builder.CloseElement();

                if (EstadoGlobalService.Configuracion.ObtenerModoImpresionCocina() != (int)ModoImpresionCocinaTablet.Mantenerlas_Aparte)
                {
                    builder.OpenElement(226, "button");
                    builder.AddAttribute(227, "class", "menu-item");
                    builder.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MoverLineaArriba));
                    // Moving up is disabled for the first line and when nothing is selected: with
                    // LineaSeleccionada at 1 or -1 the test is true, with 2 it is false.
                    builder.AddAttribute(229, "disabled", LineaSeleccionada <= 1);
                    builder.AddMarkupContent(230, "⬆ Subir");
                    builder.CloseElement();
                    builder.AddMarkupContent(231, "\r\n                            ");

                    builder.OpenElement(232, "button");
                    builder.AddAttribute(233, "class", "menu-item");
                    builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MoverLineaAbajo));
                    builder.AddAttribute(235, "disabled", LineaSeleccionada == -1 || LineaSeleccionada >= pedido.Count);
                    builder.AddMarkupContent(236, "⬇ Bajar");
                    builder.CloseElement();
                }

                // If no line matches the selection, the null-conditional makes this false, so the
                // button shows the No Enviar label.
                var lineaEnEspera = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada)?.EsperaCocina == 1;

                builder.OpenElement(237, "button");
                builder.AddAttribute(238, "class", "menu-item");
                builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarcarEnviaroNoCocina));
                builder.AddAttribute(240, "disabled", LineaSeleccionada == -1);
                // The label offers the opposite of the line's current state, and both states call
                // MarcarEnviaroNoCocina.
                builder.AddContent(241, lineaEnEspera ? "▶\uFE0F Enviar" : "⏸\uFE0F No Enviar");
                builder.CloseElement();

                builder.CloseElement();
            }

            // Closes the popover container and then the bottom button bar, ending the content this
            // method opened.
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
