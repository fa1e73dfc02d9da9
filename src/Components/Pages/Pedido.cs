/*
 * Handles the interactive actions of an order page that keeps the order in memory as the list
 * pedido. These actions include appending copies of given lines and sending them, adding products
 * and diner lines, picking the price level by priority, assigning a client, switching kitchen
 * grouping, moving between groups and subgroups, and editing the selected line's weight, menu
 * components, quantity or price. Most edits find their target through LineaSeleccionada matched
 * against each line's Linea number, so those numbers must stay unique. Dialogs open and close by
 * setting boolean flags before a rerender. Server calls go through CargarConReintento or
 * EjecutarConReintento.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7.Shared.Models.Enums;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Helpers;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoLor.Components.Pages;

public partial class Pedido : BaseComponentWithReintento
{
    /// <summary>
    /// Appends one line to pedido for each given line, then sends the whole order through
    /// AceptarEnvioPedido. Quantity and unit price are copied as given, not negated. The amount is
    /// rounded to two decimals, so a unit price of 2.50 with quantity 3 gives 7.50 in both
    /// ImporteLinea and PrecioReal.
    /// </summary>
    private async Task AgregarLineasAnulacion(List<PedidoDTO> lineasNegativas)
    {
        // The dialog is closed first, so the cancelled or empty path below also hides it.
        mostrarDialogoAnularPedido = false;

        if (lineasNegativas == null || !lineasNegativas.Any())
        {
            Logger.LogInformation("🧹 Anulación cancelada o sin líneas. Mesa:{Mesa}", MesaNumero);
            return;
        }

        // The store code comes from device preferences and falls back to 1 when the key was never
        // stored.
        var nrTienda = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1);
        // The invoice number decides below whether the new lines are flagged LineaNegativa, so it
        // is loaded before any line is built.
        var nrFactura = await CargarConReintento(
            () => MesaServicio.ObtenerNumeroFacturaAsync(MesaNumero, nrTienda),
            operacionNombre: "AgregarLineasAnulacion");

        Logger.LogInformation(
            "🧹 Iniciando ANULACIÓN de último pedido → Mesa:{Mesa} · Líneas a anular:{Lineas} · NrFacturaActual:{NrFac}",
            MesaNumero, lineasNegativas.Count, nrFactura);

        // This sum is used only in the closing log entry.
        double totalAnulado = 0;

        foreach (var origen in lineasNegativas)
        {
            var importeNeg = Math.Round(origen.PrecioUnitario * origen.Cantidad, 2);
            totalAnulado += importeNeg;

            Logger.LogInformation(
                "   ➕ Insertando LÍNEA NEGATIVA: [{Codigo}] \"{Nombre}\" Cant:{Cant:0.###} PU:{PU:0.00} Importe:{Imp:0.00} Tipo:{Tipo} (Orig:L{LOrig})",
                origen.CodigoProducto, origen.Nombre, origen.Cantidad, origen.PrecioUnitario, importeNeg, origen.Tipo, origen.Linea);

            // Linea = pedido.Count + 1 assumes the existing lines are numbered 1..Count. Each Add
            // raises Count, so successive lines get consecutive numbers. LineaNegativa is true
            // only once the table has an invoice number above 0. CodigoMenuPadre 0 keeps
            // SeleccionarLinea from offering component replacement, and the waiter falls back to 0
            // when none is logged in.
            var pedidoDTO = new PedidoDTO
            {
                CodigoProducto = origen.CodigoProducto,
                Nombre = origen.Nombre,
                Cantidad = origen.Cantidad,
                PrecioUnitario = Math.Round(origen.PrecioUnitario, 2),
                ImporteLinea = importeNeg,
                PrecioReal = importeNeg,
                Linea = pedido.Count + 1,
                PrecioNivel = NivelSeleccionado,
                Tipo = origen.Tipo,
                CodigoMenuPadre = 0,
                Peso = origen.Peso,
                Grupo = origen.Grupo,
                NrMesa = MesaNumero,
                TipoIVA = origen.TipoIVA,
                Cocina = origen.Cocina,
                Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                GrupoCocina = origen.GrupoCocina,

                // === marcas de anulación ===
                LineaNegativa = nrFactura > 0,
                LineaOriginal = origen.Linea
            };

            pedido.Add(pedidoDTO);
            // The selection follows each new line, so it ends on the last one inserted.
            LineaSeleccionada = pedidoDTO.Linea;

            Logger.LogDebug(
                "📋 Línea NEGATIVA agregada -> L{Linea}: [{Codigo}] \"{Nombre}\" Cant:{Cant:0.###} PU:{PU:0.00} Importe:{Imp:0.00} (LineaOriginal:{LOrig})",
                pedidoDTO.Linea, pedidoDTO.CodigoProducto, pedidoDTO.Nombre, pedidoDTO.Cantidad, pedidoDTO.PrecioUnitario, pedidoDTO.ImporteLinea, pedidoDTO.LineaOriginal);

            await DesplazarTablaAlFinal();
        }

        Logger.LogInformation(
            "✅ Anulación preparada. Mesa:{Mesa} · Líneas insertadas:{Lineas} · TotalAnulado:{Total:0.00}",
            MesaNumero, lineasNegativas.Count, totalAnulado);

        // The page rerenders before sending, so the inserted lines are already on screen while
        // AceptarEnvioPedido runs.
        await InvokeAsync(StateHasChanged);

        // Envía el pedido con las líneas de anulación
        Logger.LogInformation("📨 Enviando pedido con ANULACIÓN para Mesa:{Mesa}", MesaNumero);
        await AceptarEnvioPedido();
    }


    /// <summary>
    /// Hands the current lines to the totals page. ToList gives that page its own list, although
    /// the line objects inside it are still shared with pedido.
    /// </summary>
    private async Task VerProductosPedidos()
    {

        EstadoGlobalService.CerrarMenu();
        EstadoGlobalService.PedidoTemporal = pedido.ToList();
        NavigationManager.NavigateTo($"/total/{MesaNumero}?desde=1", false, false);
    }

    /// <summary>
    /// Copies the product catalogue into listaProductos and opens the product picker.
    /// </summary>
    private void MostrarDialogoProductos()
    {

        EstadoGlobalService.CerrarMenu();

        listaProductos = EstadoGlobalService.Productos.ToList();
        mostrarDialogoProductos = true;
    }







    /// <summary>
    /// Hides the picker before adding the product, so it does not stay open while
    /// AgregarProductoAlPedido runs.
    /// </summary>
    private async Task SeleccionarProducto(ProductoDTO producto)
    {
        mostrarDialogoProductos = false;


        await AgregarProductoAlPedido(producto);
    }



    private async Task CerrarDialogoProductos()
    {
        mostrarDialogoProductos = false;
    }





    /// <summary>
    /// Only a positive value replaces comensales. The short cast truncates, so 3.7 becomes 3. A
    /// null or non-positive entry keeps the previous count, and the loop still runs with it.
    /// Product 999994 is then added once per diner: with 4 diners, AgregarProductoAlPedido runs
    /// four times. Nothing is added when that code is missing from the catalogue.
    /// </summary>
    private async Task ConfirmarComensales(double? valor)
    {
        if (valor.HasValue && valor > 0)
        {
            comensales = (short)valor;
        }

        mostrarTecladoComensales = false;
        StateHasChanged();


        var producto = EstadoGlobalService.Productos.FirstOrDefault(p => p.Codigo == 999994);

        if (producto != null)
        {
            for (int i = 0; i < comensales; i++)
            {
                await AgregarProductoAlPedido(producto);
            }
        }
    }



    /// <summary>
    /// Cancelling adds no lines and resets the count to 1.
    /// </summary>
    private async Task CancelarComensales()
    {
        comensales = 1; // resetea al valor por defecto
        mostrarTecladoComensales = false;
        StateHasChanged();
    }





    /// <summary>
    /// The first source whose level falls in 1..4 wins. Comparisons on a null value through ?.
    /// evaluate to false, so a missing client, table, salon or waiter simply falls through to the
    /// next source.
    /// </summary>
    private async Task EstablecerNivelPorPrioridad()
    {
        double clienteCodigo = await CargarConReintento(
            () => MesaServicio.ObtenerClienteMesaAsync(MesaNumero, localyTpv.Local),
            operacionNombre: "EstablecerNivelPorPrioridad");


        // 1. Prioridad: Cliente asignado a la mesa
        if (clienteCodigo > 0)
        {
            // A client code of 0 or below skips this step. A code not found in the loaded clients
            // leaves cliente null and also falls through.
            var cliente = EstadoGlobalService.Clientes.FirstOrDefault(c => c.Cliente == clienteCodigo);
            if (cliente?.NivPrecio >= 1 && cliente?.NivPrecio <= 4)
            {
                NivelSeleccionado = cliente.NivPrecio;
                return;
            }
        }

        // 2. Prioridad: Nivel de precio de la mesa
        if (mesaSeleccionada?.NivPrecio >= 1 && mesaSeleccionada?.NivPrecio <= 4)
        {
            NivelSeleccionado = mesaSeleccionada.NivPrecio;
            return;
        }

        // 3. Prioridad: El salón al que pertenece la mesa
        var salon = EstadoGlobalService.Salones
            .FirstOrDefault(s => s.NrSalon == mesaSeleccionada?.NrSalon);

        if (salon?.NivPrecio >= 1 && salon?.NivPrecio <= 4)
        {
            NivelSeleccionado = salon.NivPrecio;
            return;
        }




        // 4. Prioridad: El camarero actual
        if (EstadoGlobalService.CamareroActual?.NivPrecio >= 1 &&
            EstadoGlobalService.CamareroActual?.NivPrecio <= 4)
        {
            NivelSeleccionado = EstadoGlobalService.CamareroActual.NivPrecio;
            return;
        }

        // 5. Prioridad: El parámetro EMP_TARIFA
        var parametroDTO = EstadoGlobalService.Parametros.FirstOrDefault();
        // EMP_TARIFA is accepted only in 1..3 and is shifted up by one, so EmpTarifa 2 selects
        // level 3. Levels 2..4 can therefore come from this source, but never level 1.
        if (parametroDTO?.EmpTarifa >= 1 && parametroDTO?.EmpTarifa <= 3)
        {
            NivelSeleccionado = parametroDTO.EmpTarifa + 1;
            return;
        }

        // 6. Por defecto: Nivel 1
        NivelSeleccionado = 1;
    }





    /// <summary>
    /// Opens the client selector and closes the floating menu. It returns a completed task so it
    /// can serve as an async handler.
    /// </summary>
    private Task AsignarCliente()
    {
        _mostrarSeleccionCliente = true;
        EstadoGlobalService.CerrarMenu();

        return Task.CompletedTask;
    }


    private Task CerrarSeleccionCliente()
    {
        _mostrarSeleccionCliente = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Looks the client up by id. It stops with an error notice when the id is not found, and stops
    /// silently when the table update fails after retries, leaving the price level untouched. After
    /// a successful update, a level outside 1..4 is replaced by 1, so NivPrecio 0 or 5 selects
    /// level 1.
    /// </summary>
    private async Task AsignarClienteSeleccionado(double clienteId)
    {
        _mostrarSeleccionCliente = false;
        clienteSeleccionado = EstadoGlobalService.Clientes.FirstOrDefault(c => c.Cliente == clienteId);

        if (clienteSeleccionado == null)
        {
            EstadoGlobalService.Notificar("❌ Cliente no encontrado", "error");
            return;
        }

        var exito = await EjecutarConReintento(
            () => PedidoServicio.ActualizarClienteEnMesaAsync(
                MesaNumero,
                clienteSeleccionado.Cliente),
            operacionNombre: "AsignarClienteSeleccionado");

        if (!exito) return;

        EstadoGlobalService.Notificar($"✅ Cliente {clienteSeleccionado.Nombre} asignado a la mesa {MesaNumero}", "success");


        NivelSeleccionado = (clienteSeleccionado.NivPrecio < 1 || clienteSeleccionado.NivPrecio > 4) ? 1 : clienteSeleccionado.NivPrecio;

        // Aplicar descuento del cliente si tiene
        if (clienteSeleccionado.Descuento != 0)
        {
            // The discount is applied only when it is nonzero, right after the level is set.
            await AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento);
        }
    }



    /// <summary>
    /// A cached entry that starts with "color:" is treated as a CSS color rather than an image, so
    /// "color:#336699" becomes "background-color: #336699;". Any other entry, or no entry at all,
    /// gives a black or white background depending on the MODO_OSCURO preference.
    /// </summary>
    private string GetBackgroundStyle<T>(T codigo, Dictionary<T, string> imagenesPrecargadas)
    {
        if (imagenesPrecargadas.TryGetValue(codigo, out var url) && url.StartsWith("color:"))
        {
            return $"background-color: {url.Replace("color:", "")};";
        }

        return Preferences.Get("MODO_OSCURO", false)
            ? "background-color: #000;"
            : "background-color: #fff;";
    }


    /// <summary>
    /// Marks the code as loaded and rerenders. The HashSet ignores a repeated code.
    /// </summary>
    private void ImagenCargada<T>(T codigo, HashSet<T> imagenesCargadas)
    {
        imagenesCargadas.Add(codigo);
        StateHasChanged();
    }

    /// <summary>
    /// Input that does not parse as an integer is ignored, and choosing the current level again
    /// changes nothing and shows no notice.
    /// </summary>
    private void OnSelectNivel(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out int nuevoNivel))
        {
            if (nuevoNivel != NivelSeleccionado)
            {
                NivelSeleccionado = nuevoNivel;
                EstadoGlobalService.Notificar($"Nivel cambiado a {nuevoNivel}", "success");
            }
        }
    }

    private void MostrarAvisoSinPermiso()
    {
        EstadoGlobalService.Notificar("No tienes permiso para cambiar precios.", "error");
    }


    /// <summary>
    /// Uses the kitchen print mode to decide whether the user may toggle grouping. The result is
    /// stored under AGRUPACION_PEDIDO, so it outlasts the page.
    /// </summary>
    private void AlternarAgrupacion()
    {
        var modoImpresion = EstadoGlobalService.Configuracion.ObtenerModoImpresionCocina();

        // Modo línea: el check queda bloqueado en "Agrupa"
        if (modoImpresion == (int)ModoImpresionCocinaTablet.Sin_Agrupacion)
        {
            // In this mode the value is neither changed nor stored; only a notice is shown.
            EstadoGlobalService.Notificar(
                "El modo de impresión no permite agrupar productos.",
                "info");
            return;
        }

        // Modo producto: el check queda bloqueado en "No Agrupa"
        if (modoImpresion == (int)ModoImpresionCocinaTablet.Mantenerlas_Aparte)
        {
            AgrupaoNo = "No Agrupa";
            Preferences.Set("AGRUPACION_PEDIDO", AgrupaoNo);

            EstadoGlobalService.Notificar(
                "Agrupación desactivada por configuración de impresión.",
                "info");
            return;
        }

        // Modo grupo: usuario puede alternar
        AgrupaoNo = AgrupaoNo == "Agrupa" ? "No Agrupa" : "Agrupa";
        Preferences.Set("AGRUPACION_PEDIDO", AgrupaoNo);
    }






    /// <summary>
    /// A group with ConSubGrupo == 1 opens the subgroup dialog, listing only subgroups visible
    /// today according to EsVisibleHoy, and stays on the group view. Any other code, including one
    /// not found in grupos, switches to that group's products. ProductosCargando is set when
    /// productos is null or empty.
    /// </summary>
    private async Task SelectGrupo(int codigogrupo)
    {
        var grupoSeleccionado = grupos.FirstOrDefault(g => g.Grupo == codigogrupo);

        if (grupoSeleccionado?.ConSubGrupo == 1)
        {
            subgruposActuales = (grupoSeleccionado.SubGrupos ?? new List<GrupoDTO>())
                .Where(g => EsVisibleHoy(g.OculDias))
                .ToList();

            _mostrarDialogoSubgrupos = true;
            return;
        }

        mostrandoNotas = false;
        MostrarGrupos = false;
        GrupoActual = codigogrupo;
        ProductosCargando = productos == null || !productos.Any();

        await ScrollToTopAsync();
    }

    private async Task SubgrupoSeleccionado(int subgrupoId)
    {
        _mostrarDialogoSubgrupos = false;
        // The code is looked up again in grupos. A subgroup code not in that list behaves like a
        // group without subgroups and goes straight to its products.
        await SelectGrupo(subgrupoId);
    }

    /// <summary>
    /// Asks for confirmation only while a combined product has a second group above 0. Otherwise it
    /// returns to the group list at once.
    /// </summary>
    private void VolverGrupos()
    {
        // Si estamos dentro de un combinado, avisar antes de salir
        if (_agregarState.ProductoCombinado?.Grupo2 != null && _agregarState.ProductoCombinado.Grupo2 > 0)
        {
            textoDialogoSalirCombinado = "Estás en mitad de un combinado. ¿Estás seguro de cambiar de grupo?";
            mostrarDialogoConfirmarSalirCombinado = true;
            return;
        }

        IrAGrupos();
    }

    /// <summary>
    /// GrupoActual 0 means no group is open.
    /// </summary>
    private void IrAGrupos()
    {
        mostrandoNotas = false;
        MostrarGrupos = true;
        GrupoActual = 0;
    }

    // Vuelve a la lista de grupos manteniendo el combinado en marcha.
    private Task ContinuarCombinadoDesdeGrupos()
    {
        mostrarDialogoConfirmarSalirCombinado = false;
        IrAGrupos();

        return InvokeAsync(StateHasChanged);
    }

    private void CancelarSalirCombinado()
    {
        mostrarDialogoConfirmarSalirCombinado = false;
    }
    /// <summary>
    /// Gives the CSS class that shows or hides the group panel.
    /// </summary>
    private string GetGrupoVisibilityClass()
    {
        return MostrarGrupos ? "visible" : "oculto";
    }



    /// <summary>
    /// The selection is stored before the lookup, so an unknown line number still becomes the
    /// selection.
    /// </summary>
    private async Task SeleccionarLinea(int linea)
    {
        LineaSeleccionada = linea;

        var selected = pedido.FirstOrDefault(p => p.Linea == linea);
        if (selected == null)
            return;

        // A weighed product (Peso == 1) still at quantity 0 asks for its weight. The weight is
        // rounded to three decimals, but the amount is not rounded: 0.4567 at 12.00 becomes
        // quantity 0.457 and amount 5.484. Cancelling returns before mostrarOpcionReemplazar is
        // recomputed.
        if (selected.Cantidad == 0 && selected.Peso == 1)
        {
            var peso = await AbrirTecladoNumerico("Ingrese el peso");
            if (peso == null) return;
            var pesoNormalizado = Math.Round(peso.Value, 3);

            var precio = selected.PrecioUnitario;
            var importe = pesoNormalizado * precio;

            // Actualiza en el objeto
            selected.Cantidad = pesoNormalizado;
            selected.ImporteLinea = importe;
        }

        // Lógica para mostrar dialogo de menú si es código 999988
        if (selected.CodigoProducto == 999988)
        {
            // Opens the menu dialog in edit mode for this line. The parent code goes to
            // codigoProductoSeleccionado and the line's own code to codigoMenuSeleccionado.
            codigoProductoSeleccionado = selected.CodigoMenuPadre;
            nombreMenuSeleccionado = selected.Nombre;
            codigoMenuSeleccionado = selected.CodigoProducto;
            maximoProductosSeleccionados = 1;
            enlazarSeleccionado = "";
            editandoMenu = true;
            tamanoSeleccionadoMenu = "";
            precioTamanoSeleccionadoMenu = selected.PrecioUnitario;
            lineaSeleccionadaMenu = selected.Linea;
            mostrarDialogoMenu = true;
        }

       

        // 🔑 Mostrar opción solo si es componente de menú
        mostrarOpcionReemplazar = selected.CodigoMenuPadre != 0 && !selected.LineaNegativa;
    }








    /// <summary>
    /// Preloads the menu dialog from the selected line so its result comes back to
    /// ReemplazarComponenteMenu through lineaSeleccionadaMenu. Here codigoMenuSeleccionado takes
    /// the parent code, and the size fields are not reset.
    /// </summary>
    private void AbrirDialogoReemplazo()
    {
        var lineaOriginal = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
        if (lineaOriginal == null)
            return;

        // Simula selección de menú igual que al editar una línea existente
        codigoProductoSeleccionado = lineaOriginal.CodigoMenuPadre;
        nombreMenuSeleccionado = lineaOriginal.Nombre;
        codigoMenuSeleccionado = lineaOriginal.CodigoMenuPadre;
        maximoProductosSeleccionados = 1;
        enlazarSeleccionado = "";
        editandoMenu = true;
        lineaSeleccionadaMenu = lineaOriginal.Linea;

        mostrarDialogoMenu = true;

        // Cierra menú flotante
        _mostrarMenu = false;
    }

    /// <summary>
    /// Replaces the line found through lineaSeleccionadaMenu with the chosen components, then
    /// renumbers every line. Example with a quantity-3 line and one component of quantity 1: the
    /// line is removed, the component is appended at the end, a line of 2 leftover units is
    /// inserted at the original position, and numbering restarts at 1. Component amounts are not
    /// rounded.
    /// </summary>
    private async Task ReemplazarComponenteMenu((double codigoProducto,
    string nombreMenu,
    int cantidadMenu,
    List<MenuDTO> menuSeleccionado,
    string tamanoSeleccionado,
    double precioTamanoSeleccionado) datos)
    {


        var lineaOriginal = pedido.FirstOrDefault(p => p.Linea == lineaSeleccionadaMenu);
        if (lineaOriginal == null)
            return;

        // The quantity is rounded to whole units, so 2.6 counts as 3. Exactly one unit puts the
        // components in place; any other count appends them at the end.
        int unidades = (int)Math.Round(lineaOriginal.Cantidad);

        int posicionOriginal = pedido.FindIndex(p => p.Linea == lineaOriginal.Linea);
        if (posicionOriginal == -1)
            return;

        pedido.RemoveAt(posicionOriginal);

        // Ahora insertar justo donde estaba el menú antiguo
        int posicionInsercion = unidades == 1
            ? posicionOriginal
            : posicionOriginal + 1;

        int componentesSeleccionados = 0;
        PedidoDTO? ultimaLineaReemplazo = null;

        foreach (var item in datos.menuSeleccionado)
        {
            var nuevaLinea = new PedidoDTO
            {
                CodigoProducto = item.CodigoProductoMenu,
                Nombre = item.NombreProductoMenu,
                Cantidad = item.Cantidad,
                PrecioUnitario = item.Precio,
                ImporteLinea = item.Cantidad * item.Precio,
                Linea = 0, // Se recalcula después
                Tipo = item.TipoEscan,
                TipMenu = lineaOriginal.TipMenu,
                CodigoMenuPadre = lineaOriginal.CodigoMenuPadre,
                Tamano = lineaOriginal.Tamano,
                NrMesa = MesaNumero,
                Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 1,
                Grupo = item.Grupo,
                TipoIVA = item.TipoIVA,
                Cocina = item.Cocina,
                GrupoCocina = item.GrupoCocina,
                ReemplazoPendiente = true
            };

            // === Si solo hay 1 motivo, inserta cada componente justo después ===
            if (unidades == 1)
            {
                pedido.Insert(posicionInsercion++, nuevaLinea);
            }
            else
            {
                // Si hay varios motivos, añade todas las líneas al final para numeración automática
                pedido.Add(nuevaLinea);
                ultimaLineaReemplazo = nuevaLinea;
            }

            // The quantity is truncated by the int cast, so a component of 1.5 counts as 1 toward
            // the units used.
            componentesSeleccionados += (int)nuevaLinea.Cantidad;
        }


        // Units not covered by components are kept as one line of the original product at its
        // original price.
        int unidadesSobrantes = unidades - componentesSeleccionados;

        // === Insertar línea de sobrantes donde estaba el menú ===
        if (unidadesSobrantes > 0)
        {
            var lineaSobrantes = new PedidoDTO
            {
                CodigoProducto = lineaOriginal.CodigoProducto,
                Nombre = lineaOriginal.Nombre,
                Cantidad = unidadesSobrantes,
                PrecioUnitario = lineaOriginal.PrecioUnitario,
                ImporteLinea = unidadesSobrantes * lineaOriginal.PrecioUnitario,
                Linea = 0, // Numerado al final
                Tipo = lineaOriginal.Tipo,
                TipMenu = lineaOriginal.TipMenu,
                CodigoMenuPadre = lineaOriginal.CodigoMenuPadre,
                Tamano = lineaOriginal.Tamano,
                NrMesa = MesaNumero,
                Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 1,
                TipoIVA = lineaOriginal.TipoIVA,
                Cocina = lineaOriginal.Cocina
            };

            // With one unit, this insert lands before the components already placed at that
            // position.
            pedido.Insert(posicionOriginal, lineaSobrantes);
        }

        // === Siempre recalcula los números de línea al final ===
        int lineaNumero = 1;
        // Renumbering is needed because the new lines carry Linea 0 and the inserts shifted
        // positions.
        foreach (var linea in pedido)
        {
            linea.Linea = lineaNumero++;
        }

        // Selecciona la línea original o la del último componente
        if (unidades == 1)
        {
            // The removed line keeps its old number. If numbers were contiguous before, that
            // number now points at the line inserted at the original position.
            LineaSeleccionada = lineaOriginal.Linea;
        }
        else if (ultimaLineaReemplazo != null)
        {
            LineaSeleccionada =
                pedido.FirstOrDefault(p =>
                    p.CodigoProducto == ultimaLineaReemplazo.CodigoProducto &&
                    p.CodigoMenuPadre == ultimaLineaReemplazo.CodigoMenuPadre &&
                    p.Nombre == ultimaLineaReemplazo.Nombre
                )?.Linea ?? 1;
        }

        StateHasChanged();
    }





    /// <summary>
    /// Adds one unit to the selected line and recomputes its amount without rounding. After that,
    /// the client discount and then the table increment are reapplied when nonzero.
    /// </summary>
    private async Task IncrementarCantidad()
    {


        var productoSeleccionado = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
        if (productoSeleccionado == null)
            return;

        // ⛔ Bloqueo: los productos con espera en cocina NO se pueden incrementar.
        // Si el camarero necesita más unidades, debe añadir una línea nueva.
        if (productoSeleccionado.EsperaCocina == 1)
        {
            EstadoGlobalService.Notificar(
                "⏱️ Este producto no se puede incrementar porque tiene espera en cocina. Añade una nueva línea.",
                "info");

            Logger.LogInformation(
                "⛔(Incrementar-Bloqueado) Mesa:{Mesa} Camarero:{Cajero} L{Linea} [{Codigo}] \"{Nombre}\" EsperaCocina:{Espera} - Incremento cancelado",
                MesaNumero,
                EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                productoSeleccionado.Linea,
                productoSeleccionado.CodigoProducto,
                productoSeleccionado.Nombre,
                productoSeleccionado.EsperaCocina);
            return;
        }

        if (productoSeleccionado.LimiteDia == 1)
        {
            // The increment is refused only when stock is below 0, so a stock of exactly 0 still
            // allows it.
            var cantidadStock = await CargarConReintento(
                () => StockService.ObtenerStockDisponible(productoSeleccionado.CodigoProducto),
                operacionNombre: "IncrementarCantidad");
            if (cantidadStock < 0)
            {
                EstadoGlobalService.Notificar("⚠️ No hay stock disponible para este producto.", "error");
                return;
            }
        }

        var cantidadAnterior = productoSeleccionado.Cantidad;
        var importeAnterior = productoSeleccionado.ImporteLinea;

        productoSeleccionado.Cantidad += 1;
        productoSeleccionado.ImporteLinea =
            productoSeleccionado.Cantidad * productoSeleccionado.PrecioUnitario;

        Logger.LogInformation(
            "🔼(Incrementar) Mesa:{Mesa} Camarero:{Cajero} L{Linea} [{Codigo}] \"{Nombre}\" " +
            "Cant:{Antes}->{Despues} PU:{PU:0.00} Importe:{ImpAntes:0.00}->{ImpDespues:0.00} " +
            "Nivel:{Nivel} Grupo:{Grupo} IVA:{IVA}",
            MesaNumero,
            EstadoGlobalService.CamareroActual?.Cajero ?? 0,
            productoSeleccionado.Linea,
            productoSeleccionado.CodigoProducto,
            productoSeleccionado.Nombre,
            cantidadAnterior, productoSeleccionado.Cantidad,
            productoSeleccionado.PrecioUnitario,
            importeAnterior, productoSeleccionado.ImporteLinea,
            productoSeleccionado.PrecioNivel,
            productoSeleccionado.Grupo,
            productoSeleccionado.TipoIVA
        );

        // Aplicar descuento del cliente si tiene
        if (clienteSeleccionado.Descuento != 0)
        {
            await AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento);
        }

        // Aplicar el incremento de la mesa si existe alguno.
        if (mesaSeleccionada.Incremento != 0)
        {
            await AplicarIncrementoDesdeCodigoAsync(mesaSeleccionada.Incremento);
        }
    }

    /// <summary>
    /// The checks run in order: permission, line type, then the LineaNegativa flag. Only after all
    /// three pass does the keypad open. The type is trimmed and compared without case, so " ex" is
    /// blocked, while a null type counts as empty and is allowed.
    /// </summary>
    private async Task CambiarPrecioLinea()
    {
        // 🔒 Comprueba el permiso de cambio de precios del camarero actual.
        if (!EstadoGlobalService.TienePermiso("CambioPrecios"))
        {
            EstadoGlobalService.Notificar("No tienes permiso para cambiar precios.", "error");
            return;
        }

        var productoSeleccionado = pedido.FirstOrDefault(p => p.Linea == LineaSeleccionada);
        if (productoSeleccionado == null)
            return;

        // === Bloqueo: servicios, descuentos, incrementos, notas, destilados/cócteles y líneas en negativo ===
        var tipoLinea = (productoSeleccionado.Tipo ?? string.Empty).Trim();
        if (tipoLinea.Equals("S", StringComparison.OrdinalIgnoreCase) || // Servicio
            tipoLinea.Equals("D", StringComparison.OrdinalIgnoreCase) || // Descuento
            tipoLinea.Equals("I", StringComparison.OrdinalIgnoreCase) || // Incremento
            tipoLinea.Equals("N", StringComparison.OrdinalIgnoreCase) || // Nota/mensaje
            tipoLinea.Equals("Ex", StringComparison.OrdinalIgnoreCase)) // Destilado/cóctel
        {
            EstadoGlobalService.Notificar("No se puede cambiar el precio de esta línea.", "info");
            return;
        }
        if (productoSeleccionado.LineaNegativa)
        {
            EstadoGlobalService.Notificar("No se puede cambiar el precio de una línea en negativo.", "error");
            return;
        }

        var precioAnterior = productoSeleccionado.PrecioUnitario;

        // Abre el teclado numérico para introducir el nuevo precio unitario
        var nuevoPrecio = await AbrirTecladoNumerico("Ingrese el nuevo precio unitario");
        if (nuevoPrecio == null)
            return; // cancelado

        // A price of 0 is accepted; only negative values are rejected.
        if (nuevoPrecio.Value < 0)
        {
            EstadoGlobalService.Notificar("El precio no puede ser negativo.", "error");
            return;
        }

        // The unit price and the amount are both rounded to two decimals: 3.456 with quantity 3
        // gives 3.46 and 10.38.
        productoSeleccionado.PrecioUnitario = Math.Round(nuevoPrecio.Value, 2);
        productoSeleccionado.ImporteLinea = Math.Round(
            productoSeleccionado.Cantidad * productoSeleccionado.PrecioUnitario, 2);

        Logger.LogInformation(
            "💲(CambiarPrecio) Mesa:{Mesa} Camarero:{Cajero} L{Linea} [{Codigo}] \"{Nombre}\" " +
            "PU:{PUAntes:0.00}->{PUDespues:0.00} Cant:{Cant:0.###} Importe:{Imp:0.00}",
            MesaNumero,
            EstadoGlobalService.CamareroActual?.Cajero ?? 0,
            productoSeleccionado.Linea,
            productoSeleccionado.CodigoProducto,
            productoSeleccionado.Nombre,
            precioAnterior, productoSeleccionado.PrecioUnitario,
            productoSeleccionado.Cantidad, productoSeleccionado.ImporteLinea);

        // Reaplica descuento/incremento globales
        if (clienteSeleccionado.Descuento != 0)
        {
            await AplicarDescuentoDesdeCodigoAsync(clienteSeleccionado.Descuento);
        }

        if (mesaSeleccionada.Incremento != 0)
        {
            await AplicarIncrementoDesdeCodigoAsync(mesaSeleccionada.Incremento);
        }

        _mostrarMenu = false;
        EstadoGlobalService.Notificar("Precio actualizado correctamente.", "success");
        await InvokeAsync(StateHasChanged);
    }
}
