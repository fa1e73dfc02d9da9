// Stands in for the restaurant's back-end server: the state it keeps in memory, seeded from datos.json.
using System.Text;
using System.Text.Json;
using Maitre7Shared.Models.DTOs;
using Maitre7Shared.Models.Tablas;

namespace Servidor;

public class EstadoServidor
{
    public const string HoraLibre = "12:00:59", FechaLibre = "1980-01-01";

    public string Version { get; set; } = "";
    public string Serie { get; set; } = "";
    public string Nif { get; set; } = "";
    public int UltimaFactura { get; set; }
    public DateTime FechaUltimaFactura { get; set; }
    public string CarpetaImpresion { get; set; } = "";
    public List<LocalDTO> Locales { get; set; } = [];
    public List<Terminal> Terminales { get; set; } = [];
    public List<CamareroDTO> Camareros { get; set; } = [];
    public List<SalonDTO> Salones { get; set; } = [];
    public List<Mesa> Mesas { get; set; } = [];
    public List<GrupoDTO> Grupos { get; set; } = [];
    public List<ProductoDTO> Productos { get; set; } = [];
    public List<AgrupacionMenuModel> AgrupacionesMenu { get; set; } = [];
    public List<ClienteDTO> Clientes { get; set; } = [];
    public List<TarjetaDTO> Tarjetas { get; set; } = [];
    public List<ImpuestoModel> Impuestos { get; set; } = [];
    public CabeceraPieFacturaDTO CabeceraPie { get; set; } = new();
    public List<Factura> Facturas { get; set; } = [];
    public List<FacturaDTO> Cobros { get; set; } = [];
    public List<OperacionDojoDTO> OperacionesDojo { get; set; } = [];
    public List<MensajeCocinaDTO> MensajesCocina { get; set; } = [];
    public List<PedidoDTO> Devoluciones { get; set; } = [];
    public List<string> Impresiones { get; set; } = [];

    public Terminal? BuscarTerminal(int tienda, int tpv) => Terminales.FirstOrDefault(t => t.Tienda == tienda && t.Clave == tpv);

    // Tienda 0: the table of that number in any store.
    public Mesa? BuscarMesa(int nrMesa, int tienda = 0) =>
        Mesas.FirstOrDefault(m => m.Datos.NrMesa == nrMesa && (tienda == 0 || m.Datos.NrTienda == tienda));

    public static double Importe(List<PedidoDTO> lineas) => Math.Round(lineas.Where(l => l.Tipo != "S").Sum(l => l.ImporteLinea), 2);

    public static MesaDTO Vista(Mesa m)
    {
        m.Datos.Importe = Importe(m.Lineas);
        return m.Datos;
    }

    // The QR of the invoice a table shows, or of a split invoice kept under its own number.
    public Factura? FacturaQr(int nrMesa, int tienda) =>
        BuscarMesa(nrMesa, tienda) is { } m ? m.FacturaQr : Facturas.LastOrDefault(f => f.NrMesa == nrMesa && f.Tienda == tienda);

    public Factura NuevaFactura(int tienda, int nrMesa, List<PedidoDTO> lineas, int numero = 0)
    {
        var f = new Factura { Serie = Serie, Numero = numero > 0 ? numero : ++UltimaFactura, Fecha = DateTime.Now, Tienda = tienda, NrMesa = nrMesa, Lineas = lineas };
        UltimaFactura = Math.Max(UltimaFactura, f.Numero);
        FechaUltimaFactura = f.Fecha;
        Facturas.Add(f);
        return f;
    }

    // The table's open invoice, numbered now if it has none (the pre-assigned number first).
    public Factura Facturar(Mesa m, int numero = 0)
    {
        if (m.Factura != null) return m.Factura;
        var f = NuevaFactura(m.Datos.NrTienda, m.Datos.NrMesa, m.Lineas, numero > 0 ? numero : m.Preasignada);
        f.Cliente = m.Datos.Cliente ?? 0;
        m.Datos.NrFactura = f.Numero;
        m.Preasignada = 0;
        return m.Factura = m.FacturaQr = f;
    }

    public static void Liberar(Mesa m)
    {
        m.Lineas = [];
        m.UltimoPedido = [];
        m.Factura = null;
        m.Terminal = m.Impresa = m.Preasignada = 0;
        m.Datos.Hora = HoraLibre;
        m.Datos.FechaDia = FechaLibre;
        m.Datos.NrFactura = 0;
        m.Datos.Cliente = 0;
        m.Datos.Cubiertos = 0;
        if (m.Datos.FijaEtiqueta != 1) m.Datos.Etiqueta = "";
    }

    // A table with lines is open since its first line; a new account drops the last invoice's QR.
    static void Abrir(Mesa m)
    {
        if (m.Factura == null) m.FacturaQr = null;
        if (m.Datos.Hora != HoraLibre) return;
        m.Datos.Hora = DateTime.Now.ToString("HH:mm:ss");
        m.Datos.FechaDia = DateTime.Now.ToString("yyyy-MM-dd");
    }

