// The order page (Pedido) and its dialogs: one test per job 17-27, then the rules they rest on.
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using PrivoLor.Components.Pages;

namespace PrivoLor.Tests;

/// <summary>
/// Tests of the order page, built on Comanda, which renders Pedido on a prepared environment and
/// drives it the way a user would.
/// </summary>
public class PedidoTests
{
    /// <summary>
    /// Upper bound for every wait; a wait returns as soon as its check passes.
    /// </summary>
    static readonly TimeSpan Espera = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Wraps an Entorno with the rendered page and the notices it raised; disposing a Comanda
    /// disposes the environment, so await using on it ends the test cleanly.
    /// </summary>
    sealed class Comanda(Entorno e) : IAsyncDisposable
    {
        public Entorno E => e;
        /// <summary>
        /// Replaced on each Abrir, so every helper acts on the page opened last.
        /// </summary>
        public IRenderedComponent<Pedido> P { get; private set; } = null!;
        public List<string> Avisos { get; } = [];
        public Servidor.Mesa Mesa(int nr) => e.Estado.BuscarMesa(nr)!;
        public string Url => e.Bunit.Services.GetRequiredService<NavigationManager>().Uri;
        public ValueTask DisposeAsync() => e.DisposeAsync();

        public void Abrir(int mesa, bool ocupa = true)
        {
            P = e.Bunit.Render<Pedido>(ps => ps.Add(x => x.MesaNumero, mesa));
            // With ocupa, waits until the server shows the table held by this device's terminal
            // number from CODIGOCOMANDERO_NRTPV (0 if unset); pass false when the table should not
            // be taken, such as one held elsewhere or one waiting on its reservation prompt.
            if (ocupa) P.WaitForState(() => Mesa(mesa).Terminal == Preferences.Get("CODIGOCOMANDERO_NRTPV", 0), Espera);
        }
        // Clicks the last (topmost dialog's) or first element of the selector whose text holds texto, once it shows.
        public void Pulsar(string texto, string selector = "button", bool primero = false)
        {
            // Text matching is Contains, so "Aceptar" matches any element holding that word; the
            // wait makes a missing element fail after Espera, not at once.
            P.WaitForAssertion(() => Assert.Contains(P.FindAll(selector), b => b.TextContent.Contains(texto)), Espera);
            Clic.Pulsar(P, () =>
            {
                var elementos = P.FindAll(selector).Where(b => b.TextContent.Contains(texto));
                return primero ? elementos.First() : elementos.Last();
            });
        }
        // Sends the order and waits for its last step, the table freed.
        public void Enviar()
        {
            Pulsar("✔");
            // Terminal 0 on the server means the table has been freed, which is the last step of
            // sending.
            P.WaitForState(() => Mesa(P.Instance.MesaNumero).Terminal == 0, Espera);
        }
        public void Teclado(string valor)
        {
            // Each character is a keypad key matched by its text, followed by ✔; for example "4.5"
            // presses 4, . and 5, then ✔.
            foreach (var tecla in valor + "✔") Pulsar(tecla.ToString(), ".keyboard-grid button");
        }
        // The side menu, as MainLayout renders the fragment the page sets.
        public void Menu(string texto) =>
            e.Bunit.Render(e.EstadoGlobal.MenuLateral!).FindAll(".mud-nav-link").First(l => l.TextContent.Contains(texto)).Click();
        public void Texto(string texto)
        {
            P.WaitForElement(".input-teclado", Espera);
            // The value reaches the text keypad through an input event, and Aceptar is looked for
            // only inside that modal.
            Clic.Pulsar(P, () => P.Find(".input-teclado"), x => x.InputAsync(new ChangeEventArgs { Value = texto }));
            Pulsar("Aceptar", ".teclado-texto-modal button");
        }
        public void Buscar(string nombre)
        {
            Menu("Buscar producto");
            P.WaitForElement(".input-busqueda", Espera);
            Clic.Pulsar(P, () => P.Find(".input-busqueda"), x => x.InputAsync(new ChangeEventArgs { Value = nombre }));
            // The first result row holding the name is chosen, so a name that is part of another
            // product's name picks whichever row comes first.
            Clic.Pulsar(P, () => P.FindAll(".cliente-scrollable tbody tr").First(f => f.TextContent.Contains(nombre)));
            Pulsar("Pedir");
        }
        public void Tocar(double codigo)
        {
            // The card id uses the double's default format, so code 401 gives #prod-401.
            P.WaitForElement($"#prod-{codigo}", Espera);
            Clic.Pulsar(P, () => P.Find($"#prod-{codigo}"));
        }
        // A "Pizza Mitad y Mitad" of Margarita (401) and Barbacoa (402), each half of its size.
        public void Mitades(string tamano1, string tamano2)
        {
            Buscar("Pizza Mitad y Mitad");
            // After the pizza is ordered, the group dialog is opened again to show the pizzas
            // whose halves are picked; each half asks for its own size.
            Pulsar("Grupos");
            Pulsar("Pizzas", ".grupo-card");
            Tocar(401);
            Pulsar(tamano1, ".tamano-button");
            Tocar(402);
            Pulsar(tamano2, ".tamano-button");
        }
        // Construcciones Pérez: price level 2, 10 % discount.
        public void Cliente()
        {
            Menu("Asignar cliente");
            Pulsar("Construcciones Pérez", ".cliente-scrollable tbody tr");
            Pulsar("Aceptar", ".modal-footer-fixed button");
            // The client's discount is the last step of assigning it; the next product is priced at its level.
            P.WaitForAssertion(() => Assert.Contains(Filas(), f => f.Contains("10.00 %Dto sobre")), Espera);
        }
        /// <summary>
        /// The first row wins, so a name held by several rows selects the topmost one.
        /// </summary>
        public void Linea(string nombre) => Pulsar(nombre, ".table-container tbody tr", primero: true);
        public void Accion(string texto)
        {
            // The popover is opened only when it is not already shown, so several Accion calls in
            // a row act on the same open menu.
            if (P.FindAll(".popover-menu").Count == 0) Clic.Pulsar(P, () => P.Find(".btn-popover-trigger"));
            Pulsar(texto, ".menu-item");
        }
        // Quantity and name of each order line.
        public string[] Filas() => P.FindAll(".table-container tbody tr").Select(f => string.Join("|", f.Children.Take(2).Select(c => c.TextContent.Trim()))).ToArray();
        /// <summary>
        /// Compares the whole sequence in order; Ver() with no rows expects an empty order.
        /// </summary>
        public void Ver(params string[] filas) => P.WaitForAssertion(() => Assert.Equal(filas, Filas()), Espera);
    }

