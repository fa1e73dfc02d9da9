// Stands in for the restaurant's back-end REST server the app talks to: every endpoint the app calls,
// each answered from the in-memory state (EstadoServidor) seeded from datos.json beside it.
using System.Globalization;
using System.Text.Json;
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using Servidor;

ServidorPrivoLor.Crear(args).Run();

namespace Servidor
{
    public static class ServidorPrivoLor
    {
        static OperacionResultado<T> Exito<T>(T valor) => OperacionResultado<T>.Ok(valor);

        public static WebApplication Crear(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var estado = JsonSerializer.Deserialize<EstadoServidor>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "datos.json")),
                new JsonSerializerOptions(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!;
            estado.CarpetaImpresion = builder.Configuration["PRIVOLOR_SERVIDOR_IMPRESION"] ?? Path.Combine(Path.GetTempPath(), "PrivoLorServidor");
            builder.Services.AddSingleton(estado);
            var app = builder.Build();

            // One request at a time touches the state, its reply written before the next one starts.
            var turno = new SemaphoreSlim(1);
            var api = app.MapGroup("").AddEndpointFilter(async (contexto, siguiente) =>
            {
                await turno.WaitAsync();
                try
                {
                    var respuesta = contexto.HttpContext.Response;
                    switch (await siguiente(contexto))
                    {
                        case IResult resultado: await resultado.ExecuteAsync(contexto.HttpContext); break;
                        case string texto: respuesta.ContentType = "text/plain; charset=utf-8"; await respuesta.WriteAsync(texto); break;
                        case var valor: await respuesta.WriteAsJsonAsync(valor, valor?.GetType() ?? typeof(object)); break;
                    }
                    return Results.Empty;
                }
                finally { turno.Release(); }
            });

            Terminal? TerminalDe(LocalyTpvDTO localyTpv) => estado.BuscarTerminal(localyTpv.Local, localyTpv.NrTPV);
            IResult SinMesa(int nrMesa) => Results.Text($"La mesa {nrMesa} no existe.", statusCode: 404);
            IResult SinTerminal() => Results.Text("El terminal no existe.", statusCode: 404);
            IResult Ocupar(Mesa m, int tpv)
            {
                if (m.Terminal != 0 && m.Terminal != tpv) return Results.Text($"Mesa abierta en este momento por el terminal {m.Terminal}.", statusCode: 409);
                m.Terminal = tpv;
                if (m.Factura == null) m.FacturaQr = null;
                return Results.Ok();
            }

            // api/Inicio: start-up, device, licence and catalogues (replies in OperacionResultado)
            var inicio = api.MapGroup("api/Inicio");
            inicio.MapGet("ping", () => Results.Ok());
            api.MapGet("api/version", () => estado.Version);
            inicio.MapPost("ComprobarSiExisteTerminal", (LocalyTpvDTO localyTpv) => Exito(TerminalDe(localyTpv) != null));
            inicio.MapPost("ObtenerTerminales", (LocalyTpvDTO localyTpv) => Exito(estado.Terminales.Select(t => new TPVDto { Tienda = t.Tienda, Clave = t.Clave, Nombre = t.Nombre }).ToList()));
            inicio.MapGet("ObtenerLocales", () => Exito(estado.Locales));
            inicio.MapPost("ValidarIdentificadorDispositivo", (LocalyTpvDTO localyTpv) =>
            {
                if (TerminalDe(localyTpv) is not { } t) return OperacionResultado.Fail($"El terminal {localyTpv.NrTPV} del local {localyTpv.Local} no existe.");
                if (string.IsNullOrEmpty(t.Identificador)) t.Identificador = localyTpv.Identificador;
                return t.Identificador == localyTpv.Identificador ? OperacionResultado.Ok() : OperacionResultado.Fail($"El terminal {t.Clave} está registrado en otro dispositivo.");
            });
            inicio.MapPost("RegistrarSesionDispositivo", (LocalyTpvDTO localyTpv) =>
            {
                if (TerminalDe(localyTpv) is not { } t) return SinTerminal();
                t.Identificador = localyTpv.Identificador;
                return Results.Ok();
            });
            // Licence checks: this server holds no licence, so the app runs in its demo mode.
            inicio.MapPost("EstaAppRegistrada", (LocalyTpvDTO localyTpv) => Exito(false));
            inicio.MapPost("PuedeGenerarCodigo", (LocalyTpvDTO localyTpv) => Exito(false));
            inicio.MapPost("DetectarTerminalDojo", (LocalyTpvDTO localyTpv) => Exito(TerminalDe(localyTpv)?.Dojo ?? new DojoInfoDTO()));
            inicio.MapGet("ValidarFecha", () => Exito(DateTime.Today >= estado.FechaUltimaFactura.Date));
            inicio.MapPost("ObtenerEstadoFiltroSalonesTerminal", (LocalyTpvDTO localyTpv) => Exito(TerminalDe(localyTpv)?.Salones.Count > 0));
            inicio.MapPost("camareros", (LocalyTpvDTO localyTpv) => Exito(estado.Camareros));
            inicio.MapPost("ObtenerGrupos", (LocalyTpvDTO localyTpv) =>
            {
                foreach (var g in estado.Grupos)
                {
                    g.SubGrupos = estado.Grupos.Where(s => s.GrupoMayor == g.Grupo).ToList();
                    g.ConSubGrupo = g.SubGrupos.Count > 0 ? 1 : 0;
                }
                return Exito(estado.Grupos);
            });
            inicio.MapPost("ObtenerProductos", (LocalyTpvDTO localyTpv) => Exito(estado.Productos));
            inicio.MapPost("ObtenerMesas", (LocalyTpvDTO localyTpv) => Exito(estado.Mesas.Where(m => m.Datos.NrTienda == localyTpv.Local).Select(EstadoServidor.Vista).ToList()));
            inicio.MapPost("ObtenerClientes", (LocalyTpvDTO localyTpv) => Exito(estado.Clientes));
            inicio.MapPost("ObtenerAgrupacionesMenus", (LocalyTpvDTO localyTpv) => Exito(estado.AgrupacionesMenu));
            inicio.MapPost("ObtenerParametros", (LocalyTpvDTO localyTpv) => Exito(TerminalDe(localyTpv) is { } t ? new List<ParametroDTO> { t.Parametro } : []));
            inicio.MapPost("obtener-tarjetas", (LocalyTpvDTO localyTpv) => Exito(estado.Tarjetas));
            inicio.MapPost("ObtenerSalones", (LocalyTpvDTO localyTpv) => Exito(estado.Salones));
            inicio.MapPost("ObtenerImpuestos", (LocalyTpvDTO localyTpv) => Exito(estado.Impuestos));
            inicio.MapPost("ObtenerCabeceraPieFactura", (LocalyTpvDTO localyTpv) => Exito(estado.CabeceraPie));

            // api/mesa: tables, occupation, invoices, payments (bare replies)
            var mesa = api.MapGroup("api/mesa");
            mesa.MapGet("{local:int}/{tpv:int}/{soloSalones:bool}", (int local, int tpv, bool soloSalones) =>
            {
                var salones = soloSalones ? estado.BuscarTerminal(local, tpv)?.Salones : null;
                return estado.Mesas.Where(m => m.Datos.NrTienda == local && (salones is not { Count: > 0 } || salones.Contains(m.Datos.NrSalon)))
                    .Select(EstadoServidor.Vista).ToList();
            });
            mesa.MapGet("{nrMesa:int}/{local:int}/{tpv:int}/obtener-info-mesa", (int nrMesa, int local) =>
                estado.BuscarMesa(nrMesa, local) is { } m ? Results.Ok(EstadoServidor.Vista(m)) : SinMesa(nrMesa));
            mesa.MapGet("{nrMesa:int}/{tienda:int}/obtener-cliente-mesa", (int nrMesa, int tienda) =>
                estado.BuscarMesa(nrMesa, tienda) is { } m ? Results.Ok(m.Datos.Cliente > 0 ? m.Datos.Cliente : m.Datos.ClienteFijo ?? 0) : SinMesa(nrMesa));
            mesa.MapGet("{local:int}/{tpv:int}/Actualizar-Etiqueta-Mesa/{nrMesa:double}/{etiqueta?}", (int local, double nrMesa, string? etiqueta) =>
            {
                if (estado.BuscarMesa((int)nrMesa, local) is not { } m) return SinMesa((int)nrMesa);
                if (m.Datos.FijaEtiqueta == 1) return Results.Text("La etiqueta de esta mesa es fija.", statusCode: 400);
                // The web server decodes a path segment except its "/" (%2F).
                m.Datos.Etiqueta = etiqueta?.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase) ?? "";
                return Results.Ok();
            });
            mesa.MapGet("terminal-ocupacion/{nrMesa:int}/{local:int}/{tpv:int}", (int nrMesa, int local) =>
                estado.BuscarMesa(nrMesa, local) is { } m ? Results.Ok(m.Terminal) : SinMesa(nrMesa));
            mesa.MapGet("es-ocupada/{nrMesa:int}/{local:int}/{tpv:int}", (int nrMesa, int local) =>
                estado.BuscarMesa(nrMesa, local) is { } m ? Results.Ok(m.Lineas.Count > 0 || m.Factura != null) : SinMesa(nrMesa));
            mesa.MapGet("ocupar/{nrMesa:int}/{local:int}/{tpv:int}", (int nrMesa, int local, int tpv) =>
                estado.BuscarMesa(nrMesa, local) is { } m ? Ocupar(m, tpv) : SinMesa(nrMesa));
            mesa.MapGet("desocupar/{nrMesa:int}/{local:int}/{tpv:int}", (int nrMesa, int local, int tpv) =>
            {
                if (estado.BuscarMesa(nrMesa, local) is not { } m) return SinMesa(nrMesa);
                if (m.Terminal == tpv) m.Terminal = 0;
                return Results.Ok();
            });
            mesa.MapPost("ocupar-con-reserva", (OcuparMesaConReservaDTO r) =>
            {
                if (estado.BuscarMesa(r.NrMesa, r.LocalyTpv.Local) is not { } m) return SinMesa(r.NrMesa);
                var ocupada = Ocupar(m, r.LocalyTpv.NrTPV);
                if (m.Terminal != r.LocalyTpv.NrTPV) return ocupada;
                if (!r.ConfirmarReserva || m.Reserva is not { } reserva) return Results.Ok(new OcuparMesaConReservaResultadoDTO());
                m.Datos.Cubiertos = reserva.ComensalesReserva;
                m.Datos.Cliente = reserva.CodigoClienteReserva;
                m.Datos.TieneReservaHoy = false;
                m.Reserva = null;
                return Results.Ok(reserva);
            });
            mesa.MapGet("impreso-factura/{nrMesa:int}/{tienda:int}", (int nrMesa, int tienda) =>
                estado.BuscarMesa(nrMesa, tienda) is { } m ? Results.Ok(m.Impresa) : SinMesa(nrMesa));
            mesa.MapGet("obtener-numero-factura/{nrMesa:int}/{tienda:int}", (int nrMesa, int tienda) =>
                estado.BuscarMesa(nrMesa, tienda) is { } m ? Results.Ok(m.Datos.NrFactura) : SinMesa(nrMesa));
            mesa.MapGet("obtener-importe-mesa/{nrMesa:int}", (int nrMesa, int nrTienda) =>
                estado.BuscarMesa(nrMesa, nrTienda) is { } m ? Results.Ok(EstadoServidor.Importe(m.Lineas)) : SinMesa(nrMesa));
            // {mesa}:{tpv}:{camarero}:{impresora}; F numbers and prints the invoice, * numbers it for the QR only.
            mesa.MapGet("imprimir-factura/{local:int}/{tpv:int}/{filtro}/{tipo}", (int local, string filtro, string tipo) =>
            {
                var partes = filtro.Split(':');
                if (estado.BuscarMesa(int.Parse(partes[0]), local) is not { } m) return SinMesa(int.Parse(partes[0]));
                if (m.Lineas.Count == 0 && m.Factura == null) return Results.Text($"La mesa {m.Datos.NrMesa} no tiene pedidos.", statusCode: 400);
                var f = estado.Facturar(m);
                if (tipo == "F") { estado.Imprimir("FACTURA", m, f.Lineas, f, int.Parse(partes[3])); m.Impresa = 1; }
                return Results.Ok(f.Numero);
            });
            // P prints the bill note (proforma), + only records it.
            mesa.MapGet("imprimir-proforma/{local:int}/{tpv:int}/{filtro}/{tipo}", (int local, string filtro, string tipo) =>
            {
                var partes = filtro.Split(':');
                if (estado.BuscarMesa(int.Parse(partes[0]), local) is not { } m) return SinMesa(int.Parse(partes[0]));
                if (m.Lineas.Count == 0) return Results.Text($"La mesa {m.Datos.NrMesa} no tiene pedidos.", statusCode: 400);
                if (tipo == "P") estado.Imprimir("PROFORMA", m, m.Lineas, null, int.Parse(partes[3]));
                return Results.Ok(m.Datos.NrFactura);
            });
            mesa.MapPost("factura-bt", (FacturaDTO f) =>
            {
                if (estado.BuscarMesa(f.NrMesa, f.LocalyTpv.Local) is not { } m) return SinMesa(f.NrMesa);
                var numero = f.NrFactura > 0 ? f.NrFactura : m.Factura?.Numero ?? (m.Preasignada > 0 ? m.Preasignada : m.Preasignada = ++estado.UltimaFactura);
                return Results.Text($"{estado.Serie}/{numero}");
            });
            mesa.MapPost("marcar-impresa", (FacturaDTO f) =>
            {
                if (estado.BuscarMesa(f.NrMesa, f.LocalyTpv.Local) is not { } m) return SinMesa(f.NrMesa);
                estado.Facturar(m, f.NrFactura);
                m.Impresa = 1;
                return Results.Ok();
            });
            mesa.MapGet("estado-qrvf", (int nrMesa, int nrTienda) => estado.FacturaQr(nrMesa, nrTienda) != null ? "0" : "1");
            mesa.MapGet("qrvf", (int nrMesa, int nrTienda, HttpRequest peticion) => estado.FacturaQr(nrMesa, nrTienda) is { } f
                ? $"{peticion.Scheme}://{peticion.Host}/verifactu?nif={estado.Nif}&numserie={f.Serie}{f.Numero}&fecha={f.Fecha:dd-MM-yyyy}&importe={f.Total.ToString("0.00", CultureInfo.InvariantCulture)}"
                : "");
            // A split charge gets its invoice (and QR) first, under a table number of its own.
            mesa.MapPost("preparar-qrdivision", (FacturaDTO f) =>
            {
                var factura = estado.NuevaFactura(f.LocalyTpv.Local, 0, f.Lineas ?? []);
                factura.NrMesa = 100000 + factura.Numero;
                // The Bluetooth ticket (factura-bt) prints the number its QR carries.
                if (estado.BuscarMesa(f.NrMesa, f.LocalyTpv.Local) is { } m) m.Preasignada = factura.Numero;
                return factura.NrMesa;
            });
            mesa.MapPost("cobrar-factura", (FacturaDTO f) =>
            {
                if (estado.BuscarMesa(f.NrMesa, f.LocalyTpv.Local) is not { } m) return SinMesa(f.NrMesa);
                if (m.Lineas.Count == 0 && m.Factura == null) return Results.Text($"La mesa {f.NrMesa} no tiene nada que cobrar.", statusCode: 400);
                var factura = estado.Facturar(m);
                if (f.Cliente > 0) factura.Cliente = f.Cliente;
                f.NrFactura = factura.Numero;
                estado.Cobros.Add(f);
                if (f.RepetirFactura && !f.ImpresoraBT) estado.Imprimir("FACTURA", m, factura.Lineas, factura, 1);
                EstadoServidor.Liberar(m);
                return Results.Ok();
            });
            mesa.MapPost("cobrar-factura-division", (FacturaDTO f) =>
            {
                if (estado.BuscarMesa(f.NrMesa, f.LocalyTpv.Local) is not { } m) return SinMesa(f.NrMesa);
                if (f.Lineas is not { Count: > 0 }) return Results.Text("No hay productos que cobrar.", statusCode: 400);
                var factura = estado.Facturas.FirstOrDefault(x => f.MesaFicticiaVF > 0 && x.NrMesa == f.MesaFicticiaVF)
                              ?? estado.NuevaFactura(m.Datos.NrTienda, m.Datos.NrMesa, f.Lineas, m.Preasignada);
                if (factura.Numero == m.Preasignada) m.Preasignada = 0;
                factura.Cliente = f.Cliente;
                EstadoServidor.Quitar(m, f.Lineas);
                f.NrFactura = factura.Numero;
                estado.Cobros.Add(f);
                m.FacturaQr = factura;
                if (f.RepetirFactura && !f.ImpresoraBT) estado.Imprimir("FACTURA", m, factura.Lineas, factura, 1);
                if (m.Lineas.Count == 0 && m.Factura == null) EstadoServidor.Liberar(m);
                return Results.Ok();
            });
            mesa.MapPost("cambio-mesas", (CambioMesaDTO c) =>
            {
                if (estado.BuscarMesa(c.MesaOrigen, c.localyTpv.Local) is not { } origen) return SinMesa(c.MesaOrigen);
                if (estado.BuscarMesa(c.MesaDestino, c.localyTpv.Local) is not { } destino) return SinMesa(c.MesaDestino);
                if (destino.Factura != null) return Results.Text($"La mesa {c.MesaDestino} ya está facturada.", statusCode: 400);
                foreach (var l in origen.Lineas) estado.Añadir(destino, l);
                if (!(destino.Datos.Cliente > 0)) destino.Datos.Cliente = origen.Datos.Cliente;
                destino.Datos.Cubiertos += origen.Datos.Cubiertos;
                EstadoServidor.Liberar(origen);
                return Results.Ok();
            });
            mesa.MapPost("cambiar-mesa-con-productos", (CambioMesaConProductosDTO c) =>
            {
                if (estado.BuscarMesa(c.MesaOrigen, c.localyTpv.Local) is not { } origen) return SinMesa(c.MesaOrigen);
                if (estado.BuscarMesa(c.MesaDestino, c.localyTpv.Local) is not { } destino) return SinMesa(c.MesaDestino);
                EstadoServidor.Quitar(origen, c.Productos);
                foreach (var p in c.Productos) estado.Añadir(destino, p);
                if (origen.Lineas.Count == 0 && origen.Factura == null) EstadoServidor.Liberar(origen);
                return Results.Ok();
            });
            mesa.MapPost("insertar-linea-a-cuenta", (PedidoDTO l) =>
            {
                if (estado.BuscarMesa(l.NrMesa, l.NrTienda) is not { } m) return SinMesa(l.NrMesa);
                estado.Añadir(m, l);
                return Results.Ok();
            });
            mesa.MapGet("generar-codigo-qr-mesa/{nrMesa:int}/{local:int}/{tpv:int}", (int nrMesa, int local, HttpRequest peticion) =>
                estado.BuscarMesa(nrMesa, local) is { } m ? Results.Text($"{peticion.Scheme}://{peticion.Host}/carta/{local}/{nrMesa}") : SinMesa(nrMesa));
            mesa.MapGet("cancelar-qr/{nrMesa:int}/{local:int}/{tpv:int}", (int nrMesa, int local) =>
            {
                if (estado.BuscarMesa(nrMesa, local) is not { } m) return SinMesa(nrMesa);
                m.PedidosQR = [];
                m.Datos.ClavePYC = "";
                return Results.Ok();
            });
            api.MapPost("api/mensajes-cocina/hepta/insertar", (MensajeCocinaDTO mensaje) => { estado.MensajesCocina.Add(mensaje); return Results.Ok(); });