    public void Añadir(Mesa m, PedidoDTO linea)
    {
        linea.Linea = m.Lineas.Select(l => l.Linea).DefaultIfEmpty().Max() + 1;
        linea.NrMesa = m.Datos.NrMesa;
        linea.NrTienda = m.Datos.NrTienda;
        m.Lineas.Add(linea);
        Abrir(m);
    }

    static void Restar(Mesa m, PedidoDTO linea, double cantidad)
    {
        var queda = Math.Round(linea.Cantidad - cantidad, 3);
        if (queda <= 0) { m.Lineas.Remove(linea); return; }
        linea.ImporteLinea = Math.Round(linea.ImporteLinea * queda / linea.Cantidad, 2);
        linea.Cantidad = queda;
    }

    // Takes the given quantities of each product (code, name and price) off the table.
    public static void Quitar(Mesa m, IEnumerable<PedidoDTO> productos)
    {
        foreach (var p in productos)
        {
            var resto = p.Cantidad;
            foreach (var l in m.Lineas.Where(l => l.CodigoProducto == p.CodigoProducto && l.Nombre == p.Nombre && l.PrecioUnitario == p.PrecioUnitario && l.Cantidad > 0)
                         .OrderBy(l => l.Linea != p.Linea).ToList())
            {
                if (resto <= 0) break;
                var cantidad = Math.Min(resto, l.Cantidad);
                resto -= cantidad;
                Restar(m, l, cantidad);
            }
        }
    }

    // Discount or surcharge lines left with no product to apply to go, and an empty table is freed.
    static void LiberarSiVacia(Mesa m)
    {
        if (m.Lineas.All(l => l.Tipo is "S" or "D" or "I")) m.Lineas.Clear();
        if (m.Lineas.Count == 0 && m.Factura == null) Liberar(m);
    }

    public void AnularUltimoPedido(Mesa m)
    {
        foreach (var u in m.UltimoPedido)
            if (m.Lineas.FirstOrDefault(l => l.Linea == u.Linea && l.CodigoProducto == u.CodigoProducto) is { } l) Restar(m, l, u.Cantidad);
        m.UltimoPedido = [];
        LiberarSiVacia(m);
    }

    // A plain product line with no lines hanging from it (menu parts, halves, notes): lines like it merge.
    static bool Suelta(List<PedidoDTO> lista, PedidoDTO p) =>
        p.Tipo is not ("M" or "C" or "N" or "Ex" or "S" or "D" or "I" or "E") && p.CodigoMenuPadre == 0 && p.Peso == 0 && !p.LineaNegativa
        && p.ProductoInvitado == 0 && !lista.Any(l => l.CodigoMenuPadre == p.Linea) && lista.ElementAtOrDefault(lista.IndexOf(p) + 1)?.Tipo != "N";

