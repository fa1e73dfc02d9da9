/*
 * A full-screen dialog, built by hand with RenderTreeBuilder, in which the user picks the dishes
 * of the menu that belongs to the product whose code is CodigoProducto. OnParametersSet reads that
 * product's menu rows from the global state service and groups them by group code. Only the
 * current group's rows are shown as a card grid. Tapping a card either adds a row to
 * ProductosSeleccionados or raises the count of a matching row, within a cap of CantidadMenu times
 * MaximoProductos. Aceptar checks the total, can ask through a confirmation dialog to fill the gap
 * with placeholder rows, then passes the list to OnProductosSeleccionados and calls OnCancelar to
 * close. A TaskCompletionSource lets a card tap await a name typed into a text-keyboard dialog.
 */
using Maitre7Shared.Models.DTOs;
using Maitre7Shared.Models.Tablas;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using MudBlazor;

namespace PrivoLor.Components.Layout
{
    public class DialogMenu : ComponentBase
    {
        /// <summary>
        /// Used only by ScrollToBottom, which calls a page-side function named "scrollToBottom".
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; }
        /// <summary>
        /// Source of the product catalogue, the preloaded images, the font size, the colour check
        /// and the error notifications used throughout the dialog.
        /// </summary>
        [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; }

        /// <summary>
        /// When false, BuildRenderTree emits only the style block, and nothing of the dialog
        /// itself.
        /// </summary>
        [Parameter] public bool Visible { get; set; }
        [Parameter] public double CodigoProducto { get; set; }
        [Parameter] public string NombreMenu { get; set; }
        [Parameter] public double CodigoMenu { get; set; }
        /// <summary>
        /// Cap per menu unit; 0 means no cap, so MaximoPermitido becomes int.MaxValue and every
        /// limit check is skipped.
        /// </summary>
        [Parameter] public int MaximoProductos { get; set; }
        /// <summary>
        /// Only the value "C" turns on the automatic move to the next group once the current
        /// group's selected count reaches CantidadMenu.
        /// </summary>
        [Parameter] public string Enlazar { get; set; }
        /// <summary>
        /// When true, the quantity box and the Aceptar button are hidden, and each card tap accepts
        /// the selection at once.
        /// </summary>
        [Parameter] public bool Editing { get; set; }
        /// <summary>
        /// Copied into NrLinea of each row created by a card tap.
        /// </summary>
        [Parameter] public int Linea { get; set; }
        [Parameter] public string TamanoSeleccionado { get; set; }
        [Parameter] public double PrecioTamanoSeleccionado { get; set; }
        /// <summary>
        /// Compared case-insensitively. "Agrupa" merges repeated taps on the same dish in the same
        /// group into one row, and any other value adds a new row on every tap.
        /// </summary>
        [Parameter] public string ModoAgrupa { get; set; } = "Agrupa"; // "Agrupa" o "Individual"

        /// <summary>
        /// Receives the menu code, name, quantity, the dialog's own ProductosSeleccionados list and
        /// the size data; if it is null, accepting just closes the dialog.
        /// </summary>
        [Parameter] public Func<(double CodigoMenu, string NombreMenu, int CantidadMenu, List<MenuDTO> ProductosSeleccionados, string TamanoSeleccionado, double PrecioTamanoSeleccionado), Task> OnProductosSeleccionados { get; set; }
        [Parameter] public EventCallback OnCancelar { get; set; }
        [Parameter] public Func<string, Task<string>> OnSolicitarNombre { get; set; }

        /// <summary>
        /// Captured only while the selected-rows table is rendered, so it stays at its default
        /// until the first selection exists.
        /// </summary>
        private ElementReference productosSeleccionadosRef;
        private IEnumerable<ProductoDTO> productos;
        /// <summary>
        /// One entry per distinct group of the product's menu rows, rebuilt on every
        /// OnParametersSet.
        /// </summary>
        private List<AgrupacionMenuModel> Agrupaciones = new();
        private List<MenuDTO> Menus = new();
        /// <summary>
        /// Rows built by this dialog rather than the catalogue's MenuDTO objects, so the quantity
        /// and delete buttons change only these copies.
        /// </summary>
        private List<MenuDTO> ProductosSeleccionados = new();
        /// <summary>
        /// The rows of Menus whose group code equals the current group; these are the cards in the
        /// grid.
        /// </summary>
        private List<MenuDTO> ProductosFiltrados = new();
        /// <summary>
        /// Taken from the service in OnParametersSet; GetBackgroundStyle reads values that start
        /// with "color:" as a background colour.
        /// </summary>
        private Dictionary<double, string> imagenesProductosPrecargadas = new();

