/*
 * Lets a waiter split a table's order between two in-memory lists: the loaded lines (upper) and
 * the lines picked out (lower). Each move shifts one unit per selected line between them. On load
 * it redirects away if another terminal holds the table or any line has type "S", and it drops
 * lines with one fixed product code. The lower list can be sent to a destination table that the
 * waiter types on a numeric keypad, or charged in an overlay; a copy is kept so a failed charge
 * can restore it. Service calls go through the base class's retry helpers, and the side menu built
 * here routes its buttons back to this page's handlers.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Components.Layout;
using PrivoLor.Helpers;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Newtonsoft.Json;

namespace PrivoLor.Components.Pages
{
    [Route("/division/{MesaNumero:int}")]
    public partial class Division : BaseComponentWithReintento
    {
        [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; } = default!;
        [Inject] private IMesaServicio MesaServicio { get; set; } = default!;
        [Inject] private IPedidoServicio PedidoServicio { get; set; } = default!;
        [Inject] private NavigationManager NavigationManager { get; set; } = default!;

        [Parameter]
        public int MesaNumero { get; set; }

        /// <summary>
        /// Upper list, loaded from the table's order; the move methods change its lines in place,
        /// and the totals and merges read them.
        /// </summary>
        private List<PedidoDTO> productosDisponibles = new();
        private List<PedidoDTO> productosSeleccionados = new();
        /// <summary>
        /// Linea numbers picked in the upper list; the selection methods clear it whenever the
        /// lower list is clicked.
        /// </summary>
        private List<int> lineasSeleccionadas = new();
        /// <summary>
        /// Linea numbers picked in the lower list; the selection methods clear it whenever the
        /// upper list is clicked.
        /// </summary>
        private List<int> lineasSeleccionadasInferior = new();
        private LocalyTpvDTO localyTpv = new();
        private string textoConfirmacionCambio = "";
        private bool mostrarDialogoConfirmacionCambio;
        private int mesaDestinoPendiente;
        private bool mostrarTecladoNumerico;
        private string tituloTecladoNumerico = "Ingrese el precio manual";
        /// <summary>
        /// Set each time the keypad opens; AbrirTecladoNumerico awaits it until the accept or
        /// cancel handler completes it.
        /// </summary>
        private TaskCompletionSource<double?>? tcsTeclado;
        /// <summary>
        /// Handed to the base class after the first render so retry prompts have a dialog to show.
        /// </summary>
        private DialogReintento? DialogReintento;
        /// <summary>
        /// Snapshot of the lower list taken when a charge starts, read back only if the charge
        /// fails.
        /// </summary>
        private List<PedidoDTO> productosSeleccionadosBackup = new();
        private List<int> lineasSeleccionadasInferiorBackup = new();
        private bool mostrarCobrosDivision;
        /// <summary>
        /// True while a table change runs; the finally block in CambiarMesaDivisionAsync resets it
        /// on every exit path.
        /// </summary>
        private bool procesandoCambioMesa;

        /// <summary>
        /// Sums ImporteLinea rather than quantity times price, so it follows the amounts the move
        /// methods adjust by hand.
        /// </summary>
        private double TotalDisponibles => productosDisponibles.Sum(p => p.ImporteLinea);
        private double TotalSeleccionados => productosSeleccionados.Sum(p => p.ImporteLinea);

        private RenderFragment BuildMenuDivision => builder =>
        {
            // Each attribute needs its own increasing sequence number, so i is bumped after every
            // builder call.
            int i = 0;

            builder.OpenComponent<NavMenuDivision>(i++);
            // The five menu actions are bound to this instance, so a press in the side menu runs
            // this page's handlers.
            builder.AddAttribute(i++, "PasarASeleccionados", EventCallback.Factory.Create(this, PasarASeleccionados));
            builder.AddAttribute(i++, "PasarASuperior", EventCallback.Factory.Create(this, PasarASuperior));
            builder.AddAttribute(i++, "CambiarMesaDivisionAsync", EventCallback.Factory.Create(this, CambiarMesaDivisionAsync));
            builder.AddAttribute(i++, "CobrarDivision", EventCallback.Factory.Create(this, CobrarDivision));
            builder.AddAttribute(i++, "CancelarDivision", EventCallback.Factory.Create(this, CancelarDivision));
            builder.CloseComponent();
        };

        private void EstablecerMenuLateral()
        {
            // Replaces whatever side menu the global state held with the one for this page.
            EstadoGlobalService.MenuLateral = BuildMenuDivision;
        }

        protected override async Task OnInitializedAsync()
        {
            // Store and terminal numbers come from device preferences, with 1 and 0 as the
            // defaults when none are saved.
            localyTpv = new()
            {
                Local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1),
                NrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0)
            };

            EstablecerMenuLateral();

            // A result of 0 or this terminal's own number lets the split go ahead; any other
            // number means another terminal holds the table.
            int terminalMesa = await CargarConReintento(() =>
                MesaServicio.ObtenerTerminalOcupacionAsync(MesaNumero, localyTpv),
                operacionNombre: nameof(OnInitializedAsync));

            if (terminalMesa != 0 && terminalMesa != localyTpv.NrTPV)
            {
                EstadoGlobalService.Notificar($"⚠️ Mesa abierta en este momento por el terminal {terminalMesa}.", "error");
                // When no salon is active the user returns to the table list for this table
                // number; otherwise to the salon view.
                if (EstadoGlobalService.SalonActivo == 0)
                {
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}", forceLoad: false);
                }
                else
                {
                    NavigationManager.NavigateTo("/salones", forceLoad: false);
                }
                return;
            }

            var lista = await CargarConReintento(() =>
                PedidoServicio.ObtenerPedidosPorMesaAsync(MesaNumero, localyTpv.Local),
                operacionNombre: nameof(OnInitializedAsync));

            // Lines with this product code are dropped before the split starts; a null result from
            // the service stays null.
            var filtrada = lista?
                .Where(p => p.CodigoProducto != 999999999970)
                .ToList();

            if (filtrada != null)
            {
                // A single line of type "S" sends the user to the table's total page instead of
                // the split.
                if (filtrada.Any(p => p.Tipo == "S"))
                {
                    EstadoGlobalService.Notificar("Esta mesa tiene descuento o incremento por lo que no se puede dividir, disculpa las molestias.", "info");
                    NavigationManager.NavigateTo($"/total/{MesaNumero}", forceLoad: false);
                    return;
                }
            }

            // A null list leaves the upper list empty rather than null, so the LINQ calls below
            // never see null.
            productosDisponibles = filtrada ?? new();

        }

        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender && DialogReintento is not null)
            {
                EstablecerDialogReintento(DialogReintento);
            }
        }

        private void SeleccionarProducto(int linea)
        {
            // Clearing the lower selection keeps picks on one side at a time, so each move acts
            // only on its own list.
            lineasSeleccionadasInferior.Clear();
            if (lineasSeleccionadas.Contains(linea))
                lineasSeleccionadas.Remove(linea);
            else
                lineasSeleccionadas.Add(linea);
        }

        private void SeleccionarProductoInferior(int linea)
        {
            lineasSeleccionadas.Clear();
            if (lineasSeleccionadasInferior.Contains(linea))
                lineasSeleccionadasInferior.Remove(linea);
            else
                lineasSeleccionadasInferior.Add(linea);
        }

        /// <summary>
        /// Moves one unit per selected upper line to the lower list. Example: a line of quantity 3
        /// and amount 6.0 at 2.0 each becomes quantity 2 and 4.0, and the lower list gains or
        /// merges 1 unit worth 2.0.
        /// </summary>
        private void PasarASeleccionados()
        {
            EstadoGlobalService.CerrarMenu();

            // This stops the last single unit from leaving the upper list, so the table always
            // keeps at least one item here. With two lines, or one line of quantity 2, moving is
            // still allowed, unless every line left is a single unit and all are selected.
            if ((productosDisponibles.Count == 1 && productosDisponibles[0].Cantidad == 1)
                || productosDisponibles.All(p => p.Cantidad == 1 && lineasSeleccionadas.Contains(p.Linea)))
            {
                EstadoGlobalService.Notificar("No puedes mover el único producto disponible. Vuelve a la mesa para operar con ella", "error");
                return;
            }

            // ToList takes a snapshot because the loop removes lines from productosDisponibles
            // while it runs.
            foreach (var productoOriginal in productosDisponibles
                .Where(p => lineasSeleccionadas.Contains(p.Linea))
                .ToList())
            {
                if (productoOriginal.Cantidad > 1)
                {
                    productoOriginal.Cantidad -= 1;
                    productoOriginal.ImporteLinea -= productoOriginal.PrecioUnitario;

                    // Lines merge when code, name and unit price all match; a match on code alone
                    // with a different price gets a separate line.
                    var productoExistente = productosSeleccionados.FirstOrDefault(p =>
                        p.CodigoProducto == productoOriginal.CodigoProducto &&
                        p.Nombre == productoOriginal.Nombre &&
                        p.PrecioUnitario == productoOriginal.PrecioUnitario);

                    if (productoExistente != null)
                    {
                        productoExistente.Cantidad += 1;
                        productoExistente.ImporteLinea += productoOriginal.PrecioUnitario;
                    }
                    else
                    {
                        productosSeleccionados.Add(CopiarLinea(productoOriginal, 1));
                    }
                }
                else
                {
                    // Ya es cantidad 1, mover directamente (y fusionar si hay duplicado)
                    var productoExistente = productosSeleccionados.FirstOrDefault(p =>
                        p.CodigoProducto == productoOriginal.CodigoProducto &&
                        p.Nombre == productoOriginal.Nombre &&
                        p.PrecioUnitario == productoOriginal.PrecioUnitario);

                    if (productoExistente != null)
                    {
                        // Quantity is 1 in this branch, so the merge adds 1 unit and its full line
                        // amount.
                        productoExistente.Cantidad += productoOriginal.Cantidad;
                        productoExistente.ImporteLinea += productoOriginal.ImporteLinea;

                        productosDisponibles.Remove(productoOriginal); // ojo: no lo movemos directamente
                    }
                    else
                    {
                        productosSeleccionados.Add(CopiarLinea(productoOriginal, productoOriginal.Cantidad));
                        productosDisponibles.Remove(productoOriginal);
                    }
                }
            }

            // Selections are cleared because the moved or removed Linea numbers may no longer
            // point at the same lines.
            lineasSeleccionadas.Clear();
            StateHasChanged();
        }

        /// <summary>
        /// Mirror of PasarASeleccionados for the lower list, but with no check for the last unit,
        /// so the lower list may end up empty.
        /// </summary>
        private void PasarASuperior()
        {
            EstadoGlobalService.CerrarMenu();
            foreach (var productoOriginal in productosSeleccionados
                .Where(p => lineasSeleccionadasInferior.Contains(p.Linea))
                .ToList())
            {
                if (productoOriginal.Cantidad > 1)
                {
                    productoOriginal.Cantidad -= 1;
                    productoOriginal.ImporteLinea -= productoOriginal.PrecioUnitario;

                    var productoExistente = productosDisponibles.FirstOrDefault(p =>
                        p.CodigoProducto == productoOriginal.CodigoProducto &&
                        p.Nombre == productoOriginal.Nombre &&
                        p.PrecioUnitario == productoOriginal.PrecioUnitario);

                    if (productoExistente != null)
                    {
                        productoExistente.Cantidad += 1;
                        productoExistente.ImporteLinea += productoOriginal.PrecioUnitario;
                    }
                    else
                    {
                        productosDisponibles.Add(CopiarLinea(productoOriginal, 1));
                    }
                }
                else
                {
                    var productoExistente = productosDisponibles.FirstOrDefault(p =>
                        p.CodigoProducto == productoOriginal.CodigoProducto &&
                        p.Nombre == productoOriginal.Nombre &&
                        p.PrecioUnitario == productoOriginal.PrecioUnitario);

                    if (productoExistente != null)
                    {
                        // In this branch the source line has quantity 1 or less, and the upper
                        // list gains exactly 1 unit whatever that quantity is.
                        productoExistente.Cantidad += 1;
                        productoExistente.ImporteLinea += productoOriginal.PrecioUnitario;
                    }
                    else
                    {
                        productosDisponibles.Add(CopiarLinea(productoOriginal, 1));
                    }

                    // The lower line is removed only after its unit has been added to the upper
                    // list.
                    productosSeleccionados.Remove(productoOriginal);
                }
            }

            lineasSeleccionadasInferior.Clear();
            StateHasChanged();
        }


        /// <summary>
        /// A moved line keeps the original line's data; only its number, quantity, amount and
        /// waiter change.
        /// </summary>
        private PedidoDTO CopiarLinea(PedidoDTO original, double cantidad)
        {
            // A JSON round trip makes a separate object, so later edits to the copy leave the
            // source line untouched.
            var nuevo = JsonConvert.DeserializeObject<PedidoDTO>(JsonConvert.SerializeObject(original));
            nuevo.Linea = GenerarNuevaLinea();
            nuevo.Cantidad = cantidad;
            // The amount is recomputed from unit price; quantity 2 at 3.5 gives 7.0, whatever the
            // source line's amount was.
            nuevo.ImporteLinea = cantidad * original.PrecioUnitario;
            nuevo.Camarero = EstadoGlobalService.CamareroActual.Cajero;
            return nuevo;
        }

        /// <summary>
        /// Takes the highest Linea across both lists plus one, so a new line never reuses a number
        /// on either side. Example: upper 1, 2, 5 and lower 7 give 8; both empty give 1.
        /// </summary>
        private int GenerarNuevaLinea()
        {
            int maxDisponible = productosDisponibles.Any() ? productosDisponibles.Max(p => p.Linea) : 0;
            int maxSeleccionado = productosSeleccionados.Any() ? productosSeleccionados.Max(p => p.Linea) : 0;
            return Math.Max(maxDisponible, maxSeleccionado) + 1;
        }

        private async Task CambiarMesaDivisionAsync()
        {
            EstadoGlobalService.CerrarMenu();
            procesandoCambioMesa = true;
            StateHasChanged();

            try
            {
                // A table change needs at least one line in the lower list; otherwise it stops
                // before the keypad opens.
                if (productosSeleccionados == null || !productosSeleccionados.Any())
                {
                    EstadoGlobalService.Notificar("Debes pasar al menos un producto a la parte inferior para continuar.", "error");
                    return;
                }

                // Waits here until the keypad is accepted or cancelled; cancel yields null and
                // ends the change.
                var mesa = await AbrirTecladoNumerico("Mesa destino");
                if (mesa == null) return;
                // The cast drops any fraction, so a typed 12.7 becomes table 12.
                mesaDestinoPendiente = (int)mesa.Value;

                // Store and terminal are read again from preferences before the destination is
                // checked.
                localyTpv = new()
                {
                    Local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1),
                    NrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0)
                };

                // The destination must be in the global table list for this store, or the change
                // stops with a notice.
                bool existeMesaDestino = EstadoGlobalService.Mesas.Any(m =>
                    m.NrMesa == mesaDestinoPendiente && m.NrTienda == localyTpv.Local);

                if (!existeMesaDestino)
                {
                    EstadoGlobalService.Notificar($"⚠️ La mesa {mesaDestinoPendiente} no existe.", "error");
                    return;
                }

                bool ocupada = await CargarConReintento(() =>
                    MesaServicio.EsMesaOcupadaAsync(mesaDestinoPendiente, localyTpv),
                    operacionNombre: nameof(CambiarMesaDivisionAsync));

                // An occupied table only opens the confirmation dialog; this method returns and
                // leaves the destination in mesaDestinoPendiente.
                if (ocupada)
                {
                    textoConfirmacionCambio = $"⚠️ La mesa {mesaDestinoPendiente} ya está ocupada. ¿Deseas continuar?";
                    mostrarDialogoConfirmacionCambio = true;
                    return;
                }

                await EjecutarCambioMesaDivision();
            }
            finally
            {
                procesandoCambioMesa = false;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Sends the lower list's lines to the pending destination table in one request through the
        /// retry helper.
        /// </summary>
        private async Task EjecutarCambioMesaDivision()
        {
            // The request gets its own list object, so clearing productosSeleccionados after
            // success does not empty the list inside the request.
            var productos = productosSeleccionados.ToList();
            var cambio = new CambioMesaConProductosDTO
            {
                localyTpv = localyTpv,
                MesaOrigen = MesaNumero,
                MesaDestino = mesaDestinoPendiente,
                Productos = productos
            };

            var resultado = await EjecutarConReintento(() =>
                MesaServicio.CambioMesaConProductosAsync(cambio),
                operacionNombre: nameof(EjecutarCambioMesaDivision));

            // On failure the lower list and its selection stay as they were, and the dialog is
            // closed either way.
            if (resultado)
            {
                EstadoGlobalService.Notificar($"✅ Productos enviados a la mesa {mesaDestinoPendiente}.", "success");
                productosSeleccionados.Clear();
                lineasSeleccionadasInferior.Clear();
            }

            mostrarDialogoConfirmacionCambio = false;
        }

        /// <summary>
        /// Turns the keypad into an awaitable call: it shows the keypad, re-renders, and returns
        /// the value the accept or cancel handler later sets.
        /// </summary>
        private async Task<double?> AbrirTecladoNumerico(string titulo = "Ingrese el precio manual")
        {
            tituloTecladoNumerico = titulo;
            mostrarTecladoNumerico = true;
            tcsTeclado = new();
            StateHasChanged();
            return await tcsTeclado.Task;
        }

        private async Task AceptarTecladoNumerico(double? valor)
        {
            mostrarTecladoNumerico = false;
            // TrySetResult does not throw if the task is already complete, so a second accept or
            // cancel does nothing.
            tcsTeclado?.TrySetResult(valor);
            // InvokeAsync runs the re-render through the component's dispatcher, since this
            // handler may be invoked from the keypad component.
            await InvokeAsync(StateHasChanged);
        }

        private async Task CancelarTecladoNumerico()
        {
            mostrarTecladoNumerico = false;
            tcsTeclado?.TrySetResult(null);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Returns to the table's total page without calling any service.
        /// </summary>
        private void CancelarDivision()
        {
            EstadoGlobalService.CerrarMenu();
            NavigationManager.NavigateTo($"/total/{MesaNumero}", forceLoad: false);
        }

        /// <summary>
        /// Saves a copy of the lower list and its selection, then shows the charge overlay; the
        /// outcome later comes back through FinalizarCobroDivision.
        /// </summary>
        private void CobrarDivision()
        {
            EstadoGlobalService.CerrarMenu();

            if (!productosSeleccionados.Any())
            {
                EstadoGlobalService.Notificar("⚠️ No hay productos seleccionados para cobrar.", "error");
                return;
            }

            // The backup holds new objects with only the properties listed here, so later changes
            // to the lower lines do not reach it.
            productosSeleccionadosBackup = productosSeleccionados.Select(p => new PedidoDTO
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
                TipoDevolucion = p.TipoDevolucion,
                Servido = p.Servido,
                Separa = p.Separa,
                PuedeSerAsociado = p.PuedeSerAsociado
            }).ToList();

            lineasSeleccionadasInferiorBackup = lineasSeleccionadasInferior.ToList();

            // Mostrar el visor de cobro sobre esta misma página
            mostrarCobrosDivision = true;
        }

        /// <summary>
        /// Closes the charge overlay. A failed charge rebuilds the lower list and its selection
        /// from the backup; a successful one empties the lower list. The upper list is left as it
        /// is in both cases.
        /// </summary>
        private void FinalizarCobroDivision(bool exito)
        {
            EstadoGlobalService.CerrarMenu();

            mostrarCobrosDivision = false;

            if (!exito)
            {
                // New objects are built again from the backup, so edits after a restore leave the
                // backup untouched for a later attempt.
                productosSeleccionados = productosSeleccionadosBackup.Select(p => new PedidoDTO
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
                    TipoDevolucion = p.TipoDevolucion,
                    Servido = p.Servido,
                    Separa = p.Separa,
                    PuedeSerAsociado = p.PuedeSerAsociado
                }).ToList();

                lineasSeleccionadasInferior = lineasSeleccionadasInferiorBackup.ToList();
            }
            else
            {
                productosSeleccionados.Clear();
                lineasSeleccionadasInferior.Clear();
            }

            //  Asegura que la vista se actualice al cerrar el overlay
            StateHasChanged();
        }

    }
}