    // A batch sent from the order or the bill: new lines (numbered after the table's, merged when the
    // order groups), and changes to existing lines (by Linea or LineaOriginal): held lines released to
    // the kitchen, served, invited, weighed again, reduced or removed; on a printed invoice the
    // negative lines stay as lines. Discount and surcharge lines replace the earlier ones.
    public void Insertar(Mesa m, List<PedidoDTO> lote, bool agrupa, int comensales)
    {
        var nuevos = new List<PedidoDTO>();
        var numeros = new Dictionary<int, int>();
        var ajustes = false;
        foreach (var l in lote)
        {
            var o = m.Lineas.FirstOrDefault(x => x.Linea == (l.LineaOriginal > 0 ? l.LineaOriginal : l.Linea) && x.CodigoProducto == l.CodigoProducto);
            if (o != null && l.EsperaCocina == 2) { o.EsperaCocina = 0; continue; }
            if (o != null && l.Servido && l.Cantidad == 0 && l.ImporteLinea == 0) { o.Servido = true; continue; }
            if (o != null && l.ProductoInvitado == 1) { o.ProductoInvitado = 1; o.PrecioUnitario = o.ImporteLinea = 0; continue; }
            if (o != null && l.Peso == 1 && l.ReemplazoPendiente && l.Cantidad > 0)
            {
                o.Cantidad = l.Cantidad;
                o.PrecioUnitario = l.PrecioUnitario;
                o.ImporteLinea = l.ImporteLinea;
                continue;
            }
            if (!string.IsNullOrEmpty(l.TipoDevolucion)) Devoluciones.Add(l);
            if (l.Cantidad < 0 && !l.LineaNegativa)
            {
                o ??= m.Lineas.LastOrDefault(x => x.CodigoProducto == l.CodigoProducto && x.Cantidad > 0 && !x.LineaNegativa);
                if (o != null && l.Tipo is "S" or "D" or "I") m.Lineas.Remove(o);
                else if (o != null) Restar(m, o, -l.Cantidad);
                continue;
            }
            if (l.Tipo is "S" or "D" or "I" && !ajustes)
            {
                // A new subtotal replaces the old one; a discount or surcharge only its own kind.
                m.Lineas.RemoveAll(x => x.Tipo == "S" || x.Tipo is "D" or "I" && lote.Any(n => n.Tipo == x.Tipo));
                ajustes = true;
            }
            var igual = agrupa && Suelta(lote, l)
                ? m.Lineas.FirstOrDefault(x => Suelta(m.Lineas, x) && x.CodigoProducto == l.CodigoProducto && x.Nombre == l.Nombre
                                               && x.PrecioUnitario == l.PrecioUnitario && x.Tamano == l.Tamano && x.EsperaCocina == l.EsperaCocina)
                : null;
            if (l.CodigoMenuPadre > 0 && numeros.TryGetValue((int)l.CodigoMenuPadre, out var padre)) l.CodigoMenuPadre = padre;
            var local = l.Linea;
            if (igual != null)
            {
                igual.Cantidad = Math.Round(igual.Cantidad + l.Cantidad, 3);
                igual.ImporteLinea = Math.Round(igual.ImporteLinea + l.ImporteLinea, 2);
                l.Linea = igual.Linea;
            }
            else Añadir(m, l);
            numeros[local] = l.Linea;
            if (l.Tipo is not ("S" or "D" or "I") && l.Cantidad > 0) nuevos.Add(JsonSerializer.Deserialize<PedidoDTO>(JsonSerializer.Serialize(l))!);
        }
        if (nuevos.Count > 0 || lote.Any(l => l.Cantidad < 0)) m.UltimoPedido = nuevos;
        if (comensales > 0) m.Datos.Cubiertos = comensales;
        LiberarSiVacia(m);
    }

    // The ticket the server's printer prints, written to a file in CarpetaImpresion.
    public string Imprimir(string titulo, Mesa m, List<PedidoDTO> lineas, Factura? f, int impresora)
    {
        var campos = typeof(CabeceraPieFacturaDTO).GetProperties();
        string Textos(string nombre) => string.Concat(campos.Where(p => p.Name.StartsWith(nombre)).Select(p => p.GetValue(CabeceraPie) as string)
            .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t + Environment.NewLine));
        var texto = new StringBuilder(Textos("Cabecera"));
        texto.AppendLine(f == null ? titulo : $"{titulo} {f.Serie}/{f.Numero}");
        texto.AppendLine($"Mesa {m.Datos.NrMesa} {m.Datos.Etiqueta} {DateTime.Now:dd/MM/yyyy HH:mm}");
        foreach (var l in lineas.Where(l => l.Tipo != "S")) texto.AppendLine($"{l.Cantidad,7:0.###} {l.Nombre,-24} {l.ImporteLinea,8:0.00}");
        texto.AppendLine($"TOTAL {Importe(lineas):0.00}").Append(Textos("Pie"));
        Directory.CreateDirectory(CarpetaImpresion);
        var ruta = Path.Combine(CarpetaImpresion, $"{Impresiones.Count + 1:D4}-{titulo}-{m.Datos.NrTienda}-{m.Datos.NrMesa}-impresora{impresora}-{DateTime.Now:yyyyMMddHHmmss}.txt");
        File.WriteAllText(ruta, texto.ToString());
        Impresiones.Add(ruta);
        return ruta;
    }
}

public class Terminal
{
    public int Tienda { get; set; }
    public int Clave { get; set; }
    public string Nombre { get; set; } = "";
    public string? Identificador { get; set; }
    public DojoInfoDTO Dojo { get; set; } = new();
    public List<int> Salones { get; set; } = [];
    public ParametroDTO Parametro { get; set; } = new();
    public List<PedidoDTO> Elaborados { get; set; } = [];
}

public class Mesa
{
    public MesaDTO Datos { get; set; } = new();
    public int Terminal { get; set; }
    public List<PedidoDTO> Lineas { get; set; } = [];
    public List<PedidoDTO> UltimoPedido { get; set; } = [];
    public List<PedidoDTO> PedidosQR { get; set; } = [];
    public OcuparMesaConReservaResultadoDTO? Reserva { get; set; }
    public int Impresa { get; set; }
    public int Preasignada { get; set; }
    public Factura? Factura { get; set; }
    public Factura? FacturaQr { get; set; }
}

public class Factura
{
    public string Serie { get; set; } = "";
    public int Numero { get; set; }
    public DateTime Fecha { get; set; }
    public int Tienda { get; set; }
    public int NrMesa { get; set; }
    public double Cliente { get; set; }
    public List<PedidoDTO> Lineas { get; set; } = [];
    public double Total => EstadoServidor.Importe(Lineas);
}
