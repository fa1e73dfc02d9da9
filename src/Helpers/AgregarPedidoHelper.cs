/*
 * Builds the lines of a table order, a list of PedidoDTO changed in place, as products are picked,
 * with one static method per situation: half-and-half pizzas with their halves and extras,
 * two-part combined products, extras charged to an earlier line, daily stock, manual price,
 * weight, menus, group navigation, merging repeats and plain new lines. The class keeps no state
 * of its own. An AgregarPedidoState passed in by the caller carries the multi-step flows from one
 * call to the next. Most methods return a small record whose first flag says whether they handled
 * the product, so the caller can try them in turn. Size pickers, keypads, discount and surcharge
 * recalculation and table scrolling are reached through caller-supplied delegates, awaited at
 * fixed points after lines change.
 */
using Maitre7Shared.Models.DTOs;
using PrivoLor.Services;
using Microsoft.Extensions.Logging;

namespace PrivoLor.Helpers
{
    public static class AgregarPedidoHelper
    {
        // ──────────────────────────────────────────────────────────────
        //  ESTADO + ATRIBUTOS COMPARTIDOS
        // ──────────────────────────────────────────────────────────────
        public class AgregarPedidoState
        {
            /// <summary>
            /// True from the start of a half-and-half until its second priced half arrives. While
            /// it is set, ProcesarEntradaMientrasMitadMitadAsync takes every pick.
            /// </summary>
            public bool EsperandoMitadMitad { get; set; }
            /// <summary>
            /// Set once both halves are in. From then on, each extra is added straight onto the
            /// parent pizza's price until a non-extra product closes the flow.
            /// </summary>
            public bool EsperandoExtras { get; set; }
            /// <summary>
            /// Counts only halves whose Tipo is not "N". Reaching 2 prices the parent.
            /// </summary>
            public int ContadorProductos { get; set; }
            /// <summary>
            /// Price of the dearest half so far. The parent is charged this, not the sum of the
            /// halves.
            /// </summary>
            public double PrecioMasAlto { get; set; }
            /// <summary>
            /// Total of the extras picked before the halves are complete. It is folded into the
            /// parent's price when the second half arrives.
            /// </summary>
            public double SumaExtras { get; set; }
            /// <summary>
            /// Reference to the parent line inside the order list, so price updates land directly
            /// on that list entry.
            /// </summary>
            public PedidoDTO? PizzaMitadMitad { get; set; }
            /// <summary>
            /// Base product of an open combinado. It is non-null only between
            /// TryIniciarCombinadoAsync and completion or ResetCombinado.
            /// </summary>
            public ProductoDTO? ProductoCombinado { get; set; }
            /// <summary>
            /// Group of the combinado's base product. It is restored when the second part has no
            /// Grupo2 and by ResetCombinado.
            /// </summary>
            public short GrupoOriginal { get; set; }
            /// <summary>
            /// Group the view should switch to next. Null means no change was requested.
            /// </summary>
            public int? GrupoActual { get; set; }
            /// <summary>
            /// Last chosen size name. It is used as a name prefix by the combinado and extra
            /// builders, so a stale value carries into their names until it is overwritten or
            /// cleared.
            /// </summary>
            public string TamanoSeleccionado { get; set; } = "";
            public int CodigoTamanoSeleccionado { get; set; }
            /// <summary>
            /// Linea of the most recently added or affected line, mirrored in the result records.
            /// </summary>
            public int LineaSeleccionada { get; set; }

            /// <summary>
            /// Every half line of the current pizza, "N" halves included. It is cleared on restart
            /// and on close.
            /// </summary>
            public List<PedidoDTO> MitadesPizza { get; } = new();
        }

        // ──────────────────────────────────────────────────────────────
        //  INICIO / PROCESO MIENTRAS MITAD-Y-MITAD
        // ──────────────────────────────────────────────────────────────
        public readonly record struct MitadMitadInitResult(
            bool Iniciado,
            int LineaSeleccionada,
            int? NuevoGrupoActual);

        /// <summary>
        /// Starts a half-and-half only when the product's trimmed name equals "Pizza Mitad y
        /// Mitad", ignoring case. Any other product returns Iniciado false with line -1, so the
        /// caller can try the next handler. On a match it adds a parent line priced at zero, which
        /// ProcesarEntradaMientrasMitadMitadAsync fills in once two priced halves arrive.
        /// </summary>
        public static async Task<MitadMitadInitResult> TryIniciarPizzaMitadMitadAsync(
            ProductoDTO producto,
            string tamanoSeleccionado,
            int codigoTamanoSeleccionado,
            double precioSeleccionado,
            int nivelSeleccionado,
            int mesaNumero,
            int camarero,
            List<PedidoDTO> pedido,
            AgregarPedidoState state,
            Func<Task>? desplazarTablaAlFinal)
        {
            // A null product or null name compares unequal here, so it returns before any
            // dereference below.
            if (!string.Equals(producto?.Nombre?.Trim(), "Pizza Mitad y Mitad", StringComparison.OrdinalIgnoreCase))
                return new MitadMitadInitResult(false, -1, null);

            // Starting again discards any half-and-half still in progress, including its collected
            // halves and extras total, and arms EsperandoMitadMitad so the next picks are treated
            // as halves.
            ResetMitadMitad(state);

            var nuevaLinea = new PedidoDTO
            {
                CodigoProducto = producto.Codigo,
                Nombre = string.IsNullOrWhiteSpace(tamanoSeleccionado)
                    ? producto.Nombre
                    : $"{tamanoSeleccionado} {producto.Nombre}",
                Grupo = (int)producto.Grupo,
                Cantidad = 1,
                PrecioUnitario = 0,
                ImporteLinea = 0,
                Linea = pedido.Count + 1,
                PrecioNivel = nivelSeleccionado,
                Tipo = producto.Tipo,
                CodigoMenuPadre = 0,
                Peso = 0,
                PrecioReal = precioSeleccionado,
                NrMesa = mesaNumero,
                Cocina = producto.Cocina,
                Camarero = camarero,
                Tamano = codigoTamanoSeleccionado,
                GrupoCocina = producto.GrupoCocina
            };

            pedido.Add(nuevaLinea);
            // The same object is kept in state, so later price changes made through state appear
            // in the order list without searching for the line.
            state.PizzaMitadMitad = nuevaLinea;
            state.LineaSeleccionada = nuevaLinea.Linea;

            if (desplazarTablaAlFinal != null)
                await desplazarTablaAlFinal();

            // A nonzero Grupo2 becomes the group to show next. Zero yields null.
            state.GrupoActual = producto.Grupo2 != 0 ? (int?)producto.Grupo2 : null;

            return new MitadMitadInitResult(true, state.LineaSeleccionada, state.GrupoActual);
        }