        /// <summary>
        /// Number of menus being ordered; it never drops below 1, and it multiplies the product
        /// cap.
        /// </summary>
        private int CantidadMenu = 1;
        /// <summary>
        /// Backing field written only by CambiarAgrupacionAsync, after its spinner delay.
        /// </summary>
        private int _agrupacionSeleccionada;
        private bool MostrarConfirmacion = false;
        /// <summary>
        /// Set by AceptarSeleccion and read by FinalizarAceptacion as the number of placeholder
        /// rows to add; Continuar in the confirmation dialog relies on it still holding that value.
        /// </summary>
        private int ProductosFaltantes = 0;
        private bool mostrandoSpinner = false;
        private string MensajeConfirmacion = "";
        private bool _mostrarDialogoTexto = false;
        /// <summary>
        /// Pending result of the text keyboard; a card tap awaits its Task until one of the
        /// keyboard callbacks completes it.
        /// </summary>
        private TaskCompletionSource<string> _tcsTecladoTexto;
        private string _modoTexto = "producto";

        /// <summary>
        /// Product codes whose img has fired onload; until a code is added, its image is rendered
        /// with display:none.
        /// </summary>
        private HashSet<double> imagenesCargadas = new();

        private bool decrementDisabled => CantidadMenu <= 1;

        /// <summary>
        /// The setter does not store the value. It queues CambiarAgrupacionAsync on the renderer's
        /// dispatcher without awaiting it, so the getter returns the previous group until that
        /// method's 50 ms delay has passed. The binder in RenderSelectorAgrupacion, OnParametersSet
        /// and SiguienteAgrupacion all change the group through this path.
        /// </summary>
        private int AgrupacionSeleccionada
        {
            get => _agrupacionSeleccionada;
            set
            {
                InvokeAsync(async () =>
                {
                    await CambiarAgrupacionAsync(value);
                });
            }
        }

        /// <summary>
        /// Font size in pixels for the card names, read from the shared configuration on each
        /// render.
        /// </summary>
        private int TamanoLetra => EstadoGlobalService.Configuracion.TamanoLetra;

        /// <summary>
        /// The sequence numbers are fixed literals per call site so the renderer's diff can match
        /// frames across renders; loops reuse the same numbers for each item. The selector, the
        /// optional table, the grid and the actions sit inside the content div. The dialogs come
        /// after both divs close.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Visible)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "modal-overlay");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "menu-modal-content");

                RenderSelectorAgrupacion(builder);

                // The table, and with it productosSeleccionadosRef, exists only once at least one
                // row has been selected.
                if (ProductosSeleccionados.Any())
                {
                    RenderTablaSeleccionados(builder);
                }

                RenderCuadriculaProductos(builder);
                RenderAcciones(builder);

                builder.CloseElement();
                builder.CloseElement();