    static async Task<Comanda> AbrirAsync(int mesa, int tpv = 1, Action<Entorno>? preparar = null, int camarero = 1, bool ocupa = true)
    {
        // preparar runs before Arrancar, so data changed there is in place before the app loads
        // it; the waiter is picked by cajero number.
        var e = await Entorno.CrearAsync(tpv);
        preparar?.Invoke(e);
        e.Arrancar();
        e.EstadoGlobal.EstablecerCamareroActual(e.EstadoGlobal.Camareros.First(c => c.Cajero == camarero));
        var c = new Comanda(e);
        e.EstadoGlobal.OnNotificar += (m, _) => c.Avisos.Add(m);
        c.Abrir(mesa, ocupa);
        return c;
    }

    // ── Jobs ─────────────────────────────────────────────────────────────

    [Fact] // 17
    public async Task AbrirMesa_LaOcupaYSiOtroTerminalLaTieneVuelveALaLista()
    {
        await using var c = await AbrirAsync(1);
        Assert.Equal(0, c.Mesa(2).Terminal);

        // With table 2 held by terminal 2, opening it must return to the list for table 2, leave
        // the holder as it was and say which terminal has it.
        c.Mesa(2).Terminal = 2;
        c.Abrir(2, ocupa: false);
        c.P.WaitForAssertion(() => Assert.EndsWith("/listamesas/2", c.Url), Espera);
        Assert.Equal(2, c.Mesa(2).Terminal);
        Assert.Contains("Mesa abierta en este momento por el terminal 2.", string.Join("\n", c.Avisos));
    }