        /// <summary>
        /// Puts state at the start of a half-and-half: waiting for halves, no extras phase, zero
        /// counters and totals. ProductoCombinado, the group fields and the size fields are left
        /// untouched.
        /// </summary>
        private static void ResetMitadMitad(AgregarPedidoState s)
        {
            s.EsperandoMitadMitad = true;
            s.EsperandoExtras = false;
            s.ContadorProductos = 0;
            s.PrecioMasAlto = 0;
            s.SumaExtras = 0;
            s.PizzaMitadMitad = null;
            s.MitadesPizza.Clear();
        }

        /// <summary>
        /// ActivadoEsperandoExtras reports whether the extras phase is on after the call.
        /// NuevoGrupoActual is the product's Grupo2, or null when that is zero.
        /// </summary>
        public readonly record struct MitadMitadProcessResult(
            bool Procesado,
            int? LineaSeleccionada,
            int? NuevoGrupoActual,
            bool ActivadoEsperandoExtras);

        /// <summary>
        /// Handles each pick while a half-and-half is open. It returns Procesado false when nothing
        /// is waiting or no parent line exists, so the product falls through to other handlers.
        /// Extras (Tipo "Ex") become child lines and raise SumaExtras, and anything else becomes a
        /// half. After the second priced half, the parent is priced as the dearest half plus the
        /// extras so far, and state moves to waiting for extras.
        /// </summary>
        public static async Task<MitadMitadProcessResult> ProcesarEntradaMientrasMitadMitadAsync(
            ProductoDTO producto,
            string tamanoSeleccionado,
            int codigoTamanoSeleccionado,
            double precioSeleccionado,
            int nivelSeleccionado,
            int mesaNumero,
            int camarero,
            List<PedidoDTO> pedido,
            AgregarPedidoState state,
            Func<Task>? desplazarTablaAlFinal)
        {
            if (!state.EsperandoMitadMitad || state.PizzaMitadMitad == null)
                return new MitadMitadProcessResult(false, null, null, false);

            // The extra test ignores case, while the Tipo "N" tests further down are
            // case-sensitive.
            if (string.Equals(producto.Tipo, "Ex", StringComparison.OrdinalIgnoreCase))
            {
                // Extras picked before both halves are in only build up here. They reach the
                // parent when the second half sets its price.
                state.SumaExtras += precioSeleccionado;

                // Child line with no price of its own. PrecioReal holds the extra's price,
                // CodigoMenuPadre links it to the parent's Linea, and no Tamano is set.
                var lineaEx = new PedidoDTO
                {
                    CodigoProducto = producto.Codigo,
                    Nombre = "Extra-" + producto.Nombre,
                    Grupo = (int)producto.Grupo,
                    Cantidad = 1,
                    PrecioUnitario = 0,
                    ImporteLinea = 0,
                    Linea = pedido.Count + 1,
                    PrecioNivel = nivelSeleccionado,
                    Tipo = producto.Tipo,
                    CodigoMenuPadre = state.PizzaMitadMitad.Linea,
                    Peso = 0,
                    PrecioReal = precioSeleccionado,
                    NrMesa = mesaNumero,
                    Cocina = producto.Cocina,
                    Camarero = camarero,
                    GrupoCocina = producto.GrupoCocina
                };

                pedido.Add(lineaEx);

                var nuevoGrupo = producto.Grupo2 != 0 ? (int?)producto.Grupo2 : null;
                state.LineaSeleccionada = lineaEx.Linea;

                if (desplazarTablaAlFinal != null)
                    await desplazarTablaAlFinal();

                // Si ya esperábamos extras, sumar al total de la padre inmediatamente
                if (state.EsperandoExtras && state.PizzaMitadMitad != null)
                {
                    state.PizzaMitadMitad.PrecioUnitario += precioSeleccionado;
                    state.PizzaMitadMitad.ImporteLinea += precioSeleccionado;
                    state.PizzaMitadMitad.PrecioReal += precioSeleccionado;
                }

                return new MitadMitadProcessResult(true, state.LineaSeleccionada, nuevoGrupo, state.EsperandoExtras);
            }
            else
            {
                // Puts the size in front when one is chosen: "Grande" and "Barbacoa" give "Grande
                // Barbacoa". With no size it is just the product name.
                string nombreSinTamano = string.IsNullOrWhiteSpace(tamanoSeleccionado)
                    ? producto.Nombre
                    : $"{tamanoSeleccionado} {producto.Nombre}";

                // Tipo "N" lines keep the bare product name. Others get "Mitad " in front, so the
                // example becomes "Mitad Grande Barbacoa".
                string nombreMitadConTamano = producto.Tipo == "N"
                    ? producto.Nombre
                    : $"Mitad {nombreSinTamano}";

                var nuevaMitad = new PedidoDTO
                {
                    CodigoProducto = producto.Codigo,
                    Nombre = nombreMitadConTamano,
                    Grupo = (int)producto.Grupo,
                    Cantidad = 1,
                    PrecioUnitario = 0,
                    ImporteLinea = 0,
                    Linea = pedido.Count + 1,
                    PrecioNivel = nivelSeleccionado,
                    Tipo = producto.Tipo,
                    CodigoMenuPadre = state.PizzaMitadMitad.Linea,
                    Peso = 0,
                    PrecioReal = precioSeleccionado,
                    NrMesa = mesaNumero,
                    Cocina = producto.Cocina,
                    Camarero = camarero,
                    Tamano = codigoTamanoSeleccionado,
                    GrupoCocina = producto.GrupoCocina
                };

                pedido.Add(nuevaMitad);
                // Every half is collected here, including Tipo "N" ones, even though those do not
                // count toward the two needed.
                state.MitadesPizza.Add(nuevaMitad);

                var nuevoGrupoActual = producto.Grupo2 != 0 ? (int?)producto.Grupo2 : null;
                state.LineaSeleccionada = nuevaMitad.Linea;

                if (desplazarTablaAlFinal != null)
                    await desplazarTablaAlFinal();

                // tipo N: no participa en cálculo de precio padre
                if (producto.Tipo == "N")
                    return new MitadMitadProcessResult(true, state.LineaSeleccionada, nuevoGrupoActual, state.EsperandoExtras);

                // Example: halves at 9.50 and 11.00 leave PrecioMasAlto at 11.00 and
                // ContadorProductos at 2.
                state.PrecioMasAlto = Math.Max(state.PrecioMasAlto, precioSeleccionado);
                state.ContadorProductos++;

                // Only the second counted half closes the halves phase. With 1.50 of extras
                // already picked, the parent gets 11.00 + 1.50 = 12.50 in PrecioUnitario,
                // ImporteLinea and PrecioReal. Because EsperandoMitadMitad is then false, this
                // method returns unprocessed from now on, and later extras go to
                // ProcesarExtraMientrasEsperandoExtrasAsync.
                if (state.ContadorProductos == 2 && state.PizzaMitadMitad != null)
                {
                    state.EsperandoMitadMitad = false;
                    state.EsperandoExtras = true;

                    double total = state.PrecioMasAlto + state.SumaExtras;
                    state.PizzaMitadMitad.PrecioUnitario = total;
                    state.PizzaMitadMitad.ImporteLinea = total;
                    state.PizzaMitadMitad.PrecioReal = total;

                    return new MitadMitadProcessResult(true, state.LineaSeleccionada, nuevoGrupoActual, true);
                }

                // Only one counted half so far, so the parent stays at zero and the flow keeps
                // waiting for halves.
                return new MitadMitadProcessResult(true, state.LineaSeleccionada, nuevoGrupoActual, false);
            }
        }

