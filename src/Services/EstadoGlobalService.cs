/*
 * Holds the shared state of a point-of-sale session: the current waiter, terminal configuration,
 * catalog lists, payment-terminal settings and the selected table filter. EstablecerDatos stores
 * the catalogs, marks data as loaded and rebuilds three lookup caches of product, group and waiter
 * images or colors, which the EsColor methods then query. Components talk through events: setting
 * MenuLateral or FiltroMesasSeleccionado raises OnMenuCambiado, while Notificar and CerrarMenu
 * only forward to their events. The table filter is saved to device preferences when changed and
 * read back by CargarPreferenciasUI.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7.Shared.Models.Enums;
using Maitre7Shared.Models.DTOs;
using Maitre7Shared.Models.Tablas;

namespace PrivoLor.Services;

public class EstadoGlobalService : IEstadoGlobalService
{
    /// <summary>
    /// Checks a waiter's permission data against a permission name; used only by TienePermiso.
    /// </summary>
    private readonly IPermisosCamareroService _permisosService;

    public EstadoGlobalService(IPermisosCamareroService permisosService)
    {
        _permisosService = permisosService;
    }

    public CamareroDTO? CamareroActual { get; private set; }
    public ConfiguracionTPV Configuracion { get; private set; } = new();
    /// <summary>
    /// Publicly settable, so callers can replace the whole list rather than only edit it.
    /// </summary>
    public List<PedidoDTO> PedidoTemporal { get; set; } = new();

    public IEnumerable<CamareroDTO> Camareros { get; private set; } = new List<CamareroDTO>();
    public IEnumerable<GrupoDTO> Grupos { get; private set; } = new List<GrupoDTO>();
    public IEnumerable<ProductoDTO> Productos { get; private set; } = new List<ProductoDTO>();
    public IEnumerable<MesaDTO> Mesas { get; private set; } = new List<MesaDTO>();
    public IEnumerable<ClienteDTO> Clientes { get; private set; } = new List<ClienteDTO>();
    public IEnumerable<AgrupacionMenuModel> AgrupacionesMenu { get; private set; } = new List<AgrupacionMenuModel>();
    public IEnumerable<ParametroDTO> Parametros { get; private set; } = new List<ParametroDTO>();
    public IEnumerable<TarjetaDTO> Tarjetas { get; private set; } = new List<TarjetaDTO>();
    public IEnumerable<SalonDTO> Salones { get; private set; } = new List<SalonDTO>();
    public IEnumerable<ImpuestoModel> Impuestos { get; private set; } = new List<ImpuestoModel>();
    public CabeceraPieFacturaDTO CabeceraPieFactura { get; private set; } = new();

    public string NombreTarjetaDojo { get; private set; } = "";
    public string AppDojo { get; private set; } = "";

    /// <summary>
    /// Maps product code to "" (no picture), "color:#RRGGBB" or a JPEG data URI, as built by
    /// ProcesarImagenOColor.
    /// </summary>
    public Dictionary<double, string> ImagenesProductosPrecargadas { get; private set; } = new();
    public Dictionary<double, string> ImagenesGruposPrecargadas { get; private set; } = new();
    public Dictionary<int, string> ImagenesCamarerosPrecargadas { get; private set; } = new();

    public void EstablecerCamareroActual(CamareroDTO camarero)
    {
        CamareroActual = camarero;
    }

    public bool TienePermiso(string nombrePermiso)
    {
        // With no waiter set, every permission is denied without calling the permission service.
        if (CamareroActual == null) return false;
        return _permisosService.TienePermiso(CamareroActual.Permisos, nombrePermiso);
    }

    public void EstablecerConfiguracionTPV(
        string empOpciones,
        int empTarifa,
        int maximoMesas,
        int mesasSalones,
        int botonEnvia,
        int tamanoLetra,
        int tipoCobroAceptado,
        int usuario,
        string empImpresionCocina,
        List<string> impresorasPedidos,
        List<short> impresorasControl,
        string tipoDesglose,
        string descripcionImpuesto,
        bool tieneVerifactu,
        bool esTbai,
        int motivoAnulacion)
    {
        Configuracion.EmpOpciones = empOpciones;
        Configuracion.EmpTarifa = empTarifa;
        Configuracion.MaximoMesas = maximoMesas;
        Configuracion.MesasSalones = mesasSalones;
        Configuracion.BotonEnvia = botonEnvia;
        Configuracion.TamanoLetra = tamanoLetra;
        Configuracion.TipoCobroAceptado = tipoCobroAceptado;
        Configuracion.Usuario = usuario;
        Configuracion.EmpImpresionCocina = empImpresionCocina;
        // Null lists become defaults so later reads need no null checks; printer control falls
        // back to four zero entries.
        Configuracion.ImpresorasPedidos = impresorasPedidos ?? new List<string>();
        Configuracion.ImpresorasControl = impresorasControl ?? new List<short> { 0, 0, 0, 0 };
        Configuracion.TipoDesglose = tipoDesglose;
        Configuracion.DescripcionImpuesto = descripcionImpuesto;
        Configuracion.TieneVerifactu = tieneVerifactu;
        Configuracion.EsTbai = esTbai;
        Configuracion.MotivoAnulacion = motivoAnulacion;

        // True when any order printer entry, after leading spaces, starts with "MonitorCocina" in
        // any letter case, e.g. " monitorcocina2" counts; it is recomputed on every configuration
        // call.
        TieneMonitorCocina = Configuracion.ImpresorasPedidos?
            .Any(p => !string.IsNullOrWhiteSpace(p) && p.TrimStart().StartsWith("MonitorCocina", StringComparison.OrdinalIgnoreCase)) ?? false;
    }

    public event Action? OnMenuCambiado;

    private Microsoft.AspNetCore.Components.RenderFragment? _menuLateral;
    public Microsoft.AspNetCore.Components.RenderFragment? MenuLateral
    {
        get => _menuLateral;
        set
        {
            _menuLateral = value;
            // Raised on every assignment, even when the same fragment is set again, unlike the
            // filter setter below.
            OnMenuCambiado?.Invoke();
        }
    }

    public event Action? OnCerrarMenu;
    public event Action<string, string>? OnNotificar;

    public void Notificar(string mensaje, string tipo = "info")
    {
        OnNotificar?.Invoke(mensaje, tipo);
    }

    public void CerrarMenu()
    {
        OnCerrarMenu?.Invoke();
    }

    public bool EsTerminalDojo { get; private set; } = false;
    public int ClaveTarjetaDojo { get; private set; } = 0;
    public bool DatosCargados { get; private set; } = false;
    public bool PuedeGenerarCodigo { get; set; } = false;
    public bool AppRegistrada { get; set; } = true;
    public bool FiltroSalonesTerminalActivo { get; set; } = false;
    public int SalonActivo { get; set; } = 0;

    public void EstablecerDatos(
        IEnumerable<CamareroDTO> camareros,
        IEnumerable<GrupoDTO> grupos,
        IEnumerable<ProductoDTO> productos,
        IEnumerable<MesaDTO> mesas,
        IEnumerable<ClienteDTO> clientes,
        IEnumerable<AgrupacionMenuModel> agrupacionesMenu,
        IEnumerable<ParametroDTO> parametros,
        IEnumerable<TarjetaDTO> tarjetas,
        IEnumerable<SalonDTO> salones,
        IEnumerable<ImpuestoModel> impuestos,
        CabeceraPieFacturaDTO cabeceraPieFactura)
    {
        Camareros = camareros;
        Grupos = grupos;
        Productos = productos;
        Mesas = mesas;
        Clientes = clientes;
        AgrupacionesMenu = agrupacionesMenu;
        Parametros = parametros;
        Tarjetas = tarjetas;
        Salones = salones;
        // Only the tax list gets a null fallback; the other collections are stored as given, which
        // is why PrecargarImagenes checks them for null.
        Impuestos = impuestos ?? new List<ImpuestoModel>();
        CabeceraPieFactura = cabeceraPieFactura;
        DatosCargados = true;
        // Caches are rebuilt on each load so lookups match the newly stored lists.
        PrecargarImagenes();
    }

    private void PrecargarImagenes()
    {
        // Clearing first drops entries for items that are absent from the new data.
        ImagenesProductosPrecargadas.Clear();
        ImagenesGruposPrecargadas.Clear();
        ImagenesCamarerosPrecargadas.Clear();

        if (Productos != null)
        {
            foreach (var p in Productos)
            {
                // Assigning through the indexer means a repeated code keeps the last item's value
                // instead of throwing.
                ImagenesProductosPrecargadas[p.Codigo] = ProcesarImagenOColor(p.FotoPlato);
            }
        }

        if (Grupos != null)
        {
            foreach (var g in Grupos)
            {
                ImagenesGruposPrecargadas[g.Grupo] = ProcesarImagenOColor(g.FotoGrupo);
            }
        }

        if (Camareros != null)
        {
            foreach (var c in Camareros)
            {
                ImagenesCamarerosPrecargadas[c.Cajero] = ProcesarImagenOColor(c.FotoCajero);
            }
        }
    }

    private string ProcesarImagenOColor(string valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return "";

        // A value that parses as an integer is read as a packed ARGB color; e.g. "-16776961" is
        // 0xFF0000FF, giving a=255, r=0, g=0, b=255.
        if (int.TryParse(valor, out int colorArgb))
        {
            // Masking each shifted byte with 0xFF keeps negative numbers, whose right shift fills
            // with sign bits, in range.
            byte a = (byte)((colorArgb >> 24) & 0xFF);
            byte r = (byte)((colorArgb >> 16) & 0xFF);
            byte g = (byte)((colorArgb >> 8) & 0xFF);
            byte b = (byte)(colorArgb & 0xFF);
            
            var uiColor = new Microsoft.Maui.Graphics.Color(r / 255f, g / 255f, b / 255f, a / 255f);
            // Passing false leaves alpha out of the hex string, so the example yields
            // "color:#0000FF".
            string colorHex = uiColor.ToArgbHex(false);
            
            return "color:" + colorHex;
        }
        
        // Any non-numeric text is taken to be base64 JPEG data and turned into a data URI usable
        // as an image source.
        return "data:image/jpeg;base64," + valor;
    }

    public bool EsColorProducto(double codigoProducto)
    {
        // False when the code is not cached or its entry is empty or an image; only "color:"
        // entries count.
        return ImagenesProductosPrecargadas.TryGetValue(codigoProducto, out string? val) && val != null && val.StartsWith("color:");
    }

    public bool EsColorGrupo(double codigoGrupo)
    {
        return ImagenesGruposPrecargadas.TryGetValue(codigoGrupo, out string? val) && val != null && val.StartsWith("color:");
    }

    public bool EsColorCamarero(int codigoCamarero)
    {
        return ImagenesCamarerosPrecargadas.TryGetValue(codigoCamarero, out string? val) && val != null && val.StartsWith("color:");
    }

    public void ConfigurarTerminalDojo(int clave, string nombre, string app)
    {
        // Nothing here sets EsTerminalDojo back to false; the flag stays on for the life of this
        // instance.
        EsTerminalDojo = true;
        ClaveTarjetaDojo = clave;
        NombreTarjetaDojo = nombre;
        AppDojo = app;
    }

    public bool TieneMonitorCocina { get; private set; } = false;

    public FiltroMesas FiltroMesasSeleccionado
    {
        get => _filtroMesasSeleccionado;
        set
        {
            // An unchanged value skips both saving and the change event.
            if (_filtroMesasSeleccionado == value) return;
            _filtroMesasSeleccionado = value;
            // A failure to save is ignored; the new value is still kept in memory and listeners
            // are still told.
            try { Microsoft.Maui.Storage.Preferences.Set(PREF_FILTRO_MESAS, (int)value); } catch { }
            OnMenuCambiado?.Invoke();
        }
    }

    private const string PREF_FILTRO_MESAS = "FILTRO_LISTAMESAS";
    private FiltroMesas _filtroMesasSeleccionado = FiltroMesas.Salon;

    public void CargarPreferenciasUI()
    {
        try
        {
            var val = Microsoft.Maui.Storage.Preferences.Get(PREF_FILTRO_MESAS, (int)FiltroMesas.Salon);
            // A stored number that is not a defined FiltroMesas value falls back to Salon; the
            // field is set directly, so no event fires and nothing is written back.
            _filtroMesasSeleccionado = Enum.IsDefined(typeof(FiltroMesas), val) ? (FiltroMesas)val : FiltroMesas.Salon;
        }
        catch { _filtroMesasSeleccionado = FiltroMesas.Salon; }
    }
}