    [Fact] // 17: reservation prompt
    public async Task AbrirMesaConReserva_ConReservaTomaComensalesYCliente()
    {
        await using var c = await AbrirAsync(7, ocupa: false);
        // Accepting the reservation takes its diners and customer and then clears it; the wait is
        // on the reservation because it is cleared last.
        c.Pulsar("Sí, con reserva");
        c.P.WaitForState(() => c.Mesa(7).Reserva == null, Espera);   // the reservation is taken last
        Assert.Equal(1, c.Mesa(7).Terminal);
        Assert.Equal(4, c.Mesa(7).Datos.Cubiertos);
        Assert.Equal(2, c.Mesa(7).Datos.Cliente);
        Assert.Null(c.Mesa(7).Reserva);
    }

    [Fact] // 17: diners prompt (terminal 2 asks for diners on a new table)
    public async Task AbrirMesaNueva_PideComensalesYAñadeLosCubiertos()
    {
        // Terminal 2 asks for diners on a new table; 3 diners become one Cubierto line with
        // quantity 3.
        await using var c = await AbrirAsync(9, tpv: 2);
        c.P.WaitForAssertion(() => Assert.Contains("Número de comensales", c.P.Markup), Espera);
        c.Teclado("3");
        c.Ver("3|Cubierto");
    }

    [Fact] // 18
    public async Task AñadirProductos_GruposSubgruposTamañosBusquedaPrecioManualPesoYNombre()
    {
        // Product 102 gets an empty name here, so ordering it opens the text keypad.
        await using var c = await AbrirAsync(1, preparar: e => e.Estado.Productos.First(p => p.Codigo == 102).Nombre = "");
        // demo mode: 4 groups, 4 products a group
        c.Pulsar("Entrantes", ".grupo-card");
        c.P.WaitForAssertion(() => Assert.Equal(4, c.P.FindAll(".producto-card").Count), Espera);
        Assert.Contains("Solo se muestran los primeros 4 grupos", c.P.Markup);

        c.Pulsar("Grupos");
        c.Pulsar("Bebidas", ".grupo-card");
        c.Pulsar("Cervezas", ".modal-content .producto-card");
        c.Tocar(111);
        c.Pulsar("Doble", ".tamano-button");

        c.Pulsar("Grupos");
        c.Pulsar("Bebidas", ".grupo-card");
        c.Pulsar("Refrescos", ".modal-content .producto-card");
        c.Tocar(102);                       // no name: the text keypad asks for one
        c.Texto("Agua");

        c.Buscar("Varios");                 // PVPManual
        c.Teclado("4.5");
        c.Buscar("Chuletón");               // weighed
        c.Teclado("0.5");

        c.Ver("1|Doble Cerveza", "1|Agua", "1|Varios", "0.500|Chuletón (kg)");
        c.Enviar();
        // Prices are read from the server after sending; the weighed line keeps 45 as its unit
        // price with quantity 0.500.
        Assert.Equal([2.5, 1.5, 4.5, 45], c.Mesa(1).Lineas.Select(l => l.PrecioUnitario));
    }

    [Fact] // 19
    public async Task Menu_ComponePlatosRellenaElPendienteYReemplazaUnComponente()
    {
        await using var c = await AbrirAsync(1);
        c.Buscar("Menú del día");
        c.Pulsar("Ensalada mixta", ".producto-card");
        c.Pulsar("Aceptar", ".dialog-actions-fixed button");
        // With one of three dishes picked, Continuar fills the two missing places with pending
        // rows marked with >.
        c.Pulsar("Continuar");              // 2 dishes missing -> pending dishes
        c.Ver("1|Menú del día", "1|>Ensalada mixta", "1|>Plato Pendiente", "1|>Plato Pendiente");

        // Choosing a pending row and then a dish fills that place; Reemplazar swaps the chosen
        // dish in place.
        c.Linea(">Plato Pendiente");
        c.Pulsar("Sopa del día", ".producto-card");
        c.Ver("1|Menú del día", "1|>Ensalada mixta", "1|>Sopa del día", "1|>Plato Pendiente");

        c.Linea(">Ensalada mixta");
        c.Accion("Reemplazar");
        c.Pulsar("Sopa del día", ".producto-card");
        c.Ver("1|Menú del día", "1|>Sopa del día", "1|>Sopa del día", "1|>Plato Pendiente");
    }