        // ──────────────────────────────────────────────────────────────
        //  EXTRAS ESPERANDO EXTRAS (post mitad-y-mitad)
        // ──────────────────────────────────────────────────────────────
        public readonly record struct ExtraEsperandoResult(
            bool Procesado,
            int? LineaSeleccionada,
            int? NuevoGrupoActual);

        /// <summary>
        /// Runs after the halves are complete. Each extra becomes a child of the parent pizza, and
        /// its price is added straight onto the parent's three price fields. Non-extra products, or
        /// no open extras phase, return Procesado false. CerrarMitadMitadSiNoEsExtra is the method
        /// that ends this phase when a non-extra arrives.
        /// </summary>
        public static async Task<ExtraEsperandoResult> ProcesarExtraMientrasEsperandoExtrasAsync(
            ProductoDTO producto,
            double precioSeleccionado,
            int nivelSeleccionado,
            int mesaNumero,
            int camarero,
            List<PedidoDTO> pedido,
            AgregarPedidoState state,
            Func<Task>? desplazarTablaAlFinal,
            Func<Task>? aplicarDescuentoAsync = null,
            Func<Task>? aplicarIncrementoAsync = null)
        {
            if (!state.EsperandoExtras || !string.Equals(producto.Tipo, "Ex", StringComparison.OrdinalIgnoreCase))
                return new ExtraEsperandoResult(false, null, null);

            var lineaEx = new PedidoDTO
            {
                CodigoProducto = producto.Codigo,
                Nombre = "Extra-" + producto.Nombre,
                Grupo = (int)producto.Grupo,
                Cantidad = 1,
                PrecioUnitario = 0,
                ImporteLinea = 0,
                Linea = pedido.Count + 1,
                PrecioNivel = nivelSeleccionado,
                Tipo = producto.Tipo,
                CodigoMenuPadre = state.PizzaMitadMitad?.Linea ?? 0,
                Peso = 0,
                PrecioReal = precioSeleccionado,
                NrMesa = mesaNumero,
                Cocina = producto.Cocina,
                Camarero = camarero,
                GrupoCocina = producto.GrupoCocina
            };

            pedido.Add(lineaEx);
            state.LineaSeleccionada = lineaEx.Linea;

            var nuevoGrupo = producto.Grupo2 != 0 ? (int?)producto.Grupo2 : null;

            // These callbacks are awaited before the parent's price is raised below, so any
            // recalculation they do over the list runs while the parent still lacks this extra's
            // amount.
            if (aplicarDescuentoAsync != null) await aplicarDescuentoAsync();
            if (aplicarIncrementoAsync != null) await aplicarIncrementoAsync();
            if (desplazarTablaAlFinal != null) await desplazarTablaAlFinal();

            // Sumar a la padre de inmediato
            if (state.PizzaMitadMitad != null)
            {
                state.PizzaMitadMitad.PrecioUnitario += precioSeleccionado;
                state.PizzaMitadMitad.ImporteLinea += precioSeleccionado;
                state.PizzaMitadMitad.PrecioReal += precioSeleccionado;
            }

            return new ExtraEsperandoResult(true, state.LineaSeleccionada, nuevoGrupo);
        }

        // Resetear estado al seleccionar otro producto que no sea Ex mientras esperaba extras
        public static bool CerrarMitadMitadSiNoEsExtra(ProductoDTO producto, AgregarPedidoState state)
        {
            // Returns true only when it actually closes an extras phase. A further extra, or no
            // open phase, leaves state alone and returns false, so the caller knows whether the
            // flow just ended.
            if (!state.EsperandoExtras) return false;
            if (string.Equals(producto.Tipo, "Ex", StringComparison.OrdinalIgnoreCase)) return false;

            // ContadorProductos is not zeroed here. ResetMitadMitad does that when the next
            // half-and-half starts.
            state.EsperandoExtras = false;
            state.EsperandoMitadMitad = false;
            state.PizzaMitadMitad = null;
            state.MitadesPizza.Clear();
            state.SumaExtras = 0;
            state.PrecioMasAlto = 0;
            return true;
        }

        // ──────────────────────────────────────────────────────────────
        //  FALLBACK PARA NOMBRE
        // ──────────────────────────────────────────────────────────────
        public static async Task<string?> AsegurarNombreProductoAsync(
            string? nombreActual,
            Func<string, Task<string?>> abrirTecladoTexto)
        {
            // A whitespace-only name counts as missing. The keyboard opens with the label
            // "producto", and a blank or cancelled entry yields null, which the caller must
            // handle.
            if (!string.IsNullOrWhiteSpace(nombreActual))
                return nombreActual;

            var nuevo = await abrirTecladoTexto("producto");
            if (string.IsNullOrWhiteSpace(nuevo))
                return null;

            return nuevo;
        }

        // ──────────────────────────────────────────────────────────────
        //  SELECCIÓN DE TAMAÑO
        // ──────────────────────────────────────────────────────────────
        public readonly record struct SeleccionTamanoResult(
            bool Seleccionado,
            string Nombre,
            int Codigo,
            double NuevoPrecio);