            // api/pedido: order lines (bare replies)
            var pedido = api.MapGroup("api/pedido");
            // {serie}/{tpv} are the store and terminal; the table is the lines' own.
            pedido.MapPost("insertar/{agrupaoNo}/{serie:int}/{tpv:int}/{comensales:int}", (string agrupaoNo, int serie, int comensales, List<PedidoDTO> lote) =>
            {
                if (lote.Count == 0) return Results.Ok();
                if (estado.BuscarMesa(lote[0].NrMesa, serie) is not { } m) return SinMesa(lote[0].NrMesa);
                estado.Insertar(m, lote, agrupaoNo == "Agrupa", comensales);
                return Results.Ok();
            });
            pedido.MapGet("cargar-pedido-por-mesa/{tienda:int}/{nrMesa:int}", (int tienda, int nrMesa) =>
                estado.BuscarMesa(nrMesa, tienda) is not { } m ? SinMesa(nrMesa)
                : m.Lineas.Count == 0 ? Results.Text($"404: la mesa {nrMesa} no tiene pedidos.", statusCode: 404) : Results.Ok(m.Lineas));
            pedido.MapPost("mesa/{nrMesa:int}/cliente/{cliente:double}", (int nrMesa, double cliente) =>
            {
                if (estado.BuscarMesa(nrMesa) is not { } m) return SinMesa(nrMesa);
                m.Datos.Cliente = cliente;
                return Results.Ok();
            });
            pedido.MapPost("mesa/{nrMesa:int}/borrar-descuento", (int nrMesa, LocalyTpvDTO localyTpv) =>
            {
                if (estado.BuscarMesa(nrMesa, localyTpv.Local) is not { } m) return SinMesa(nrMesa);
                m.Lineas.RemoveAll(l => l.Tipo is "S" or "D" or "I");
                return Results.Ok();
            });
            pedido.MapPost("insertar-devolucion", (PedidoDTO l) => { estado.Devoluciones.Add(l); return Results.Ok(); });
            pedido.MapPost("repetir-ultimo-pedido/{nrMesa:int}", (int nrMesa, LocalyTpvDTO localyTpv) =>
                estado.BuscarMesa(nrMesa, localyTpv.Local) is { } m ? Results.Ok(m.UltimoPedido) : SinMesa(nrMesa));
            pedido.MapPost("mesa/{nrMesa:int}/anular-ultimo-pedido", (int nrMesa, LocalyTpvDTO localyTpv) =>
            {
                if (estado.BuscarMesa(nrMesa, localyTpv.Local) is not { } m) return SinMesa(nrMesa);
                var anulado = m.UltimoPedido;
                estado.AnularUltimoPedido(m);
                return Results.Ok(anulado);
            });
            // Lines ordered from the table's QR code join its account.
            pedido.MapPost("importar-pedidos-desde-clavepyc", (int mesaOrigen, int nrTienda, int camarero) =>
            {
                if (estado.BuscarMesa(mesaOrigen, nrTienda) is not { } m) return SinMesa(mesaOrigen);
                var lineas = m.PedidosQR;
                m.PedidosQR = [];
                m.Datos.ClavePYC = "";
                foreach (var l in lineas) { l.Camarero = camarero; estado.Añadir(m, l); }
                return Results.Ok(lineas);
            });
            pedido.MapGet("elaborados/{tienda:int}/{tpv:int}", (int tienda, int tpv) =>
                estado.BuscarTerminal(tienda, tpv) is { } t ? Results.Ok(t.Elaborados) : SinTerminal());
            pedido.MapGet("actualizar-elaborados/{tienda:int}/{tpv:int}", (int tienda, int tpv) =>
            {
                if (estado.BuscarTerminal(tienda, tpv) is not { } t) return SinTerminal();
                t.Elaborados = [];
                return Results.Ok();
            });
            pedido.MapPost("operacion-dojo", (OperacionDojoDTO o) => { estado.OperacionesDojo.Add(o); return Results.Ok(); });