    [Fact] // 20
    public async Task CombinadoExtrasYMitadYMitad()
    {
        await using var c = await AbrirAsync(1);
        c.Buscar("Cubata de ron");          // combinado: its second part comes from group 11
        c.Tocar(101);
        c.Buscar("Tortilla");
        c.Buscar("Queso");                  // extra: charged on the line above
        c.Mitades("Mediana", "Familiar");
        c.Buscar("Bacon");                  // extra on the finished pizza

        c.Ver("1|Cubata de ron  Coca-Cola", "1|Tortilla", "1|Extra-Queso", "1|Pizza Mitad y Mitad",
              "1|Mitad Mediana Pizza Margarita", "1|Mitad Familiar Pizza Barbacoa", "1|Extra-Bacon");
        c.Enviar();
        // Extras and halves are stored at 0; their price is carried by the line they belong to, so
        // the tortilla's 7.5 includes the cheese and the pizza's 17.5 includes both halves and the
        // bacon.
        Assert.Equal([7.5, 7.5, 0, 17.5, 0, 0, 0], c.Mesa(1).Lineas.Select(l => l.PrecioUnitario));
    }

    [Fact] // 21
    public async Task NotasEtiquetaComensalesNivelAgrupaEsperaMoverYPrecio()
    {
        await using var c = await AbrirAsync(1);
        // Price level 2 is chosen before anything is ordered, so every new line is priced at that
        // level.
        await Clic.Pulsar(c.P, () => c.P.Find(".nivel-select"), x => x.ChangeAsync(new ChangeEventArgs { Value = "2" }));
        c.Buscar("Tortilla");
        c.Menu("Notas");
        c.Tocar(901);
        c.Menu("Comensales");
        c.Teclado("2");
        c.Menu("Etiqueta de mesa");
        c.Texto("V 1/2 #3?");
        c.P.WaitForState(() => c.Mesa(1).Datos.Etiqueta == "V 1/2 #3?", Espera);

        // The Agrupa button toggles grouping of equal lines and saves its state as a preference.
        c.Pulsar("Agrupa", ".mesa-detail");
        Assert.Equal("No Agrupa", Preferences.Get("AGRUPACION_PEDIDO", ""));

        // Raising Cubierto twice puts it first; No Enviar holds it in the kitchen and Cambiar PVP
        // sets its price to 3.
        c.Linea("Cubierto");
        c.Accion("Subir");
        c.Accion("Subir");
        c.Accion("No Enviar");
        c.Accion("Cambiar PVP");
        c.Teclado("3");
        c.Ver("2|⏸️ Cubierto", "1|Tortilla", "|Sin sal");

        c.Enviar();
        var l = c.Mesa(1).Lineas;
        Assert.Equal(3, l.Count);
        Assert.Equal((3.0, (short)1, 2), (l[0].PrecioUnitario, l[0].EsperaCocina, l[0].PrecioNivel));
        // The tortilla costs 7 at level 2, and its note line takes kitchen "1".
        Assert.Equal((7.0, "1"), (l[1].PrecioUnitario, l[2].Cocina));
        Assert.Equal(2, c.Mesa(1).Datos.Cubiertos);
    }