        /// <summary>
        /// Asks for a size only for products not of Tipo "N" that have at least one of Activa1,
        /// Activa2 or Activa3 set. The price is picked by level: 1 to 4 pick precio1 to precio4,
        /// and any other level, 0 included, picks precio1. The chosen name and code are also stored
        /// in state for later name building.
        /// </summary>
        public static async Task<SeleccionTamanoResult> SeleccionarTamanoSiProcedeAsync(
            ProductoDTO producto,
            int nivelSeleccionado,
            bool hayCombinadoPendiente,
            Func<ProductoDTO, Task<(string nombre, int codigo, double precio1, double precio2, double precio3, double precio4)?>> selectorTamano,
            AgregarPedidoState state)
        {
            if (producto.Tipo == "N")
                return new SeleccionTamanoResult(false, "", 0, 0);

            if (!producto.Activa1 && !producto.Activa2 && !producto.Activa3)
                return new SeleccionTamanoResult(false, "", 0, 0);

            var tamano = await selectorTamano(producto);
            // A cancelled picker returns Seleccionado false without touching state, so any earlier
            // size stays there.
            if (tamano == null)
                return new SeleccionTamanoResult(false, "", 0, 0);

            var precioTamano = nivelSeleccionado switch
            {
                1 => tamano.Value.precio1,
                2 => tamano.Value.precio2,
                3 => tamano.Value.precio3,
                4 => tamano.Value.precio4,
                _ => tamano.Value.precio1
            };

            state.TamanoSeleccionado = tamano.Value.nombre;
            state.CodigoTamanoSeleccionado = tamano.Value.codigo;

            return new SeleccionTamanoResult(true, tamano.Value.nombre, tamano.Value.codigo, precioTamano);
        }

        // ──────────────────────────────────────────────────────────────
        //  INICIAR COMBINADO  (línea "Base con ")
        // ──────────────────────────────────────────────────────────────
        public readonly record struct IniciarCombinadoResult(
            bool Iniciado,
            int LineaSeleccionada,
            int? NuevoGrupoActual);

        /// <summary>
        /// Opens a combined product for Tipo "C". It writes a base line named "&lt;name&gt; con "
        /// carrying the base price and remembers the product, so TryCompletarCombinadoAsync can
        /// finish that same line with the second product.
        /// </summary>
        public static async Task<IniciarCombinadoResult> TryIniciarCombinadoAsync(
            ProductoDTO producto,
            string nombrePedido,
            double precioSeleccionado,
            int nivelSeleccionado,
            int mesaNumero,
            int camarero,
            List<PedidoDTO> pedido,
            AgregarPedidoState state,
            Func<Task>? desplazarTablaAlFinal)
        {
            // A combinado already open means this pick is the second part. Returning false lets
            // TryCompletarCombinadoAsync take it, and only one combinado can be open at a time.
            if (state.ProductoCombinado != null)
                return new IniciarCombinadoResult(false, -1, null);

            if (!string.Equals(producto.Tipo, "C", StringComparison.OrdinalIgnoreCase))
                return new IniciarCombinadoResult(false, -1, null);

            // GrupoOriginal is saved so completion can return to it when the second product has no
            // Grupo2 of its own.
            state.GrupoOriginal = producto.Grupo;
            state.GrupoActual = producto.Grupo2 != 0 ? (int?)producto.Grupo2 : null;

            // The size prefix comes from state.TamanoSeleccionado, not from a parameter, so the
            // size must be stored beforehand. The trailing " con ", as in "Grande Bocadillo con ",
            // is the marker that completion and EsLineaBaseDeCombinado search for.
            var nuevaLinea = new PedidoDTO
            {
                CodigoProducto = producto.Codigo,
                Nombre = string.IsNullOrEmpty(state.TamanoSeleccionado)
                    ? nombrePedido + " con "
                    : $"{state.TamanoSeleccionado} {nombrePedido} con ",
                Cantidad = 1,
                PrecioUnitario = precioSeleccionado,
                ImporteLinea = precioSeleccionado,
                Linea = pedido.Count + 1,
                PrecioNivel = nivelSeleccionado,
                Tipo = producto.Tipo,
                CodigoMenuPadre = 0,
                Peso = 0,
                NrMesa = mesaNumero,
                TipoIVA = producto.IvaVenta,
                Cocina = producto.Cocina,
                Grupo = (int)producto.Grupo,
                Camarero = camarero,
                GrupoCocina = producto.GrupoCocina,
                LimiteDia = producto.LimiteDia
            };

            pedido.Add(nuevaLinea);
            state.ProductoCombinado = producto;
            state.LineaSeleccionada = nuevaLinea.Linea;

            if (desplazarTablaAlFinal != null)
                await desplazarTablaAlFinal();

            return new IniciarCombinadoResult(true, state.LineaSeleccionada, state.GrupoActual);
        }

        // Completa el combinado con el segundo producto (modifica la línea abierta)
        public readonly record struct CompletarCombinadoResult(
            bool Completado,
            int? NuevoGrupoActual);

