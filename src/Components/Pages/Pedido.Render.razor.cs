/*
 * Renders the order page for a table and every modal it can open, all driven by boolean fields of
 * the Pedido component. Each render first chooses between a loading spinner and a MudPaper whose
 * body comes from ConstruirContenidoPedido. It then walks a fixed list of flags and emits one
 * dialog component for each flag that is raised, wiring that dialog's callbacks to handler methods
 * of this class. Nothing here lowers a flag, so a dialog stays in the tree until a handler changes
 * its flag and the page renders again. A retry dialog is always emitted and captured into
 * DialogReintento, and a style block that lays out the full-screen page closes the markup.
 */
using Maitre7Shared.Models.DTOs;
using PrivoLor.Helpers;
using Microsoft.AspNetCore.Components;
using System.Linq;

namespace PrivoLor.Components.Pages;

public partial class Pedido : BaseComponentWithReintento
{
    /// <summary>
    /// Builds the whole page on every render: first the spinner or the order page, then each dialog
    /// whose flag is set, and last the retry dialog. Dialogs come after the page so they sit later
    /// in the markup. Several flags can be true at once, and each such dialog is then rendered in
    /// the order listed here.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // While isLoading is true the order page is not built, but any dialog whose flag is set is
        // still rendered below, together with the retry dialog.
        if (isLoading)
        {
            // The spinner takes the place of the whole order page. The MudPaper below is absent
            // from the tree until isLoading turns false, so its child components are created anew
            // at that point.
            __builder.OpenComponent<global::PrivoLor.Components.Layout.LoadingSpinner>(0);
            // Texto is a fixed literal, so every loading phase of this page shows the same message
            // whatever is being loaded.
            __builder.AddComponentParameter(1, "Texto", (object)"Cargando ...");
            // The spinner is closed before the chain of flag checks below, so the dialogs are its
            // siblings rather than its children and can render during loading.
            __builder.CloseComponent();
        }
        else
        {
            // The two branches use different sequence numbers, 0 and 2. The Blazor diff therefore
            // treats spinner and page as distinct frames and swaps one for the other rather than
            // trying to update one into the other.
            __builder.OpenComponent<global::MudBlazor.MudPaper>(2);
            // Elevation 0 gives a flat surface, and the .layout-container.mud-paper-root rule in
            // the style block also strips MudPaper's padding, radius and shadow.
            __builder.AddComponentParameter(3, "Elevation", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(0));
            // This class connects the paper to the full-width, full-height flex column defined in
            // the style block at the end of this method, so renaming it here needs the same change
            // there.
            __builder.AddComponentParameter(4, "Class", (object)"layout-container");
            // The page body comes from ConstruirContenidoPedido and is passed as MudPaper's child
            // content.
            __builder.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)ConstruirContenidoPedido);
            // Closing the paper ends the page content. Each block that follows is a sibling of the
            // paper and is not nested inside the flex column that the layout-container rules
            // define.
            __builder.CloseComponent();
        }
        // The dialog blocks from here on are independent. Their flags are not mutually exclusive
        // and nothing in this method lowers one, so a handler that raises a second flag without
        // lowering the first leaves both dialogs in the tree.
        if (_mostrarSeleccionCliente)
        {
            // Each dialog block keeps its own fixed run of sequence numbers. The diff can then
            // match an open dialog to the same component instance across renders, and the dialog
            // keeps its internal state while its flag stays raised.
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogClientes>(242);
            // Visible is a constant true here. Whether this dialog is shown depends entirely on
            // whether this block runs, not on the parameter.
            __builder.AddComponentParameter(243, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // Copies EstadoGlobalService.Clientes into a new list on every render while this
            // dialog is open. The dialog therefore never holds the shared collection itself.
            // Enumerable.ToList throws if Clientes is null.
            __builder.AddComponentParameter(244, "Clientes", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.List<global::Maitre7Shared.Models.DTOs.ClienteDTO>>(Enumerable.ToList<ClienteDTO>(EstadoGlobalService.Clientes)));
            // Cancelling runs the async CerrarSeleccionCliente. An EventCallback created with this
            // page as receiver re-renders the page after the handler's task completes, so a flag
            // lowered in the handler takes effect at that point.
            __builder.AddComponentParameter(245, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(CerrarSeleccionCliente))));
            // The selected customer arrives as a double code, not as a ClienteDTO.
            __builder.AddComponentParameter(246, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<double>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<double>(this, new global::System.Func<double, global::System.Threading.Tasks.Task>(AsignarClienteSeleccionado))));
            // Because Clientes is copied on every render, the dialog receives a new list reference
            // each time this page renders while it is open, and any change to the shared
            // collection shows up on the next render.
            __builder.CloseComponent();
        }
        // The delete confirmation reads tituloDialogo, textoDialogo and textoBotonAceptar at
        // render time. Whatever those fields hold while the flag is raised is what the dialog
        // shows, and changing them while it is open changes its text on the next render.
        if (_mostrarDialogoEliminar)
        {
            // DialogConfirmacion serves six prompts in this method. Each use has its own flag and
            // sequence numbers, so two of them can be open at once as separate instances.
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogConfirmacion>(247);
            __builder.AddComponentParameter(248, "Title", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(tituloDialogo));
            __builder.AddComponentParameter(249, "ContentText", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(textoDialogo));
            __builder.AddComponentParameter(250, "ButtonText", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(textoBotonAceptar));
            __builder.AddComponentParameter(251, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // The accept callback carries no argument. ConfirmarEliminacionProducto therefore has
            // to learn which product to remove from state this component recorded before raising
            // the flag.
            __builder.AddComponentParameter(252, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(ConfirmarEliminacionProducto))));
            // Closing the delete confirmation is synchronous. Deleting goes through the async
            // ConfirmarEliminacionProducto.
            __builder.AddComponentParameter(253, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Action(CerrarConfirmacionEliminar))));
            __builder.CloseComponent();
        }
        // The subgroup picker receives subgruposActuales by reference, so any change made to that
        // list before the next render appears in the dialog.
        if (_mostrarDialogoSubgrupos)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogSubgrupos>(254);
            __builder.AddComponentParameter(255, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(256, "SubGrupos", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.List<global::Maitre7Shared.Models.DTOs.GrupoDTO>>(subgruposActuales));
            // The chosen subgroup is reported as an int identifier.
            __builder.AddComponentParameter(257, "OnSubgrupoSeleccionado", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<int>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, new global::System.Func<int, global::System.Threading.Tasks.Task>(SubgrupoSeleccionado))));
            // Closing the subgroup picker is a synchronous Action, but because it is wrapped in an
            // EventCallback the page still re-renders right after it returns.
            __builder.AddComponentParameter(258, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Action(CerrarDialogoSubgrupos))));
            __builder.CloseComponent();
        }
        // The menu dialog takes its whole configuration from fields of this page: product and menu
        // codes, display name, product limit, link mode, edit state and line, and the chosen size
        // with its price. All of them are read on every render while the flag is raised.
        if (mostrarDialogoMenu)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogMenu>(259);
            // Visible is bound to the flag itself, and inside this branch the flag is always true.
            __builder.AddComponentParameter(260, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(mostrarDialogoMenu));
            __builder.AddComponentParameter(261, "CodigoProducto", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Double>(codigoProductoSeleccionado));
            __builder.AddComponentParameter(262, "NombreMenu", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(nombreMenuSeleccionado));
            __builder.AddComponentParameter(263, "CodigoMenu", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Double>(codigoMenuSeleccionado));
            __builder.AddComponentParameter(264, "MaximoProductos", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Int32>(maximoProductosSeleccionados));
            __builder.AddComponentParameter(265, "Enlazar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(enlazarSeleccionado));
            // Editing and the OnProductosSeleccionados handler below both depend on editandoMenu.
            // The dialog and the handler therefore always agree on whether an existing line is
            // being replaced.
            __builder.AddComponentParameter(266, "Editing", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(editandoMenu));
            // Linea is passed in both modes. When editandoMenu is false, the dialog still receives
            // whatever lineaSeleccionadaMenu last held.
            __builder.AddComponentParameter(267, "Linea", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Int32>(lineaSeleccionadaMenu));
            // The size string and its price travel as a pair. A menu opened without a size choice
            // gets whatever values these two fields hold at that moment.
            __builder.AddComponentParameter(268, "TamanoSeleccionado", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(tamanoSeleccionadoMenu));
            __builder.AddComponentParameter(269, "PrecioTamanoSeleccionado", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Double>(precioTamanoSeleccionadoMenu));
            // Two handlers share one parameter here. When editandoMenu is true, the chosen
            // products replace an existing menu line (Linea). Otherwise they are added as a new
            // menu. The cast on the first branch gives both branches one delegate type, which the
            // conditional operator needs. This is a plain Func, not an EventCallback, so calling
            // it does not re-render this page by itself.
            __builder.AddComponentParameter(270, "OnProductosSeleccionados", (object)(editandoMenu ? (Func<(double CodigoProducto, string NombreMenu, int CantidadMenu, List<MenuDTO> productos, string TamanoSeleccionado, double PrecioTamano), Task>)ReemplazarComponenteMenu : AgregarProductosSeleccionadosDelMenu));
            // A plain Func, not an EventCallback. The menu dialog awaits the returned string,
            // which may be null, so the text keyboard has to resolve the task whether it is
            // accepted or cancelled.
            __builder.AddComponentParameter(271, "OnSolicitarNombre", (object)new global::System.Func<global::System.String, global::System.Threading.Tasks.Task<string?>>(AbrirTecladoTexto));
            // ModoAgrupa comes from the string field AgrupaoNo, so the dialog receives the mode as
            // text and not as a bool.
            __builder.AddComponentParameter(272, "ModoAgrupa", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(AgrupaoNo));
            // Unlike the two plain Func parameters above, cancel is wrapped in an EventCallback,
            // so this page re-renders after CerrarDialogoMenu returns.
            __builder.AddComponentParameter(273, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Action(CerrarDialogoMenu))));
            __builder.CloseComponent();
        }
        // _opcionesTamanos is read at render time, so it has to be filled before
        // _mostrarDialogoTamanos is raised. An empty list gives the dialog no sizes to offer.
        if (_mostrarDialogoTamanos)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogTamaños>(274);
            __builder.AddComponentParameter(275, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(276, "OpcionesTamanos", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.List<global::System.String>>(_opcionesTamanos));
            // The size arrives as one of the strings in _opcionesTamanos. Cancelling is async, so
            // it can undo state that was set up before the dialog opened.
            __builder.AddComponentParameter(277, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, new global::System.Func<string, global::System.Threading.Tasks.Task>(ConfirmarTamanoSeleccionado))));
            __builder.AddComponentParameter(278, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(CancelarTamano))));
            __builder.CloseComponent();
        }
        // One text keyboard serves several purposes, switched by _modoTexto. Every parameter below
        // is recomputed from that field on each render, so changing the mode while the dialog is
        // open changes its limit, texts and empty-input rule together.
        if (_mostrarDialogoTexto)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogTecladoTexto>(279);
            __builder.AddComponentParameter(280, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // Any _modoTexto value other than "producto" gets the label settings: a 10-character
            // limit, the label title and the label placeholder. "producto" allows 30 characters.
            __builder.AddComponentParameter(281, "MaxLength", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Int32>(_modoTexto == "producto" ? 30 : 10));
            // Worked example: with _modoTexto set to "producto", Titulo and Placeholder are both
            // "Nombre del producto" and MaxLength is 30. With "etiqueta", they become "Ingrese la
            // etiqueta" and "Etiqueta de la mesa", MaxLength is 10, and PermitirVacio below is
            // true.
            __builder.AddComponentParameter(282, "Titulo", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(_modoTexto == "producto" ? "Nombre del producto" : "Ingrese la etiqueta"));
            __builder.AddComponentParameter(283, "Placeholder", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(_modoTexto == "producto" ? "Nombre del producto" : "Etiqueta de la mesa"));
            // An empty entry is accepted only when _modoTexto is exactly "etiqueta". An empty
            // value can then clear the label, while a product name must not be empty. Any other
            // mode refuses empty input even though it shows the label texts.
            __builder.AddComponentParameter(284, "PermitirVacio", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(_modoTexto == "etiqueta"));
            // Every mode ends in the same accept handler, and the callback carries only the
            // entered string. ProcesarTextoIngresado therefore has to read _modoTexto itself to
            // know what the text is for.
            __builder.AddComponentParameter(285, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.String>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.String>(this, new global::System.Func<string, global::System.Threading.Tasks.Task>(ProcesarTextoIngresado))));
            // Cancel is a synchronous Action wrapped in an EventCallback, so the page re-renders
            // as soon as CancelarDialogoTecladoTexto returns.
            __builder.AddComponentParameter(286, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Action(CancelarDialogoTecladoTexto))));
            __builder.CloseComponent();
        }
        // The general keypad takes its title from tituloTecladoNumerico, so one instance serves
        // several kinds of number entry. What the entered number means has to be tracked by state
        // set together with mostrarTecladoNumerico.
        if (mostrarTecladoNumerico)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.TecladoNumerico>(287);
            __builder.AddComponentParameter(288, "Titulo", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(tituloTecladoNumerico));
            // The entered value arrives as a nullable double, so the accept handler has to cope
            // with a null entry. Cancel goes through its own handler.
            __builder.AddComponentParameter(289, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Nullable<double>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Nullable<System.Double>>(this, new global::System.Func<double?, global::System.Threading.Tasks.Task>(AceptarTecladoNumerico))));
            // The cancel handler is async, and the EventCallback re-renders the page only after
            // its task completes.
            __builder.AddComponentParameter(290, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(CancelarTecladoNumerico))));
            __builder.CloseComponent();
        }
        // The send confirmation has fixed texts. Only the flag and the two async handlers vary:
        // accepting goes to AceptarEnvioPedido and refusing goes to CancelarEnvioPedido.
        if (mostrarDialogoConfirmarEnvio)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogConfirmacion>(291);
            __builder.AddComponentParameter(292, "Title", (object)"Confirmar envío del pedido");
            __builder.AddComponentParameter(293, "ContentText", (object)"¿Deseas enviar el pedido a cocina?");
            __builder.AddComponentParameter(294, "ButtonText", (object)"Enviar");
            // Visible repeats the flag that already guards this block, so it is always true here.
            __builder.AddComponentParameter(295, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(mostrarDialogoConfirmarEnvio));
            __builder.AddComponentParameter(296, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(AceptarEnvioPedido))));
            __builder.AddComponentParameter(297, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(CancelarEnvioPedido))));
            __builder.CloseComponent();
        }
        // The diner count uses the same numeric keypad component as mostrarTecladoNumerico, but
        // with its own flag, fixed title and handlers. If both flags are set, two keypads render.
        if (mostrarTecladoComensales)
        {
            // Sequence 298 differs from the other keypad's 287. If both flags are raised, the two
            // keypads are separate component instances, each with its own input state.
            __builder.OpenComponent<global::PrivoLor.Components.Layout.TecladoNumerico>(298);
            __builder.AddComponentParameter(299, "Titulo", (object)"Número de comensales");
            // The keypad reports a double?, so a diner count such as 4 arrives as 4.0. A
            // fractional value or a null has to be dealt with inside ConfirmarComensales.
            __builder.AddComponentParameter(300, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Nullable<double>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Nullable<System.Double>>(this, new global::System.Func<double?, global::System.Threading.Tasks.Task>(ConfirmarComensales))));
            __builder.AddComponentParameter(301, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(CancelarComensales))));
            __builder.CloseComponent();
        }
        // The product picker shows listaProductos and returns the chosen ProductoDTO object
        // itself, not a code, to SeleccionarProducto.
        if (mostrarDialogoProductos)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogProductos>(302);
            __builder.AddComponentParameter(303, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(304, "Productos", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.List<global::Maitre7Shared.Models.DTOs.ProductoDTO>>(listaProductos));
            __builder.AddComponentParameter(305, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Maitre7Shared.Models.DTOs.ProductoDTO>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Maitre7Shared.Models.DTOs.ProductoDTO>(this, new global::System.Func<global::Maitre7Shared.Models.DTOs.ProductoDTO, global::System.Threading.Tasks.Task>(SeleccionarProducto))));
            __builder.AddComponentParameter(306, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(CerrarDialogoProductos))));
            __builder.CloseComponent();
        }
        // UltimoPedido is passed by reference. If the dialog edits that list in place,
        // ultimoPedido on this page changes as well, and so does what the cancel-order lines
        // dialog shows.
        if (mostrarDialogoUltimoPedido)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogUltimoPedido>(307);
            __builder.AddComponentParameter(308, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(309, "UltimoPedido", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.List<global::Maitre7Shared.Models.DTOs.PedidoDTO>>(ultimoPedido));
            // Accepting passes the chosen lines from the last order to AgregarUltimoPedido.
            __builder.AddComponentParameter(310, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Collections.Generic.List<global::Maitre7Shared.Models.DTOs.PedidoDTO>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Collections.Generic.List<global::Maitre7Shared.Models.DTOs.PedidoDTO>>(this, new global::System.Func<List<PedidoDTO>, global::System.Threading.Tasks.Task>(AgregarUltimoPedido))));
            __builder.AddComponentParameter(311, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Action(CerrarDialogoUltimoPedido))));
            __builder.CloseComponent();
        }
        // The void dialog uses its own sequence run from 312 to 317, so it stays a separate
        // instance from the last-order dialog even when both flags are raised and both read
        // ultimoPedido.
        if (mostrarDialogoAnularPedido)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogAnularPedido>(312);
            __builder.AddComponentParameter(313, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // Both this dialog and the last-order dialog read the same ultimoPedido list. Whatever
            // loads it before opening one of them is also what the other one shows.
            __builder.AddComponentParameter(314, "UltimoPedido", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.List<global::Maitre7Shared.Models.DTOs.PedidoDTO>>(ultimoPedido));
            // The lines picked for cancellation go to AgregarLineasAnulacion.
            __builder.AddComponentParameter(315, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::System.Collections.Generic.List<global::Maitre7Shared.Models.DTOs.PedidoDTO>>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::System.Collections.Generic.List<global::Maitre7Shared.Models.DTOs.PedidoDTO>>(this, new global::System.Func<List<PedidoDTO>, global::System.Threading.Tasks.Task>(AgregarLineasAnulacion))));
            __builder.AddComponentParameter(316, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Action(CerrarDialogoAnularPedido))));
            // The cancel dialog also needs the table number, which the last-order dialog does not
            // receive.
            __builder.AddComponentParameter(317, "NumeroMesa", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Int32>(MesaNumero));
            __builder.CloseComponent();
        }
        // Unlike the send confirmation, the cancel-order prompt has a fixed title but takes its
        // body and button texts from fields, so the same action can be worded differently
        // depending on how the prompt was opened.
        if (mostrarDialogoCancelarPedido)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogConfirmacion>(318);
            __builder.AddComponentParameter(319, "Title", (object)"Cancelar pedido");
            __builder.AddComponentParameter(320, "ContentText", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(textoDialogoCancelar));
            __builder.AddComponentParameter(321, "ButtonText", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(textoBotonCancelar));
            __builder.AddComponentParameter(322, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // textoDialogoCancelar and textoBotonCancelar are set elsewhere before this flag is
            // raised.
            __builder.AddComponentParameter(323, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(CancelarPedidoConfirmado))));
            // Refusing only runs the synchronous CerrarDialogoCancelarPedido. The async
            // CancelarPedidoConfirmado runs only when the user accepts.
            __builder.AddComponentParameter(324, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Action(CerrarDialogoCancelarPedido))));
            __builder.CloseComponent();
        }
        // The QR notice uses DialogConfirmacion as a one-button message box. Its title, body and
        // button text all come from fields that are read while mostrarDialogoCodigoQR is raised.
        if (mostrarDialogoCodigoQR)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogConfirmacion>(325);
            __builder.AddComponentParameter(326, "Title", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(tituloDialogoQR));
            __builder.AddComponentParameter(327, "ContentText", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(textoDialogoQR));
            __builder.AddComponentParameter(328, "ButtonText", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(textoBotonQR));
            // Always true inside this branch for the same reason.
            __builder.AddComponentParameter(329, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(mostrarDialogoCodigoQR));
            // Without a cancel button the QR message can only be closed through OnAceptar, which
            // goes to CerrarDialogoCodigoQR.
            __builder.AddComponentParameter(330, "MostrarCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            // No OnCancelar is passed because MostrarCancelar is false and there is no cancel
            // button to raise it.
            __builder.AddComponentParameter(331, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Action(CerrarDialogoCodigoQR))));
            __builder.CloseComponent();
        }
        // The combined-exit prompt overrides both button labels with "Sí" and "No", and its body
        // comes from textoDialogoSalirCombinado.
        if (mostrarDialogoConfirmarSalirCombinado)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogConfirmacion>(332);
            __builder.AddComponentParameter(333, "Title", (object)"Confirmar salida");
            __builder.AddComponentParameter(334, "ContentText", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(textoDialogoSalirCombinado));
            __builder.AddComponentParameter(335, "ButtonText", (object)"Sí");
            __builder.AddComponentParameter(336, "CancelButtonText", (object)"No");
            __builder.AddComponentParameter(337, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // Answering "Sí" continues the combined flow from the groups. "No" only closes the
            // prompt.
            __builder.AddComponentParameter(338, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(ContinuarCombinadoDesdeGrupos))));
            // CancelarSalirCombinado is a synchronous Action. ContinuarCombinadoDesdeGrupos is
            // async, and the page re-renders after its task completes.
            __builder.AddComponentParameter(339, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Action(CancelarSalirCombinado))));
            __builder.CloseComponent();
        }
        // The QR order dialog lists lineasDesdeQR, a list separate from ultimoPedido. Its accept
        // callback takes no argument, so AceptarPedidoDesdeQR has to read the lines from this
        // component's fields.
        if (mostrarDialogoQR)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogPedidoDesdeQR>(340);
            __builder.AddComponentParameter(341, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(342, "Lineas", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.List<global::Maitre7Shared.Models.DTOs.PedidoDTO>>(lineasDesdeQR));
            // The QR order dialog has accept only. OnCancelar is not passed, so
            // AceptarPedidoDesdeQR is the only way out.
            __builder.AddComponentParameter(343, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(AceptarPedidoDesdeQR))));
            __builder.CloseComponent();
        }
        // The reservation prompt reads mesaSeleccionada at render time. Each of its two answers
        // leads to its own handler, so neither button simply closes the prompt.
        if (mostrarDialogoReservaPedido)
        {
            __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogConfirmacion>(344);
            __builder.AddComponentParameter(345, "Title", (object)"Confirmar Reserva");
            // If mesaSeleccionada is null, the reservation text drops out of the concatenation and
            // the message shows no reservation detail.
            __builder.AddComponentParameter(346, "ContentText", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>("Esta mesa tiene una reserva para hoy: " + mesaSeleccionada?.TextoReserva + ". ¿Deseas ocuparla con esta reserva?"));
            __builder.AddComponentParameter(347, "ButtonText", (object)"Sí, con reserva");
            __builder.AddComponentParameter(348, "CancelButtonText", (object)"No, abrir libre");
            __builder.AddComponentParameter(349, "Visible", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // Accept occupies the table with the reservation. Cancel opens it without one. Both
            // are async handlers.
            __builder.AddComponentParameter(350, "OnAceptar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(ConfirmarReservaMesa))));
            // Declining the reservation does not simply dismiss the prompt: RechazarReservaMesa
            // runs and the table is opened free, so there is no way to back out without choosing
            // one of the two outcomes.
            __builder.AddComponentParameter(351, "OnCancelar", (object)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, new global::System.Func<global::System.Threading.Tasks.Task>(RechazarReservaMesa))));
            __builder.CloseComponent();
        }
        // The retry dialog is rendered on every pass, whatever the other flags say, so
        // DialogReintento stays set for the retry logic. The reference is only assigned after the
        // first render, and it stays null before then.
        __builder.OpenComponent<global::PrivoLor.Components.Layout.DialogReintento>(352);
        // The capture runs again on each render and overwrites the field with the current
        // instance.
        __builder.AddComponentReferenceCapture(353, (__value) => {
            // The captured value arrives typed as object and is cast to DialogReintento, the
            // component type that sequence 352 opens.
            DialogReintento = (PrivoLor.Components.Layout.DialogReintento)__value;
        }
        );
        // No parameters are passed to the retry dialog. Everything it does is driven through the
        // captured DialogReintento reference rather than through render parameters.
        __builder.CloseComponent();
        // This line break and the style block below are static markup that never changes between
        // renders. In the style block, .table-container table is declared twice, and the later
        // rule wins for width and margins, giving the order table an 8px margin on each side.
        __builder.AddMarkupContent(354, "\r\n");
        // This style block stays in the page while it is mounted. Its html and body rules turn off
        // page scrolling globally, so only the order list and the group grid scroll. The
        // layout-container width of 100vw with negative side margins makes the page span the full
        // screen beyond the parent's padding. The bottom padding on grupos-container matches the
        // 70px fixed button bar, so the last row is not hidden behind it.
        __builder.AddMarkupContent(355, @"<style>
    html, body {
        height: 100%;
        overflow: hidden;
        margin: 0;
        padding: 0;
    }

    /* Romper el padding del contenedor padre y ocupar TODO el ancho de pantalla */
    .layout-container {
        display: flex;
        flex-direction: column;
        height: 100vh;
        overflow: hidden;
        width: 100vw; /* ancho de la ventana */
        margin-left: calc(50% - 50vw);
        margin-right: calc(50% - 50vw);
        padding: 0;
        margin-top: -8px;
    }

        /* Quitar padding propio de MudPaper */
        .layout-container.mud-paper-root {
            padding: 0 !important;
            border-radius: 0 !important;
            box-shadow: none !important;
        }

    .mesa-info {
        flex: 0 0 5%;
        display: flex;
        justify-content: space-between;
        align-items: center;
        background-color: #72C02C;
        color: white;
        padding: 8px 12px; /* aire interno, pero sin margen externo */
        box-sizing: border-box;
        width: 100%;
    }

    /* 🧾 LISTA DE COMANDA (arriba) */
    .table-container {
        position: relative;
        flex: 1 1 auto; /* Usa todo el espacio disponible hasta los grupos */
        overflow-y: auto;
        box-sizing: border-box;
        padding: 0 0 4px 0; /* SIN relleno grande abajo */
        width: 100%;
    }

        .table-container table {
            width: 100% !important;
            border-collapse: collapse !important;
        }

        /*  SCROLL */
        .table-container::-webkit-scrollbar {
            width: 8px;
        }

        .table-container::-webkit-scrollbar-thumb {
            background-color: #888;
            border-radius: 4px;
        }

        .table-container::-webkit-scrollbar-track {
            background-color: #f1f1f1;
        }

    /* 🔳 GRUPOS / PRODUCTOS (debajo de la comanda) */
    .grupos-container {
        flex: 0 0 auto;
        max-height: 45vh; /* límite máximo para que no crezca infinito */
        margin: 0;
        padding: 0;
        overflow-y: auto;
        background-color: white;
        z-index: 1;
        width: 100%;
        /* espacio para que la última fila NO quede debajo de los botones fijos
               (queda oculto por los botones, no se ve hueco negro) */
        padding-bottom: calc(70px + env(safe-area-inset-bottom));
    }

    .dark-mode .grupos-container {
        background-color: #1e1e1e;
    }

    /* Quitar márgenes/padding de MudGrid dentro de grupos → rejilla full-width */
    .grupos-container .mud-grid-root {
        margin: 0 !important;
        width: 100% !important;
    }

    .grupos-container .mud-item {
        padding: 0 !important;
    }

    .grupo-card,
    .producto-card {
        border: 1px solid black !important;
        border-radius: 0; /* rejilla perfecta, sin esquinas redondeadas entre botones */
        width: 100%;
        height: 100%;
        margin: 0 !important;
    }

    .dark-mode .grupo-card,
    .dark-mode .producto-card {
        border: 1px solid white !important;
    }

    /* ✅ BOTONES INFERIORES SIEMPRE PEGADOS AL BORDE */
    .buttons-container {
        position: fixed;
        bottom: 0;
        left: 0;
        right: 0;
        display: flex;
        justify-content: space-evenly;
        align-items: center;
        padding: 8px 0; /* sin padding lateral para que ocupen todo el ancho */
        box-shadow: 0 -2px 5px rgba(0, 0, 0, 0.2);
        z-index: 10;
        height: 70px;
        background-color: #f8f8f8;
        width: 100vw; /* que coincida con el truco del layout-container */
        margin-left: calc(50% - 50vw);
        margin-right: calc(50% - 50vw);
    }

    .dark-mode .buttons-container {
        background-color: #111;
    }

    .action-button {
        flex: 1;
        height: 48px;
        display: flex;
        align-items: center;
        justify-content: center;
        box-sizing: border-box;
        margin: 0 2px;
    }

    .popover-container {
        position: relative;
        display: inline-block;
    }

    .popover-menu {
        position: absolute;
        right: 0;
        background: white;
        border-radius: 12px;
        box-shadow: 0 4px 16px rgba(0, 0, 0, 0.25);
        padding: 12px;
        min-width: 180px;
        z-index: 10000;
    }

    .dark-mode .popover-menu {
        background: #2a2a2a;
        color: #eee;
        border-color: #444;
    }

    .dark-mode .menu-item {
        color: #eee;
    }

        .dark-mode .menu-item:hover {
            background-color: #444 !important;
        }

    .popover-up {
        bottom: 100%;
        margin-bottom: 10px;
    }

    .menu-item {
        background: none;
        border: none;
        width: 100%;
        padding: 12px;
        font-size: 16px;
        text-align: left;
        cursor: pointer;
        border-bottom: 1px solid #eee;
        transition: background-color 0.2s ease;
    }

        .menu-item:last-child {
            border-bottom: none;
        }

        .menu-item:hover {
            background-color: #f1f1f1;
        }

    .btn-popover-trigger {
        border: 2px solid #ccc;
        border-radius: 8px;
    }

    .nivel-select {
        min-width: 80px;
        color: white !important;
        background-color: transparent !important;
        border: none;
    }

        .nivel-select .mud-select-input,
        .nivel-select .mud-input-label {
            color: white !important;
        }

    .imagen-container {
        position: relative;
        width: 100%;
        height: 100px;
        display: flex;
        flex-direction: column;
        justify-content: flex-end;
        align-items: center;
        background-size: cover;
        background-position: center;
        overflow: hidden;
    }

        .imagen-container img {
            width: 100%;
            height: 100%;
            object-fit: cover;
            position: absolute;
            top: 0;
            left: 0;
        }

    .texto-overlay {
        position: relative;
        width: 100%;
        background: rgba(0, 0, 0, 0.7);
        color: white;
        text-align: center;
        padding: 5px 0;
    }

    .texto-nombre,
    .producto-nombre,
    .producto-precio {
        font-weight: bold;
        color: white;
        white-space: normal;
        word-break: break-word;
    }

    .producto-precio {
        font-size: 10px;
        color: #666;
    }

    .oculto {
        display: none;
    }

    .visible {
        display: block;
    }

    /* Margen lateral SOLO para la lista de productos */
    .table-container table {
        width: calc(100% - 16px) !important; /* tabla más estrecha */
        margin-left: 8px !important;
        margin-right: 8px !important;
        border-collapse: collapse !important;
    }

    /* Mantiene el header alineado */
    .table-container thead tr th {
        padding-left: 4px;
        padding-right: 4px;
    }

    /* Mantiene las filas alineadas */
    .table-container tbody tr td {
        padding-left: 4px;
        padding-right: 4px;
    }

</style>");
    }
}