    [Fact] // 21: courses (kitchen print mode 2)
    public async Task Platos_AsignaElGrupoDeCocinaALaLineaYSusNotas()
    {
        // Kitchen print mode "2" turns on courses: the line menu offers course names such as
        // Postres instead of Subir.
        await using var c = await AbrirAsync(1, preparar: e => e.Estado.Terminales[0].Parametro.EmpImpresionCocina = "2");
        c.Buscar("Tortilla");
        c.Menu("Notas");
        c.Tocar(901);
        c.Linea("Tortilla");
        c.Accion("Postres");
        Assert.DoesNotContain(c.P.FindAll(".menu-item"), b => b.TextContent.Contains("Subir"));
        c.Enviar();
        Assert.Equal(2, c.Mesa(1).Lineas.Count);
        // The course is given to the tortilla and to its note, and both are stored with kitchen
        // group 6.
        Assert.All(c.Mesa(1).Lineas, l => Assert.Equal(6, l.GrupoCocina));
    }

    [Fact] // 22
    public async Task Stock_IncrementarLoConsultaYEliminarLoDevuelveConHistorico()
    {
        await using var c = await AbrirAsync(1);
        var paella = c.E.Estado.Productos.First(p => p.Codigo == 205);
        c.Buscar("Paella");
        c.Linea("Paella");
        c.Accion("Incrementar");
        c.Accion("Incrementar");
        c.Ver("3|Paella");
        // Incrementing checks the stock, and after three units none is left.
        Assert.Equal(0, paella.UndLimite);

        c.Accion("Eliminar");
        c.Ver("2|Paella");
        c.P.WaitForState(() => c.E.Estado.Devoluciones.Count == 1, Espera);   // stock first, then the record
        // Removing one unit gives it back to stock and records a return of -1 with one unit's
        // amount of 12.
        Assert.Equal(1, paella.UndLimite);
        var dev = c.E.Estado.Devoluciones[0];
        Assert.Equal((205.0, -1.0, 12.0, "Comanda"), (dev.CodigoProducto, dev.Cantidad, dev.ImporteLinea, dev.TipoDevolucion));   // one unit's amount
    }

    [Fact] // 23
    public async Task Cliente_SeAsignaALaMesaConSuNivelYSuDescuento()
    {
        await using var c = await AbrirAsync(1);
        c.Buscar("Tortilla");
        c.Cliente();
        c.Buscar("Agua");
        // Rows after the customer is assigned: the water at level 2, then a subtotal and the 10 %
        // discount line, whose amount is matched loosely.
        c.P.WaitForAssertion(() => Assert.Matches(@"^1\|Tortilla 1\|Agua 0\|Subtotal 0\|10\.00 %Dto sobre [\d.]+$", string.Join(" ", c.Filas())), Espera);
        c.Enviar();
        Assert.Equal(1, c.Mesa(1).Datos.Cliente);
        Assert.Contains(c.Mesa(1).Lineas, l => l.Tipo == "D");
        // The discount is stored as a type D line, and the water's unit price 1.8 is its level-2
        // price.
        Assert.Equal(1.8, c.Mesa(1).Lineas.First(l => l.CodigoProducto == 102).PrecioUnitario); // level 2
    }

    [Fact] // 23: the table's customer is not in the list loaded at start-up
    public async Task ClienteFueraDeLaLista_SeIncrementaYSeCambiaElPrecio()
    {
        // Customer 9 is given to the table before start-up and is not in the loaded list;
        // incrementing and changing the price must still work.
        await using var c = await AbrirAsync(1, preparar: e => e.Estado.BuscarMesa(1)!.Datos.Cliente = 9);
        c.Buscar("Tortilla");
        c.Linea("Tortilla");
        c.Accion("Incrementar");
        c.Accion("Cambiar PVP");
        c.Teclado("3");
        c.P.WaitForAssertion(() => Assert.Contains("Precio actualizado correctamente.", c.Avisos), Espera);
        c.Ver("2|Tortilla");
    }