        /// <summary>
        /// Finishes the open combinado with any product not of Tipo "C". The second product's price
        /// is added to the base line and its name is appended. With sizes, the price is the chosen
        /// size's precio4, otherwise producto.Precio3, whatever the level.
        /// </summary>
        public static async Task<CompletarCombinadoResult> TryCompletarCombinadoAsync(
            ProductoDTO producto,
            int nivelSeleccionado,
            Func<ProductoDTO, Task<(string nombre, int codigo, double precio1, double precio2, double precio3, double precio4)?>> selectorTamano,
            List<PedidoDTO> pedido,
            AgregarPedidoState state,
            ILogger? logger,
            Func<Task>? aplicarDescuentoAsync = null,
            Func<Task>? aplicarIncrementoAsync = null)
        {
            if (state.ProductoCombinado == null)
                return new CompletarCombinadoResult(false, null);

            // A "C" product cannot complete a combinado. It returns false and leaves the combinado
            // open.
            if (string.Equals(producto.Tipo, "C", StringComparison.OrdinalIgnoreCase))
                return new CompletarCombinadoResult(false, null);

            double precioSegundo = producto.Precio3;

            if (producto.Activa1 || producto.Activa2 || producto.Activa3)
            {
                var tamano = await selectorTamano(producto);
                // Cancelling keeps ProductoCombinado set, so the next pick still targets the open
                // base line.
                if (tamano == null)
                    return new CompletarCombinadoResult(false, null);

                state.CodigoTamanoSeleccionado = tamano.Value.codigo;
                precioSegundo = tamano.Value.precio4;
                state.TamanoSeleccionado = tamano.Value.nombre;
            }

            // Takes the latest line of the base product that still ends in " con ". If none
            // matches, nothing is renamed or repriced, yet the combinado is still closed below.
            var lineaCombinada = pedido.LastOrDefault(p => p.CodigoProducto == state.ProductoCombinado.Codigo && p.Nombre.EndsWith(" con "));

            if (lineaCombinada != null)
            {
                // Replace strips every " con ". Example: "Grande Bocadillo con " becomes "Grande
                // Bocadillo", and with size "Pequeño" and product "Jamón" the final name is
                // "Grande Bocadillo Pequeño Jamón". An empty stored size leaves a double space
                // inside the name, since Trim only cuts the ends.
                string nombreBase = lineaCombinada.Nombre.Replace(" con ", "");
                string nombreFinal = $"{nombreBase} {state.TamanoSeleccionado} {producto.Nombre}".Trim();

                lineaCombinada.Nombre = nombreFinal;
                lineaCombinada.PrecioUnitario += precioSegundo;
                lineaCombinada.ImporteLinea += precioSegundo;
                // Articulo2 records the second product's code on the same line, because no
                // separate line is created for it.
                lineaCombinada.Articulo2 = producto.Codigo;

                logger?.LogInformation("➕(Combinado) L{Linea} Base:[{CodigoBase}] + Segundo:[{Codigo2}] NombreFinal:\"{Nombre}\" PU:{PU:0.00} Importe:{Imp:0.00} Nivel:{Nivel} Grupo:{Grupo} IVA:{IVA}",
                    lineaCombinada.Linea,
                    lineaCombinada.CodigoProducto,
                    producto.Codigo,
                    lineaCombinada.Nombre,
                    lineaCombinada.PrecioUnitario,
                    lineaCombinada.ImporteLinea,
                    lineaCombinada.PrecioNivel,
                    lineaCombinada.Grupo,
                    lineaCombinada.TipoIVA);
            }

            // The next group is the second product's Grupo2, or the saved GrupoOriginal when that
            // is zero. Unlike the other methods, this never yields null.
            int? siguienteGrupo = producto.Grupo2 != 0 ? (int)producto.Grupo2 : (int)state.GrupoOriginal;
            state.GrupoActual = siguienteGrupo;
            state.ProductoCombinado = null;

            if (aplicarDescuentoAsync != null) await aplicarDescuentoAsync();
            if (aplicarIncrementoAsync != null) await aplicarIncrementoAsync();

            return new CompletarCombinadoResult(true, siguienteGrupo);
        }

        // ──────────────────────────────────────────────────────────────
        //  EXTRA NORMAL (no combinado, no mitad y mitad)
        // ──────────────────────────────────────────────────────────────
        public readonly record struct ExtraNormalResult(
            bool Procesado,
            int? LineaSeleccionada,
            int? NuevoGrupoActual);