            // stock: units left today of a product with a daily limit; taking one counts it down
            api.MapGet("stock/obtener-stock-disponible/{codigo:double}", (double codigo) =>
                estado.Productos.FirstOrDefault(p => p.Codigo == codigo) is not { } p ? Results.Text($"El producto {codigo} no existe.", statusCode: 404)
                : Results.Ok(p.UndLimite <= 0 ? -1 : --p.UndLimite));
            api.MapPost("stock/devolver-stock/{codigo:double}", (double codigo) =>
            {
                if (estado.Productos.FirstOrDefault(p => p.Codigo == codigo) is not { } p) return Results.Text($"El producto {codigo} no existe.", statusCode: 404);
                p.UndLimite++;
                return Results.Ok();
            });

            // api/ajustes: terminal settings
            api.MapPost("api/ajustes/actualizar-configuracion-cocina", (ActualizarImpresionCocinaRequestDTO r) =>
            {
                if (estado.BuscarTerminal(r.Local, r.NrTPV) is not { } t) return SinTerminal();
                t.Parametro.EmpImpresionCocina = r.Cadena;
                return Results.Ok();
            });
            api.MapPost("api/ajustes/actualizar-tamano-letra", (ActualizarTamanoLetraRequestDTO r) =>
            {
                if (estado.BuscarTerminal(r.Local, r.NrTPV) is not { } t) return SinTerminal();
                t.Parametro.TamanoLetra = r.TamanoLetra;
                return Results.Ok();
            });
            return app;
        }
    }
}