    [Fact] // 24
    public async Task UltimoPedido_SeRepiteYSeAnula()
    {
        await using var c = await AbrirAsync(1);
        c.Buscar("Tortilla");
        c.Enviar();

        c.Abrir(1);
        c.Menu("Repetir último pedido");
        c.Pulsar("Aceptar");
        c.Ver("1|Tortilla");
        c.Enviar();
        // Repeating the last order adds to the same line, giving quantity 2 once sent.
        Assert.Equal(2, c.Mesa(1).Lineas[0].Cantidad);

        c.Abrir(1);
        c.Menu("Anular último pedido");
        // Voiding is sent on Aceptar without a separate send; it takes the repeated unit back off,
        // leaving quantity 1.
        c.Pulsar("Aceptar");                // the void is sent at once
        c.P.WaitForState(() => c.Mesa(1).Terminal == 0, Espera);
        Assert.Equal(1, c.Mesa(1).Lineas[0].Cantidad);
    }

    [Fact] // 25
    public async Task EnviarLiberaLaMesaYCancelarNoEnviaNada()
    {
        await using var c = await AbrirAsync(1);
        c.Buscar("Tortilla");
        c.Pulsar("✔");
        // ✔ sends, frees the table and returns to the list for table 1.
        c.P.WaitForState(() => c.Url.EndsWith("/listamesas/1"), Espera);
        Assert.Single(c.Mesa(1).Lineas);
        Assert.Equal(0, c.Mesa(1).Terminal);

        c.Abrir(2);
        c.Buscar("Tortilla");
        c.Pulsar("✖");
        // Cancelling after ordering frees table 2 and sends no lines.
        c.Pulsar("Cancelar pedido");
        c.P.WaitForState(() => c.Mesa(2).Terminal == 0, Espera);
        Assert.Empty(c.Mesa(2).Lineas);
    }

    [Fact] // 26
    public async Task QRMesa_SeImprimePorBluetooth()
    {
        await using var c = await AbrirAsync(1);
        Preferences.Set("NombreImpresora", "Impresora BT");
        c.Menu("Imprimir QR de mesa");
        c.Pulsar("Entendido");
        // The QR ticket is read from the same Bluetooth file as the other prints and must name the
        // table.
        var ticket = File.ReadAllText(Path.Combine(c.E.Carpeta, "Bluetooth", "AA-BB-CC-DD-EE-01.bin"));
        Assert.Contains("ESCANEA EL QR PARA PEDIR", ticket);
        Assert.Contains("Mesa 1", ticket);
    }

    [Fact] // 27: licence keeps PuedeGenerarCodigo false, so the QR lines stay on the server
    public async Task PedidoDesdeQR_SinLicenciaNoSeImporta()
    {
        await using var c = await AbrirAsync(5);
        // Without the licence flag, table 5's QR order stays on the server and is not offered on
        // the page.
        Assert.False(c.E.EstadoGlobal.PuedeGenerarCodigo);
        Assert.Single(c.Mesa(5).PedidosQR);
        Assert.DoesNotContain("Pedido desde QR", c.P.Markup);
    }

    // ── Rules ────────────────────────────────────────────────────────────

    [Fact]
    public async Task Permisos_SinPermisoNoSeCambianPreciosNiSeElimina()
    {
        // Waiter 3 lacks the permissions: the level select is disabled, Cambiar PVP is not in the
        // line menu, and Eliminar is refused with a notice.
        await using var c = await AbrirAsync(1, camarero: 3);
        c.Buscar("Tortilla");
        Assert.True(c.P.Find(".nivel-select").HasAttribute("disabled"));
        c.Linea("Tortilla");
        await Clic.Pulsar(c.P, () => c.P.Find(".btn-popover-trigger"));
        Assert.DoesNotContain(c.P.FindAll(".menu-item"), b => b.TextContent.Contains("Cambiar PVP"));
        c.Pulsar("Eliminar", ".menu-item");
        Assert.Contains("No tienes permiso para eliminar productos.", c.Avisos);
        c.Ver("1|Tortilla");
    }