        /// <summary>
        /// Charges an extra to the most recent ordinary line when no half-and-half or combinado
        /// applies. The price goes onto that base line, and a zero-priced "Extra-..." line records
        /// it, with PrecioReal holding the price. It needs a Tipo "Ex" product and a non-empty
        /// order. precioForzado and nombreProductoForzado override the level price and the product
        /// name.
        /// </summary>
        public static async Task<ExtraNormalResult> ProcesarExtraFueraDeMitadMitadAsync(
            ProductoDTO producto,
            int nivelSeleccionado,
            int mesaNumero,
            int camarero,
            List<PedidoDTO> pedido,
            AgregarPedidoState state,
            Func<ProductoDTO, Task<(string nombre, int codigo, double precio1, double precio2, double precio3, double precio4)?>> selectorTamano,
            Func<Task>? desplazarTablaAlFinal,
            ILogger? logger = null,
            Func<Task>? aplicarDescuentoAsync = null,
            Func<Task>? aplicarIncrementoAsync = null,
            string? nombreProductoForzado = null,
            double? precioForzado = null)
        {
            if (!producto.Tipo.Equals("Ex", StringComparison.OrdinalIgnoreCase) || !pedido.Any())
                return new ExtraNormalResult(false, null, null);

            // The level prices are offset by one: level 1 uses Precio, 2 uses Precio1, 3 uses
            // Precio2, 4 uses Precio3, and anything else uses Precio. When the product has sizes,
            // the size price below replaces even a forced price.
            double precioFijado = precioForzado ?? (nivelSeleccionado switch
            {
                1 => producto.Precio,
                2 => producto.Precio1,
                3 => producto.Precio2,
                4 => producto.Precio3,
                _ => producto.Precio
            });

            if (producto.Activa1 || producto.Activa2 || producto.Activa3)
            {
                var tamano = await selectorTamano(producto);
                if (tamano == null)
                    return new ExtraNormalResult(false, null, null);

                state.TamanoSeleccionado = tamano.Value.nombre;
                state.CodigoTamanoSeleccionado = tamano.Value.codigo;

                precioFijado = nivelSeleccionado switch
                {
                    1 => tamano.Value.precio1,
                    2 => tamano.Value.precio2,
                    3 => tamano.Value.precio3,
                    4 => tamano.Value.precio4,
                    _ => tamano.Value.precio1
                };
            }
            else
            {
                // Clearing the size keeps one left from an earlier product out of this extra's
                // name.
                state.TamanoSeleccionado = "";
                state.CodigoTamanoSeleccionado = 0;
            }

            var lineaBase = pedido.LastOrDefault(p =>
                    (p.Tipo ?? "").Trim().ToUpperInvariant() != "EX" &&
                    (p.Tipo ?? "").Trim().ToUpperInvariant() != "N" &&
                    (p.Tipo ?? "").Trim().ToUpperInvariant() != "D" &&
                    (p.Tipo ?? "").Trim().ToUpperInvariant() != "I" &&
                    (p.Tipo ?? "").Trim().ToUpperInvariant() != "S")
                ;

            if (lineaBase == null)
            {
                logger?.LogWarning("Extra sin destino válido. Mesa:{Mesa} Extra:[{Codigo}] {Nombre}",
                    mesaNumero, producto.Codigo, producto.Nombre);
                // With no target, Procesado is still true with no line, so the extra is consumed
                // without being added and only a warning is logged.
                return new ExtraNormalResult(true, null, null);
            }

            lineaBase.PrecioUnitario += precioFijado;
            lineaBase.ImporteLinea += precioFijado;

            string nombreBase = string.IsNullOrWhiteSpace(nombreProductoForzado)
                ? (producto.Nombre ?? "")
                : nombreProductoForzado;

            // Removes "E-" anywhere in the name, ignoring case, so "E-Queso" with size "Grande"
            // gives "Extra-Grande Queso". A name that ends up empty gives just "Extra", even when
            // a size is set.
            var baseLimpio = nombreBase.Replace("E-", "", StringComparison.OrdinalIgnoreCase).Trim();
            var nombreExtra = string.IsNullOrEmpty(state.TamanoSeleccionado)
                ? $"Extra-{baseLimpio}"
                : $"Extra-{state.TamanoSeleccionado} {baseLimpio}";
            if (string.IsNullOrWhiteSpace(baseLimpio))
                nombreExtra = "Extra";

            // The line's own PrecioUnitario and ImporteLinea stay 0, because the amount was
            // already added to the base line. CodigoMenuPadre is 0 here, unlike the half-and-half
            // extras.
            var nuevaLinea = new PedidoDTO
            {
                CodigoProducto = producto.Codigo,
                Nombre = nombreExtra,
                Cantidad = 1,
                PrecioUnitario = 0,
                ImporteLinea = 0,
                Linea = pedido.Count + 1,
                PrecioNivel = nivelSeleccionado,
                Tipo = producto.Tipo,
                CodigoMenuPadre = 0,
                Peso = 0,
                PrecioReal = precioFijado,
                NrMesa = mesaNumero,
                Cocina = producto.Cocina,
                Camarero = camarero,
                Grupo = (int)producto.Grupo,
                TipoIVA = producto.IvaVenta,
                GrupoCocina = producto.GrupoCocina
            };

            pedido.Add(nuevaLinea);
            state.LineaSeleccionada = nuevaLinea.Linea;

            logger?.LogInformation("➕(Extra Línea) Mesa:{Mesa} Camarero:{Cajero} L{Linea} [{Codigo}] \"{Nombre}\" Tipo:{Tipo} Cant:{Cant} PU:{PU:0.00} Imp:{Imp:0.00} Nivel:{Nivel} Grupo:{Grupo} IVA:{IVA} PrecioReal:{PR:0.00} -> Suma a L{LineaDestino}",
                mesaNumero, camarero,
                nuevaLinea.Linea, nuevaLinea.CodigoProducto, nuevaLinea.Nombre, nuevaLinea.Tipo,
                nuevaLinea.Cantidad, nuevaLinea.PrecioUnitario, nuevaLinea.ImporteLinea,
                nuevaLinea.PrecioNivel, nuevaLinea.Grupo, nuevaLinea.TipoIVA, nuevaLinea.PrecioReal,
                lineaBase.Linea);

            if (aplicarDescuentoAsync != null) await aplicarDescuentoAsync();
            if (aplicarIncrementoAsync != null) await aplicarIncrementoAsync();
            if (desplazarTablaAlFinal != null) await desplazarTablaAlFinal();

            int? nuevoGrupo = producto.Grupo2 != 0 ? (int?)producto.Grupo2 : null;
            return new ExtraNormalResult(true, state.LineaSeleccionada, nuevoGrupo);
        }

        // ──────────────────────────────────────────────────────────────
        //  STOCK
        // ──────────────────────────────────────────────────────────────
        public readonly record struct StockResult(bool Disponible, int UndRestantes);

        /// <summary>
        /// Only products with LimiteDia 1 are checked against live stock. Others return available
        /// with their stored UndLimite and no fetch. A negative count sends an "error" notification
        /// and returns Disponible false, while zero still counts as available. On success, the
        /// fetched count is written back into producto.UndLimite.
        /// </summary>
        public static async Task<StockResult> VerificarStockYActualizarAsync(
            ProductoDTO producto,
            Func<Task<int>> obtenerStockAsync,
            Action<string, string> notificar)
        {
            if (producto.LimiteDia != 1)
                return new StockResult(true, producto.UndLimite);

            int undRestantes = await obtenerStockAsync();
            if (undRestantes < 0)
            {
                notificar("⚠️ Stock agotado: No quedan unidades disponibles.", "error");
                return new StockResult(false, undRestantes);
            }

            producto.UndLimite = undRestantes;
            return new StockResult(true, undRestantes);
        }

        // ──────────────────────────────────────────────────────────────
        //  PRECIO (teclado numérico)
        // ──────────────────────────────────────────────────────────────
        public readonly record struct PrecioManualResult(bool Aceptado, double NuevoPrecio);

        /// <summary>
        /// A price is asked for when the level is 0, no combinado is pending and the type is not
        /// "N" in any case, and always when pvpManual is 1. Not being required and a cancelled
        /// keypad both return Aceptado false with 0.
        /// </summary>
        public static async Task<PrecioManualResult> SolicitarPrecioManualSiRequeridoAsync(
            int nivelSeleccionado,
            bool hayCombinadoPendiente,
            string tipoProducto,
            int pvpManual,
            Func<Task<double?>> abrirTecladoNumerico)
        {
            bool requierePrecio = (nivelSeleccionado == 0
                                 && !hayCombinadoPendiente
                                 && !string.Equals(tipoProducto, "N", StringComparison.OrdinalIgnoreCase))
                                 || pvpManual == 1;

            if (!requierePrecio)
                return new PrecioManualResult(false, 0);

            var precio = await abrirTecladoNumerico();
            if (precio == null)
                return new PrecioManualResult(false, 0);

            return new PrecioManualResult(true, precio.Value);
        }

        // ──────────────────────────────────────────────────────────────
        //  PESO
        // ──────────────────────────────────────────────────────────────
        public readonly record struct PesoResult(
            bool Procesado,
            double PesoSeleccionado,
            double PrecioPesoBase,
            double NuevoPrecioSeleccionado);