                RenderDialogos(builder);
            }

            // Emitted whether or not the dialog is visible.
            builder.AddMarkupContent(4, Estilos);
        }

        private void RenderSelectorAgrupacion(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "agrupacion-container");

            // The dropdown appears only with two or more groups; with one or none, the container
            // div is left empty but keeps its margins.
            if (Agrupaciones.Count > 1)
            {
                builder.OpenElement(12, "select");
                builder.AddAttribute(13, "class", "agrupacion-select");
                builder.AddAttribute(14, "value", BindConverter.FormatValue(AgrupacionSeleccionada));
                // The binder parses the chosen option's value to int and assigns it through the
                // property setter, which shows the spinner and refilters the cards.
                builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => { AgrupacionSeleccionada = valor; }, AgrupacionSeleccionada));
                // Marks "value" as an attribute the browser element updates itself, as @bind does,
                // so the renderer keeps it in sync with the selection.
                builder.SetUpdatesAttributeName("value");

                foreach (var agrupacion in Agrupaciones)
                {
                    builder.OpenElement(16, "option");
                    // Each option's value is the group code, which the binder above converts back
                    // to int.
                    builder.AddAttribute(17, "value", agrupacion.Clave);
                    builder.AddContent(18, agrupacion.Nombre);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void RenderTablaSeleccionados(RenderTreeBuilder builder)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "productos-seleccionados-container");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "scroll-wrapper");
            // Stores the scrolling wrapper so ScrollToBottom can scroll it after a row is added.
            builder.AddElementReferenceCapture(24, referencia => productosSeleccionadosRef = referencia);
            builder.OpenElement(25, "table");
            builder.AddAttribute(26, "class", "productos-table");
            builder.AddMarkupContent(27, "<thead><tr><th>Cant.</th><th>Producto</th><th>Acción</th></tr></thead>");
            builder.OpenElement(28, "tbody");

            // Each lambda below captures its own row object, so a button changes exactly the row
            // it sits in.
            foreach (var producto in ProductosSeleccionados)
            {
                builder.OpenElement(29, "tr");

                builder.OpenElement(30, "td");
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "quantity-control");

                builder.OpenElement(33, "button");
                // The minus button stops at 1; a row leaves the list only through the trash
                // button.
                builder.AddAttribute(34, "disabled", producto.Cantidad <= 1);
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DecrementarCantidadProducto(producto)));
                builder.AddMarkupContent(36, "➖");
                builder.CloseElement();

                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "cantidad");
                builder.AddContent(39, producto.Cantidad);
                builder.CloseElement();

                builder.OpenElement(40, "button");
                // Disabled from the overall total of all rows. Rows with TipoEscan "N" are blocked
                // here as well, although IncrementarCantidadProducto would let them through.
                builder.AddAttribute(41, "disabled", TotalProductosSeleccionados >= MaximoPermitido);
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IncrementarCantidadProducto(producto)));
                builder.AddMarkupContent(43, "➕");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(44, "td");
                builder.AddContent(45, producto.NombreProductoMenu);
                builder.CloseElement();

                builder.OpenElement(46, "td");
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", "btn-delete");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoverProductoSeleccionado(producto)));
                builder.AddMarkupContent(50, "🗑");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderCuadriculaProductos(RenderTreeBuilder builder)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "productos-scroll");

            // Each MudItem takes xs 3 of MudGrid's 12 columns, which gives four cards per row.
            builder.OpenComponent<MudGrid>(62);
            builder.AddComponentParameter(63, "Spacing", 0);
            builder.AddComponentParameter(64, "Justify", Justify.Center);
            builder.AddAttribute(65, "ChildContent", (RenderFragment)(grid =>
            {
                foreach (var producto in ProductosFiltrados)
                {
                    grid.OpenComponent<MudItem>(66);
                    grid.AddComponentParameter(67, "xs", 3);
                    grid.AddAttribute(68, "ChildContent", (RenderFragment)(item => RenderTarjetaProducto(item, producto)));
                    grid.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        private void RenderTarjetaProducto(RenderTreeBuilder builder, MenuDTO producto)
        {
            builder.OpenComponent<MudCard>(70);
            builder.AddComponentParameter(71, "Class", "producto-card");
            builder.AddComponentParameter(72, "Outlined", true);
            // A tap only ever adds a row or raises a count; see ToggleProductoSeleccionado.
            builder.AddComponentParameter(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleProductoSeleccionado(producto)));
            builder.AddComponentParameter(74, "style", GetBackgroundStyle(producto.CodigoProductoMenu));
            builder.AddAttribute(75, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenElement(76, "div");
                tarjeta.AddAttribute(77, "class", "imagen-container");

                // The image is drawn only when a preloaded entry exists and the service does not
                // report the code as a colour entry. Otherwise the card shows just its background
                // colour and the name.
                if (EstadoGlobalService.ImagenesProductosPrecargadas.TryGetValue(producto.CodigoProductoMenu, out var imagen)
                    && !EstadoGlobalService.EsColorProducto(producto.CodigoProductoMenu))
                {
                    tarjeta.OpenElement(78, "img");
                    tarjeta.AddAttribute(79, "class", "producto-imagen");
                    tarjeta.AddAttribute(80, "src", imagen);
                    tarjeta.AddAttribute(81, "alt", producto.NombreProductoMenu);
                    // The onload callback records the code and re-renders. Because the code then
                    // stays in imagenesCargadas, later renders show the image at once.
                    tarjeta.AddAttribute(82, "onload", (Action)(() => ImagenCargada(producto.CodigoProductoMenu)));
                    tarjeta.AddAttribute(83, "style", "display: " + (imagenesCargadas.Contains(producto.CodigoProductoMenu) ? "block" : "none"));
                    tarjeta.CloseElement();
                }

                tarjeta.OpenElement(84, "div");
                tarjeta.AddAttribute(85, "class", "texto-overlay no-select");
                tarjeta.OpenElement(86, "div");
                tarjeta.AddAttribute(87, "class", "texto-nombre");
                tarjeta.AddAttribute(88, "style", $"font-size:{TamanoLetra}px");
                tarjeta.AddContent(89, producto.NombreProductoMenu);
                tarjeta.CloseElement();
                tarjeta.CloseElement();

                tarjeta.CloseElement();
            }));
            builder.CloseComponent();
        }

        private void RenderAcciones(RenderTreeBuilder builder)
        {
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "dialog-actions-fixed");
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "style", "display: flex; align-items: center; justify-content: space-between;");

            // In editing mode there is no menu quantity and no Aceptar; each card tap goes
            // straight to AceptarSeleccion instead.
            if (!Editing)
            {
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "quantity-box");

                builder.OpenElement(96, "button");
                builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DecrementarCantidad));
                builder.AddAttribute(98, "disabled", decrementDisabled);
                builder.AddMarkupContent(99, "➖");
                builder.CloseElement();

                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "cantidad");
                builder.AddContent(102, CantidadMenu);
                builder.CloseElement();

                builder.OpenElement(103, "button");
                builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, IncrementarCantidad));
                builder.AddMarkupContent(105, "➕");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "button-group");

            if (!Editing)
            {
                builder.OpenElement(108, "button");
                builder.AddAttribute(109, "class", "btn-app btn-app-primary");
                builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AceptarSeleccion));
                builder.AddContent(111, "Aceptar");
                builder.CloseElement();
            }

            builder.OpenElement(112, "button");
            builder.AddAttribute(113, "class", "btn-app btn-app-secondary");
            // Closes without sending anything; the selected rows are not passed to the parent.
            builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancelar.InvokeAsync()));
            builder.AddContent(115, "Cancelar");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderDialogos(RenderTreeBuilder builder)
        {
            // Always rendered and shown through Visible. Continuar runs FinalizarAceptacion with
            // the ProductosFaltantes that AceptarSeleccion set, and cancelling only hides the
            // dialog, keeping the selection.
            builder.OpenComponent<DialogConfirmacion>(120);
            builder.AddComponentParameter(121, "Title", "Productos incompletos");
            builder.AddComponentParameter(122, "ContentText", MensajeConfirmacion);
            builder.AddComponentParameter(123, "ButtonText", "Continuar");
            builder.AddComponentParameter(124, "Visible", MostrarConfirmacion);
            builder.AddComponentParameter(125, "OnAceptar", EventCallback.Factory.Create(this, FinalizarAceptacion));
            builder.AddComponentParameter(126, "OnCancelar", EventCallback.Factory.Create(this, () => { MostrarConfirmacion = false; }));
            builder.CloseComponent();

            // Shown while the group changes, both through CambiarAgrupacionAsync and around the
            // automatic advance in ToggleProductoSeleccionado.
            if (mostrandoSpinner)
            {
                builder.OpenComponent<LoadingSpinner>(127);
                builder.AddComponentParameter(128, "Texto", "Cambiando agrupación...");
                builder.CloseComponent();
            }

            // Rendered only while a name is awaited; both of its callbacks complete
            // _tcsTecladoTexto, so the waiting card tap resumes.
            if (_mostrarDialogoTexto)
            {
                builder.OpenComponent<DialogTecladoTexto>(129);
                builder.AddComponentParameter(130, "Visible", true);
                builder.AddComponentParameter(131, "MaxLength", 30);
                builder.AddComponentParameter(132, "Titulo", "Nombre del producto");
                builder.AddComponentParameter(133, "Placeholder", "Nombre del producto");
                builder.AddComponentParameter(134, "PermitirVacio", false);
                builder.AddComponentParameter(135, "OnAceptar", EventCallback.Factory.Create<string>(this, ProcesarTextoIngresado));
                builder.AddComponentParameter(136, "OnCancelar", EventCallback.Factory.Create(this, CancelarDialogoTexto));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Runs each time the parent supplies parameters, so every parent re-render rebuilds Menus
        /// and the groups and sends the selection back to the first group. ProductosSeleccionados
        /// and CantidadMenu are not reset here. If no product matches CodigoProducto, Menus keeps
        /// its earlier list, which starts empty.
        /// </summary>
        protected override void OnParametersSet()
        {
            productos = EstadoGlobalService.Productos;
            imagenesProductosPrecargadas = EstadoGlobalService.ImagenesProductosPrecargadas;

            var producto = productos.FirstOrDefault(p => p.Codigo == CodigoProducto);
            if (producto != null)
            {
                Menus = producto.Menus;
            }

            // One entry per distinct (code, name) pair, ordered by code. For example, rows in
            // groups 2 "Segundos", 1 "Primeros" and 1 "Primeros" give [1 Primeros, 2 Segundos]. A
            // code that appears under two names gives two entries with the same Clave.
            Agrupaciones = Menus
                .GroupBy(m => new { m.CodigoGrupoMenu, m.NombreGrupoMenu })
                .Select(g => new AgrupacionMenuModel
                {
                    Clave = g.Key.CodigoGrupoMenu,
                    Nombre = g.Key.NombreGrupoMenu
                })
                .OrderBy(a => a.Clave)
                .ToList();

            // This is 0 when there are no groups; it goes through the deferred setter.
            AgrupacionSeleccionada = Agrupaciones.FirstOrDefault()?.Clave ?? 0;

            // This filters by the value the getter holds right now, which is the previous group,
            // or 0 the first time. The change queued on the line before refilters with the new
            // group about 50 ms later.
            ProductosFiltrados = FiltrarProductos(AgrupacionSeleccionada);

        }

        /// <summary>
        /// Shows the spinner and renders it, then waits, stores the new group, filters, and hides
        /// the spinner. The backing field is written only after the delay.
        /// </summary>
        private async Task CambiarAgrupacionAsync(int nuevaAgrupacion)
        {
            mostrandoSpinner = true;
            StateHasChanged();

            await Task.Delay(50); // para forzar que el spinner se renderice antes de procesar

            _agrupacionSeleccionada = nuevaAgrupacion;
            ProductosFiltrados = FiltrarProductos(nuevaAgrupacion);

            mostrandoSpinner = false;
            StateHasChanged();
        }

        /// <summary>
        /// Exact match on the group code; a group with no rows gives an empty grid.
        /// </summary>
        private List<MenuDTO> FiltrarProductos(int agrupacion)
        {
            return Menus.Where(m => m.CodigoGrupoMenu == agrupacion).ToList();
        }

        /// <summary>
        /// Creates a fresh completion source, shows the keyboard and returns its task. The caller
        /// resumes only when ProcesarTextoIngresado or CancelarDialogoTexto sets the result.
        /// </summary>
        private async Task<string> AbrirTecladoTexto(string modo = "producto")
        {
            _modoTexto = modo;
            _tcsTecladoTexto = new TaskCompletionSource<string>();
            _mostrarDialogoTexto = true;
            await InvokeAsync(StateHasChanged);
            return await _tcsTecladoTexto.Task;
        }
        /// <summary>
        /// Hides the keyboard before completing the task, so the render triggered here no longer
        /// shows it.
        /// </summary>
        private async Task ProcesarTextoIngresado(string texto)
        {
            _mostrarDialogoTexto = false;

            // Siempre setear el resultado, aunque sea null
            _tcsTecladoTexto?.TrySetResult(texto);

            await InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// Completes with null; ToggleProductoSeleccionado treats a blank result as "add nothing".
        /// </summary>
        private async Task CancelarDialogoTexto()
        {
            _mostrarDialogoTexto = false;

            // Mandamos null directamente al teclado de texto
            _tcsTecladoTexto?.TrySetResult(null);

            await InvokeAsync(StateHasChanged);
        }


        /// <summary>
        /// Adds a row or raises a count; it never removes one. It refuses when the cap is reached,
        /// except for rows with TipoEscan "N". It asks for a name if the dish has none. New rows
        /// get the prefix "Extra-" and keep their four prices when TipoEscan is "Ex"; otherwise
        /// they get the prefix "&gt;" and zero prices. They also carry Linea and the current group.
        /// </summary>
        private async Task ToggleProductoSeleccionado(MenuDTO producto)
        {
            if (producto.TipoEscan != "N" && MaximoProductos != 0 && TotalProductosSeleccionados >= MaximoPermitido)
            {
                EstadoGlobalService.Notificar($"Has alcanzado el máximo permitido de productos ({MaximoPermitido}).", "error");
                return;
            }

            string nombre = producto.NombreProductoMenu;
            // A blank catalogue name opens the keyboard; a cancelled or blank answer returns
            // without adding anything.
            if (string.IsNullOrWhiteSpace(nombre))
            {
                var nombreUsuario = await AbrirTecladoTexto("producto");
                if (string.IsNullOrWhiteSpace(nombreUsuario)) return;
                nombre = nombreUsuario;
            }

            // A row matches by product code and by the current group, so the same dish chosen in
            // another group gets its own row.
            var existente = ProductosSeleccionados.FirstOrDefault(p =>
                p.CodigoProductoMenu == producto.CodigoProductoMenu &&
                p.CodigoGrupoMenu == AgrupacionSeleccionada);

            // Lógica de ModoAgrupa
            if (string.Equals(ModoAgrupa, "Agrupa", StringComparison.OrdinalIgnoreCase) && existente != null)
            {
                // The typed name is not applied here, because the existing row keeps its name.
                existente.Cantidad += 1;
            }
            else
            {
                // Siempre crear una nueva fila (modo Individual o agrupa pero primer producto)
                ProductosSeleccionados.Add(new MenuDTO
                {
                    CodigoMenu = producto.CodigoMenu,
                    CodigoProductoMenu = producto.CodigoProductoMenu,
                    NombreProductoMenu = producto.TipoEscan == "Ex"
                                    ? $"Extra-{nombre}"
                                    : $">{nombre}",
                    Cantidad = 1,
                    TipoEscan = producto.TipoEscan,
                    NrLinea = Linea,
                    CodigoGrupoMenu = AgrupacionSeleccionada,
                    Grupo = producto.Grupo,
                    Precio = (producto.TipoEscan == "Ex") ? producto.Precio : 0,
                    Precio1 = (producto.TipoEscan == "Ex") ? producto.Precio1 : 0,
                    Precio2 = (producto.TipoEscan == "Ex") ? producto.Precio2 : 0,
                    Precio3 = (producto.TipoEscan == "Ex") ? producto.Precio3 : 0,
                    Cocina = producto.Cocina,
                    TipoIVA = producto.TipoIVA,
                    GrupoCocina = producto.GrupoCocina
                });
            }

            // Scroll a lo último
            await Task.Delay(100);
            // The scroll runs after the delay, which gives the render that adds the new row time
            // to happen first.
            await ScrollToBottom();

            // In editing mode, one tap both selects and accepts.
            if (Editing)
            {
                // If the total is under a non-zero cap, this opens the confirmation dialog instead
                // of closing.
                await AceptarSeleccion();
                return;
            }

            // Chequeo por agrupación
            int agrupacionActual = ProductosSeleccionados
                .Where(p => p.CodigoGrupoMenu == AgrupacionSeleccionada)
                .Sum(p => p.Cantidad);

            // For example, with CantidadMenu 2 and Enlazar "C", once the rows of the current group
            // add up to 2 the dialog moves on to the next group. Unlike
            // TotalProductosSeleccionados, this sum includes rows with TipoEscan "N".
            if (Enlazar == "C" && agrupacionActual >= CantidadMenu)
            {
                mostrandoSpinner = true;
                StateHasChanged();

                await Task.Delay(50);
                // The move goes through the deferred setter, so the group actually changes only
                // after CambiarAgrupacionAsync's own delay.
                await SiguienteAgrupacion();

                mostrandoSpinner = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Applies the same cap rule as a card tap: rows with TipoEscan "N", or any row when
        /// MaximoProductos is 0, can always be raised.
        /// </summary>
        private void IncrementarCantidadProducto(MenuDTO producto)
        {
            // The row pressed is the one changed, so the same dish in other rows or groups keeps
            // its count.
            if (producto != null)
            {
                // Si hay límite y ya se alcanzó, no sumar más
                if (producto.TipoEscan != "N" && MaximoProductos != 0 && TotalProductosSeleccionados >= MaximoPermitido)
                    return;

                producto.Cantidad++;
            }
        }

        /// <summary>
        /// Never takes a row below 1.
        /// </summary>
        private void DecrementarCantidadProducto(MenuDTO producto)
        {
            if (producto != null && producto.Cantidad > 1)
            {
                producto.Cantidad--;
            }
        }

        private void RemoverProductoSeleccionado(MenuDTO producto)
        {
            // Only the row pressed goes; other rows of the same dish, from another group or from
            // individual mode, stay.
            ProductosSeleccionados.Remove(producto);
        }

        /// <summary>
        /// No upper bound. Raising it raises MaximoPermitido, while lowering it does not trim the
        /// selection, so the total can end up above the cap until AceptarSeleccion rejects it.
        /// </summary>
        private void IncrementarCantidad()
        {
            CantidadMenu++;
        }

        private void DecrementarCantidad()
        {
            if (CantidadMenu > 1) CantidadMenu--;
        }

        /// <summary>
        /// Sum of quantities over all groups, leaving out rows with TipoEscan "N".
        /// </summary>
        private int TotalProductosSeleccionados =>
            ProductosSeleccionados
                .Where(p => p.TipoEscan != "N") // excluir comentarios
                .Sum(p => p.Cantidad);

        /// <summary>
        /// For example, MaximoProductos 3 and CantidadMenu 2 give a cap of 6; MaximoProductos 0
        /// gives int.MaxValue.
        /// </summary>
        private int MaximoPermitido =>
            MaximoProductos == 0
                ? int.MaxValue
                : CantidadMenu * MaximoProductos;


        /// <summary>
        /// There are three outcomes. With a cap of 6: a total of 7 shows an error and stops; a
        /// total of 4 sets ProductosFaltantes to 2, shows "Faltan 2 productos…" and waits for the
        /// dialog; a total of exactly 6, or no cap at all, finishes straight away.
        /// </summary>
        private async Task AceptarSeleccion()
        {
            if (TotalProductosSeleccionados > MaximoPermitido)
            {
                EstadoGlobalService.Notificar($"Has seleccionado más de los productos permitidos ({MaximoPermitido}).", "error");
                return;
            }

            // Skipped when there is no cap, so an uncapped menu never asks for placeholders.
            if (MaximoProductos != 0 && TotalProductosSeleccionados < MaximoPermitido)
            {
                ProductosFaltantes = MaximoPermitido - TotalProductosSeleccionados;
                MensajeConfirmacion = $"Faltan {ProductosFaltantes} productos. ¿Desea continuar y rellenar con Plato Pendiente?";
                MostrarConfirmacion = true;
                return;
            }

            ProductosFaltantes = 0;
            await FinalizarAceptacion();
        }

        /// <summary>
        /// Adds one placeholder row per missing product, each with quantity 1, TipoEscan "M", the
        /// fixed code 999988 and zero prices, but no line number or group. It then hands over the
        /// list and closes the dialog.
        /// </summary>
        private async Task FinalizarAceptacion()
        {
            for (int i = 0; i < ProductosFaltantes; i++)
            {
                ProductosSeleccionados.Add(new MenuDTO
                {
                    CodigoMenu = CodigoMenu,
                    CodigoProductoMenu = 999988,
                    NombreProductoMenu = ">Plato Pendiente",
                    Cantidad = 1,
                    TipoEscan = "M",
                    Precio = 0,
                    Precio1 = 0,
                    Precio2 = 0,
                    Precio3 = 0,
                });
            }

            MostrarConfirmacion = false;

            // With no callback, the selection is dropped and the dialog still closes.
            if (OnProductosSeleccionados != null)
            {
                await OnProductosSeleccionados((
                    CodigoMenu,
                    NombreMenu,
                    CantidadMenu,
                    ProductosSeleccionados,
                    TamanoSeleccionado,
                    PrecioTamanoSeleccionado
                ));
            }

            // OnCancelar serves as the close signal for both the accept path and the cancel path.
            await OnCancelar.InvokeAsync();
        }

        private void ImagenCargada(double codigoProducto)
        {
            // The re-render makes RenderTarjetaProducto switch this image to display:block.
            imagenesCargadas.Add(codigoProducto);
            StateHasChanged();
        }

        /// <summary>
        /// Works on the groups with a non-zero key, ordered by key. For keys [0,1,2,3]: from 2 it
        /// moves to 3; at 3 it stays; from 0, which is not in the list, it jumps to 1. It does
        /// nothing unless Enlazar is "C".
        /// </summary>
        private async Task SiguienteAgrupacion()
        {
            if (Enlazar != "C")
                return;

            var agrupaciones = Agrupaciones
                .Where(a => a.Clave != 0)
                .OrderBy(a => a.Clave)
                .ToList();

            if (!agrupaciones.Any()) return;

            // Every assignment in this method goes through the deferred setter, so the change is
            // visible only after CambiarAgrupacionAsync runs.
            int indexActual = agrupaciones.FindIndex(g => g.Clave == AgrupacionSeleccionada);
            if (indexActual == -1)
            {
                // Si no encuentra la actual (por algún motivo), selecciona la primera
                AgrupacionSeleccionada = agrupaciones.First().Clave;
                return;
            }

            if (indexActual < agrupaciones.Count - 1)
            {
                // 👉 Solo avanza una, sin volver a empezar nunca si llega al final.
                AgrupacionSeleccionada = agrupaciones[indexActual + 1].Clave;
            }
            // 👉 Si ya está en la última, se queda. No hace nada.
        }

        /// <summary>
        /// Marshals the interop call onto the renderer's dispatcher; the page must define
        /// scrollToBottom, which receives the wrapper element.
        /// </summary>
        private async Task ScrollToBottom()
        {
            await InvokeAsync(async () =>
            {
                await JS.InvokeVoidAsync("scrollToBottom", productosSeleccionadosRef);
            });
        }

        /// <summary>
        /// An entry such as "color:#ff0000" becomes "background-color: #ff0000;". Otherwise the
        /// saved MODO_OSCURO preference, false by default, picks black or white.
        /// </summary>
        private string GetBackgroundStyle(double codigo)
        {
            if (imagenesProductosPrecargadas.TryGetValue(codigo, out var src) && src.StartsWith("color:"))
                return $"background-color: {src.Replace("color:", "")};";

            return Preferences.Get("MODO_OSCURO", false)
                ? "background-color: #000;"
                : "background-color: #fff;";
        }

        /// <summary>
        /// Page-level styles written into the markup on every render. The dark-mode rules apply
        /// when an ancestor element carries the class dark-mode.
        /// </summary>
        private const string Estilos = @"<style>
    .modal-overlay {
        position: fixed;
        top: 0;
        left: 0;
        width: 100vw;
        height: 100vh;
        background-color: rgba(0, 0, 0, 0.7);
        z-index: 1000;
        display: flex;
        align-items: center;
        justify-content: center;
    }

    .menu-modal-content {
        background: white;
        width: 100vw;
        height: 100vh;
        padding: 12px 12px 8px 12px;
        display: flex;
        flex-direction: column;
        overflow: auto;
        box-sizing: border-box;
    }

    .agrupacion-select {
        width: 100%;
        padding: 8px;
        font-size: 1rem;
        margin-top: 50px;
        margin-bottom: 12px;
        border-radius: 6px;
        border: 1px solid #ccc;
    }

    .agrupacion-container {
        margin-top: 50px;
        margin-bottom: 12px;
    }

    .productos-scroll {
        flex: 2;
        min-height: 0;
        overflow-y: auto;
        padding: 6px 4px 100px 4px;
        position: relative;
    }

    .productos-seleccionados-container {
        flex: 1;
        min-height: 0;
        overflow: hidden;
        display: flex;
        flex-direction: column;
        margin-bottom: 0;
    }

    .scroll-wrapper {
        flex: 1;
        overflow-y: auto;
        padding-right: 6px;
        scrollbar-width: thin;
        position: relative;
        min-height: 0;
    }

    .productos-table {
        width: 100%;
        border-collapse: collapse;
        font-size: 0.95rem;
    }

        .productos-table th,
        .productos-table td {
            padding: 6px 8px;
            text-align: left;
            border-bottom: 1px solid #ddd;
        }

        .productos-table th {
            background-color: #7DBA00;
            color: white;
        }

    .productos-scroll .mud-grid-root {
        margin: 0 !important;
        width: 100% !important;
    }

    .productos-scroll .mud-item {
        padding: 0 !important;
    }

    /* Igual que Pedido: card 100% y contenedor a 100px */
    .producto-card {
        height: 100%;
        cursor: pointer;
        display: flex;
        flex-direction: column;
        justify-content: flex-end;
        overflow: hidden;
        border: 1px solid black !important;
        width: 100%;
        margin: 0;
    }

    .dark-mode .producto-card {
        border: 1px solid white !important;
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

    .producto-imagen {
        width: 100%;
        height: 100%;
        object-fit: cover;
        position: absolute;
        top: 0;
        left: 0;
    }

    .texto-overlay {
        background-color: rgba(0, 0, 0, 0.7);
        color: white;
        text-align: center;
        padding: 5px 0;
        width: 100%;
        position: relative;
    }

    .texto-nombre {
        font-weight: bold;
        white-space: normal;
        word-break: break-word;
    }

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

    .cantidad {
        font-weight: bold;
        width: 30px;
        text-align: center;
    }

    .btn-delete {
        background-color: transparent;
        border: none;
        font-size: 1.2rem;
        color: red;
        cursor: pointer;
    }

    .dialog-actions-fixed {
        position: fixed;
        bottom: 0;
        left: 0;
        width: 100%;
        background-color: white;
        padding: 10px 12px;
        border-top: 1px solid #ccc;
        z-index: 9999;
    }

    .dark-mode .dialog-actions-fixed {
        background-color: #2a2a2a;
        border-top: 1px solid #444;
        color: white;
    }

    .quantity-box {
        display: flex;
        align-items: center;
        gap: 6px;
        border: 1px solid #ccc;
        border-radius: 6px;
        padding: 6px 10px;
        background-color: #f9f9f9;
        margin-right: auto;
    }

    .button-group {
        display: flex;
        gap: 12px;
        background-color: #f9f9f9;
        padding: 10px;
        border-radius: 6px;
        transition: background-color 0.2s ease-in-out;
    }

    .dark-mode .button-group {
        background-color: #2b2b2b;
        padding: 10px;
        border-radius: 8px;
    }

        .dark-mode .button-group .btn-app {
            background-color: #444 !important;
            color: #f0f0f0;
        }

        .dark-mode .button-group .btn-app-primary {
            background-color: #76b900 !important;
        }

        .dark-mode .button-group .btn-app-secondary {
            background-color: #c62828 !important;
        }

    .dark-mode .menu-modal-content {
        background-color: #1e1e1e;
        color: #f0f0f0;
    }

    .dark-mode .productos-table {
        background-color: #2a2a2a;
        color: #f0f0f0;
    }

        .dark-mode .productos-table th {
            background-color: #76b900;
            color: white;
        }

        .dark-mode .productos-table td {
            border-bottom: 1px solid #444;
        }

    .dark-mode .productos-seleccionados-container,
    .dark-mode .scroll-wrapper {
        background-color: #1e1e1e;
    }

    .dark-mode .productos-scroll {
        background-color: #1e1e1e;
    }

    .dark-mode .producto-card {
        background-color: #2a2a2a;
    }

    .dark-mode .quantity-box {
        background-color: #333;
        border-color: #555;
        color: #fff;
    }

    .dark-mode .quantity-control button {
        background-color: #444;
        color: #fff;
    }

        .dark-mode .quantity-control button:disabled {
            background-color: #333;
            color: #999;
        }
</style>";
    }
}