    [Fact]
    public async Task Stock_AgotadoNoSeAñadeYEsperaEnCocinaNoSeIncrementaNiSeAgrupa()
    {
        await using var c = await AbrirAsync(1, preparar: e => e.Estado.Productos.First(p => p.Codigo == 205).UndLimite = 0);
        c.Buscar("Paella");
        // A product with 0 units left is not added and the user is told.
        c.P.WaitForAssertion(() => Assert.Contains("⚠️ Stock agotado: No quedan unidades disponibles.", c.Avisos), Espera);
        c.Buscar("Tortilla");
        c.Linea("Tortilla");
        c.Accion("No Enviar");
        c.Accion("Incrementar");
        // A held line cannot be incremented, and ordering the same product again starts a new line
        // instead of adding to the held one.
        Assert.Contains(c.Avisos, a => a.Contains("tiene espera en cocina"));
        c.Buscar("Tortilla");               // Agrupa: a new line, not the held one
        c.Ver("1|⏸️ Tortilla", "1|Tortilla");
    }

    [Theory]
    [InlineData(201)]
    [InlineData(2)]     // Tortilla's code is the pizza's line, which its halves name as their parent
    public async Task MitadYMitad_EliminarUnaMitadQuitaLaPizzaEntera(int codigoTortilla)
    {
        // With 201 the tortilla keeps its own code; with 2, removing one half must still take the
        // whole pizza and leave the tortilla.
        await using var c = await AbrirAsync(1, preparar: e => e.Estado.Productos.First(p => p.Codigo == 201).Codigo = codigoTortilla);
        c.Buscar("Tortilla");
        c.Mitades("Mediana", "Mediana");
        c.Linea("Mitad Mediana Pizza Barbacoa");
        c.Accion("Eliminar");
        c.Ver("1|Tortilla");
    }

    [Fact]
    public async Task MitadYMitad_TrasEliminarUnaLineaAnteriorSusMitadesSiguenALaPizza()
    {
        await using var c = await AbrirAsync(1);
        c.Buscar("Tortilla");
        c.Mitades("Mediana", "Mediana");
        c.Linea("Tortilla");
        // After the first line is removed, the halves must still point to their pizza under its
        // new number, so removing a half empties the order.
        c.Accion("Eliminar");               // the pizza and its halves move up one number
        c.Linea("Mitad Mediana Pizza Barbacoa");
        c.Accion("Eliminar");
        c.Ver();
    }

    [Fact]
    public async Task Extras_EliminarUnoLoRestaDelProductoQueLoLleva()
    {
        await using var c = await AbrirAsync(1);
        c.Buscar("Tortilla");
        c.Buscar("Queso");
        c.Buscar("Bacon");
        c.Linea("Extra-Bacon");
        // Removing the bacon takes its price off the tortilla, which keeps only the cheese: 7.5
        // once sent.
        c.Accion("Eliminar");
        c.Ver("1|Tortilla", "1|Extra-Queso");
        c.Enviar();
        Assert.Equal([7.5, 0], c.Mesa(1).Lineas.Select(l => l.PrecioUnitario));
    }

    [Fact]
    public async Task MoverLinea_SaltaHuecosYLasMitadesSiguenASuPizza()
    {
        await using var c = await AbrirAsync(1);
        c.Buscar("Tortilla");
        c.Cliente();
        c.Mitades("Mediana", "Mediana");
        // The discount rows come back after the water, and the wait makes sure they are in place
        // before a line is moved.
        c.Buscar("Agua");                   // the discount again: lines 1, 4-7, 8, 9
        c.P.WaitForAssertion(() => Assert.Contains("1|Agua 0|Subtotal", string.Join(" ", c.Filas())), Espera);
        c.Linea("Tortilla");
        c.Accion("Bajar");
        c.Enviar();
        var l = c.Mesa(1).Lineas;
        Assert.Equal(["Pizza Mitad y Mitad", "Tortilla"], l.Take(2).Select(x => x.Nombre));
        Assert.Equal([1.0, 1.0], l.Where(x => x.CodigoMenuPadre != 0).Select(x => x.CodigoMenuPadre));
    }