        /// <summary>
        /// Applies only to weighed products (Peso 1) that are not menus (Tipo "M"). When it does
        /// not apply, or the keypad is cancelled, it returns Procesado false, weight 1 and the
        /// unchanged price.
        /// </summary>
        public static async Task<PesoResult> ProcesarPesoSiProcedeAsync(
            ProductoDTO producto,
            int nivelSeleccionado,
            double precioSeleccionadoActual,
            Func<string, Task<double?>> abrirTecladoNumericoConPrompt)
        {
            if (producto.Peso != 1 || string.Equals(producto.Tipo, "M", StringComparison.OrdinalIgnoreCase))
                return new PesoResult(false, 1, 0, precioSeleccionadoActual);

            var pesoIngresado = await abrirTecladoNumericoConPrompt("Introduzca el peso");
            if (pesoIngresado == null)
                return new PesoResult(false, 1, 0, precioSeleccionadoActual);

            // The weight is rounded to three decimals. A value that rounds to 0, such as 0.0004,
            // returns weight 0.001 with both prices 0.
            double peso = Math.Round(pesoIngresado.Value, 3);
            if (peso == 0)
                return new PesoResult(true, 0.001, 0, 0);

            // precioPesoBase is the level's list price, with the same offset mapping as extras.
            // The new selected price is the current one times the weight, for example 12.00 ×
            // 0.250 = 3.00.
            double precioPesoBase = nivelSeleccionado switch
            {
                1 => producto.Precio,
                2 => producto.Precio1,
                3 => producto.Precio2,
                4 => producto.Precio3,
                _ => producto.Precio
            };

            double nuevoPrecio = precioSeleccionadoActual * peso;
            return new PesoResult(true, peso, precioPesoBase, nuevoPrecio);
        }

        // ──────────────────────────────────────────────────────────────
        //  MENÚ
        // ──────────────────────────────────────────────────────────────
        public readonly record struct MenuResult(
            bool Procesado,
            bool AbrirDialogoMenu,
            double CodigoProducto,
            string NombreMenu,
            double CodigoMenu,
            int MaximoProductos,
            string Enlazar,
            bool EditandoMenu,
            string TamanoSeleccionadoMenu,
            double PrecioTamanoSeleccionadoMenu,
            int? NavegarAGrupo);

        /// <summary>
        /// Non-menu products return default, so Procesado is false and every field is empty. A menu
        /// with a nonzero Precio asks to open the menu dialog, passing its code as both
        /// CodigoProducto and CodigoMenu plus the current size and price. A zero-priced menu
        /// navigates to Grupo2 if set, or is reported handled with nothing more to do.
        /// </summary>
        public static MenuResult ProcesarMenu(
            ProductoDTO producto,
            string tamanoSeleccionado,
            double precioSeleccionado)
        {
            if (!string.Equals(producto.Tipo, "M", StringComparison.OrdinalIgnoreCase))
                return default;

            if (producto.Precio != 0)
            {
                return new MenuResult(true, true,
                    producto.Codigo, producto.Nombre, producto.Codigo,
                    producto.MaximoProductos, producto.Enlazar,
                    false, tamanoSeleccionado, precioSeleccionado, null);
            }

            if (producto.Grupo2 != 0)
                return new MenuResult(true, false, 0, "", 0, 0, string.Empty, false, "", 0, (int)producto.Grupo2);

            return new MenuResult(true, false, 0, "", 0, 0, string.Empty, false, "", 0, null);
        }

        // ──────────────────────────────────────────────────────────────
        //  NAVEGACIÓN DE GRUPO
        // ──────────────────────────────────────────────────────────────
        public readonly record struct NavegarGrupoResult(bool Procesado, int? GrupoDestino, bool OcultarGrupos);

        /// <summary>
        /// Switches to Grupo2 and hides the groups only when no combinado is pending, so a pending
        /// second part keeps the current view.
        /// </summary>
        public static NavegarGrupoResult IntentarCambiarVistaAGrupo2(ProductoDTO producto, bool hayCombinadoPendiente)
        {
            if (!hayCombinadoPendiente && producto.Grupo2 != 0)
                return new NavegarGrupoResult(true, (int)producto.Grupo2, true);

            return new NavegarGrupoResult(false, null, false);
        }

        // ──────────────────────────────────────────────────────────────
        //  AGRUPAR (incrementar existente)
        // ──────────────────────────────────────────────────────────────
        public readonly record struct AgruparResult(bool Procesado);

        /// <summary>
        /// Merges a repeat into an existing line instead of adding one. This happens only in
        /// "Agrupa" mode (any case), and never for weighed, Tipo "N", NoSuma or kitchen-held
        /// products. Every path without a merge returns Procesado false, so the caller goes on to
        /// add a new line.
        /// </summary>
        public static async Task<AgruparResult> IntentarAgruparProductoAsync(
            List<PedidoDTO> pedido,
            ProductoDTO producto,
            int nivelSeleccionado,
            double precioSeleccionado,
            string nombrePedido,
            string tamanoSeleccionado,
            string modoAgrupa,
            Func<Task>? aplicarDescuentoAsync = null,
            Func<Task>? aplicarIncrementoAsync = null)
        {
            if (!string.Equals(modoAgrupa, "Agrupa", StringComparison.OrdinalIgnoreCase))
                return new AgruparResult(false);
            if (producto.Peso == 1)
                return new AgruparResult(false);
            if (string.Equals(producto.Tipo, "N", StringComparison.OrdinalIgnoreCase))
                return new AgruparResult(false);
            if (producto.NoSuma == 1)
                return new AgruparResult(false);
            if (producto.EsperaCocina == 1)
                return new AgruparResult(false);

            // The key is built the same way AgregarNuevaLineaAsync builds Nombre, so size "Grande"
            // with name "Caña" matches a line named "Grande Caña".
            string nombreClave = string.IsNullOrEmpty(tamanoSeleccionado)
                ? nombrePedido
                : $"{tamanoSeleccionado} {nombrePedido}";

            // Repeated items merge into the first line not held from the kitchen that matches on code,
            // level, unit price and displayed name, including the size prefix. Prices are compared exactly as doubles.
            var productoExistente = pedido.FirstOrDefault(p =>
                p.EsperaCocina != 1 &&
                p.CodigoProducto == producto.Codigo &&
                p.PrecioNivel == nivelSeleccionado &&
                p.PrecioUnitario == precioSeleccionado &&
                p.Nombre == nombreClave);

            if (productoExistente == null)
                return new AgruparResult(false);

            // Quantity rises by one and ImporteLinea by one unit price, while PrecioUnitario stays
            // as it is. For example, 2 at 1.80 with 3.60 becomes 3 with 5.40.
            productoExistente.Cantidad++;
            productoExistente.ImporteLinea += precioSeleccionado;

            if (aplicarDescuentoAsync != null) await aplicarDescuentoAsync();
            if (aplicarIncrementoAsync != null) await aplicarIncrementoAsync();

            return new AgruparResult(true);
        }