    [Fact]
    public async Task TecladoTexto_CancelarDevuelveNadaAQuienEspera()
    {
        await using var c = await AbrirAsync(1, preparar: e =>
        {
            e.Estado.Productos.First(p => p.Codigo == 102).Nombre = "";
            e.Estado.BuscarMesa(1)!.Datos.Etiqueta = "Vieja";
        });
        // Cancelling the name of a product with no name drops it; cancelling the label saves it as
        // empty.
        c.Buscar("102");                    // product with no name: cancelling the name drops it
        c.Pulsar("Cancelar", ".teclado-texto-modal button");
        c.Menu("Etiqueta de mesa");         // label: cancelling saves it empty
        c.Pulsar("Cancelar", ".teclado-texto-modal button");
        c.P.WaitForState(() => c.Mesa(1).Datos.Etiqueta == "", Espera);
        Assert.Empty(c.Filas());
    }

    [Fact]
    public async Task Enviar_ConBotonEnviaCeroPideConfirmacion()
    {
        await using var c = await AbrirAsync(9, tpv: 2);
        // ✖ skips the diners prompt; Varios then asks twice on the same keypad, first to confirm
        // the zero price and then for the manual price.
        c.Pulsar("✖", ".keyboard-grid button");  // diners prompt
        c.Buscar("Varios");                 // zero price (ConfirmarPrecioCero), then PVPManual: the same keypad twice
        c.Teclado("2");
        c.Teclado("4.5");
        c.Pulsar("✔");
        // ✔ does not send at once; the order reaches the server only after Enviar is confirmed.
        Assert.Empty(c.Mesa(9).Lineas);
        c.Pulsar("Enviar");
        c.P.WaitForState(() => c.Mesa(9).Lineas.Count == 1, Espera);
    }

    [Fact] // 24: the page redrawn while repeating or voiding keeps the quantities set in the dialog
    public async Task UltimoPedido_UnRepintadoDeLaPaginaConservaLasCantidades()
    {
        await using var c = await AbrirAsync(1);
        c.Buscar("Tortilla");
        c.Buscar("Tortilla");
        c.Enviar();

        c.Abrir(1);
        c.Menu("Repetir último pedido");
        // The repeat quantity is set in the dialog, and the page is rendered again before
        // accepting; the dialog must keep its quantity so that only one unit is repeated.
        c.Pulsar("➖", ".modal-fullscreen tbody button");   // repeat 1 of the 2
        c.P.Render(ps => ps.Add(x => x.MesaNumero, 1));
        c.Pulsar("Aceptar");
        c.Ver("1|Tortilla");
        c.Pulsar("✖");
        c.Pulsar("Cancelar pedido");
        c.P.WaitForState(() => c.Mesa(1).Terminal == 0, Espera);

        c.Abrir(1);
        c.Menu("Anular último pedido");
        // The same redraw during a void must keep one of the two units, so one unit stays on the
        // table.
        c.Pulsar("➕", ".modal-fullscreen tbody button");   // void 1 of the 2
        c.P.Render(ps => ps.Add(x => x.MesaNumero, 1));
        c.Pulsar("Aceptar", ".modal-fullscreen button");
        c.P.WaitForState(() => c.Mesa(1).Terminal == 0, Espera);
        Assert.Equal([1.0], c.Mesa(1).Lineas.Select(l => l.Cantidad));
    }

    [Fact] // 19: deleting one row of a dish leaves its other rows
    public async Task Menu_BorrarUnaFilaDejaLasOtrasDelMismoPlato()
    {
        // Grouping is off here, so each pick of the same dish is its own row.
        await using var c = await AbrirAsync(1, preparar: _ => Preferences.Set("AGRUPACION_PEDIDO", "No Agrupa"));
        c.Buscar("Menú del día");
        c.Pulsar("Ensalada mixta", ".producto-card");
        c.Pulsar("Ensalada mixta", ".producto-card");
        c.Pulsar("Sopa del día", ".producto-card");
        // The second delete button removes one of the two salad rows, and the other stays in the
        // menu.
        Clic.Pulsar(c.P, () => c.P.FindAll(".productos-table .btn-delete")[1]);
        c.Pulsar("Aceptar", ".dialog-actions-fixed button");
        c.Pulsar("Continuar");
        c.Ver("1|Menú del día", "1|>Ensalada mixta", "1|>Sopa del día", "1|>Plato Pendiente");
    }
}