        // ──────────────────────────────────────────────────────────────
        //  NUEVA LÍNEA (fallback)
        // ──────────────────────────────────────────────────────────────
        public readonly record struct NuevaLineaResult(bool Agregada, int LineaSeleccionada);

        /// <summary>
        /// Default path: appends a complete line for the product and returns its Linea. Weighed
        /// products store the weight as Cantidad and precioPeso as PrecioUnitario. Others get
        /// Cantidad 1 and the selected price.
        /// </summary>
        public static async Task<NuevaLineaResult> AgregarNuevaLineaAsync(
            ProductoDTO producto,
            string nombrePedido,
            string tamanoSeleccionado,
            int codigoTamanoSeleccionado,
            double precioSeleccionado,
            double precioPeso,
            double pesoSeleccionado,
            int nivelSeleccionado,
            int mesaNumero,
            bool appRegistrada,
            List<PedidoDTO> pedido,
            IEstadoGlobalService estadoGlobalService,
            ILogger logger,
            HashSet<short> gruposTapasAsociables,
            Func<Task>? aplicarDescuentoAsync = null,
            Func<Task>? aplicarIncrementoAsync = null,
            Func<Task>? desplazarTablaAlFinal = null)
        {
            // PuedeSerAsociado is true when the product's group is in the supplied set.
            bool asociado = gruposTapasAsociables.Contains(producto.Grupo);

            // Tipo "N" lines take Cocina and GrupoCocina from the last line not of Tipo "N",
            // falling back to the product's own values when there is none. Separa is 10 only for a
            // Tipo "N" product with Bolsa 1. Camarero is taken from the global service, or 0 when
            // no waiter is set.
            var nueva = new PedidoDTO
            {
                CodigoProducto = producto.Codigo,
                Nombre = string.IsNullOrEmpty(tamanoSeleccionado)
                    ? nombrePedido
                    : $"{tamanoSeleccionado} {nombrePedido}",
                Cantidad = producto.Peso == 1 ? pesoSeleccionado : 1,
                PrecioUnitario = producto.Peso == 1 ? precioPeso : precioSeleccionado,
                ImporteLinea = appRegistrada
                    ? precioSeleccionado
                    : Math.Round(new Random().NextDouble() * (10.00 - 1.00) + 1.00, 2),
                Linea = pedido.Count + 1,
                PrecioNivel = nivelSeleccionado,
                Tipo = producto.Tipo,
                CodigoMenuPadre = 0,
                Peso = producto.Peso == 1 ? 1 : 0,
                LimiteDia = producto.LimiteDia,
                Grupo = (int)producto.Grupo,
                GrupoAsociado = producto.GrupoAsociado,
                PuedeSerAsociado = asociado,
                NrMesa = mesaNumero,
                TipoIVA = producto.IvaVenta,
                Cocina = producto.Tipo == "N"
                    ? pedido.LastOrDefault(p => p.Tipo != "N")?.Cocina ?? producto.Cocina
                    : producto.Cocina,
                Camarero = estadoGlobalService.CamareroActual?.Cajero ?? 0,
                Tamano = codigoTamanoSeleccionado,
                GrupoCocina = producto.Tipo == "N"
                    ? pedido.LastOrDefault(p => p.Tipo != "N")?.GrupoCocina ?? producto.GrupoCocina
                    : producto.GrupoCocina,
                NoImprimirFactura = producto.NoImprimirFactura,
                Separa = (short)(producto.Bolsa == 1 && producto.Tipo == "N" ? 10 : 0),
                EsperaCocina = producto.EsperaCocina
            };

            pedido.Add(nueva);

            logger.LogInformation("➕ Mesa:{Mesa} Camarero:{Cajero} L{Linea} [{Codigo}] \"{Nombre}\" Tipo:{Tipo} Cant:{Cant:0.###} PU:{PU:0.00} Imp:{Imp:0.00} Nivel:{Nivel} Grupo:{Grupo} IVA:{IVA}",
                mesaNumero, estadoGlobalService.CamareroActual?.Cajero ?? 0,
                nueva.Linea, nueva.CodigoProducto, nueva.Nombre, nueva.Tipo,
                nueva.Cantidad, nueva.PrecioUnitario, nueva.ImporteLinea,
                nueva.PrecioNivel, nueva.Grupo, nueva.TipoIVA);

            // Recalculation and scrolling run after the line is in the list and logged, so they
            // see it.
            if (aplicarDescuentoAsync != null) await aplicarDescuentoAsync();
            if (aplicarIncrementoAsync != null) await aplicarIncrementoAsync();
            if (desplazarTablaAlFinal != null) await desplazarTablaAlFinal();

            return new NuevaLineaResult(true, nueva.Linea);
        }

        // ──────────────────────────────────────────────────────────────
        //  UTILIDAD COMPARTIDA — reconocer la línea base de un combinado
        // ──────────────────────────────────────────────────────────────
        public static bool EsLineaBaseDeCombinado(PedidoDTO? linea, AgregarPedidoState? state)
        {
            // True only while a combinado is open and the line is Tipo "C", has the open product's
            // code, and still ends with " con ". The codes are doubles compared within
            // double.Epsilon, which means equal. Once TryCompletarCombinadoAsync renames the line,
            // it no longer matches.
            if (state?.ProductoCombinado == null || linea == null) return false;
            return string.Equals(linea.Tipo, "C", StringComparison.OrdinalIgnoreCase)
                   && Math.Abs(linea.CodigoProducto - state.ProductoCombinado.Codigo) < double.Epsilon
                   && (linea.Nombre?.EndsWith(" con ", StringComparison.Ordinal) ?? false);
        }

        /// <summary>
        /// Abandons an open combinado by clearing the product and the size. The view returns to
        /// GrupoOriginal unless that is 0, in which case GrupoActual keeps its value. The base line
        /// already in the order is not removed.
        /// </summary>
        public static void ResetCombinado(AgregarPedidoState? s)
        {
            if (s == null) return;
            s.ProductoCombinado = null;
            if (s.GrupoOriginal != 0)
                s.GrupoActual = s.GrupoOriginal;
            s.TamanoSeleccionado = "";
            s.CodigoTamanoSeleccionado = 0;
        }
    }
}
