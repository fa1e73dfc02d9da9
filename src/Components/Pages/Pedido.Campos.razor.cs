/*
 * Holds the injected services and the mutable state of the order page component: lookup sequences
 * for groups and products, the order lines, the selected table and customer, menu and dialog text,
 * and image caches keyed by numeric id.
 */
using MudBlazor;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Services;
using Maitre7Shared.Models.Tablas;
using PrivoLor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace PrivoLor.Components.Pages
{
    public partial class Pedido : BaseComponentWithReintento
    {
        /// <summary>
        /// Blazor sets injected properties after the component is constructed, so they are still
        /// null in constructors and field initializers and can only be used from lifecycle methods
        /// onward.
        /// </summary>
        [Inject]
        private NavigationManager NavigationManager { get; set; }
        [Inject]
        private IJSRuntime JSRuntime { get; set; }
        [Inject]
        private WifiAlertService WifiAlert { get; set; }
        [Inject]
        private IWifiInfoService WifiInfoService { get; set; }
        [Inject]
        private IFacturaPrinterService FacturaPrinterService { get; set; }
        [Inject]
        private IImpresoraBluetoothService ImpresoraBluetoothService { get; set; }
        [Inject]
        private IPermisosCamareroService PermisosCamareroService { get; set; }
        [Inject]
        private IIdentificadorDispositivoService IdentificadorService { get; set; }
        [Inject]
        private IInicioService InicioService { get; set; }
        [Inject]
        private IMesaServicio MesaServicio { get; set; }
        [Inject]
        private IPedidoServicio PedidoServicio { get; set; }
        [Inject]
        private IStockService StockService { get; set; }
        [Inject]
        private IEstadoGlobalService EstadoGlobalService { get; set; }
        
        /// <summary>
        /// Starts true, so the page begins showing groups until something sets it to false.
        /// </summary>
        private bool MostrarGrupos { get; set; } = true;
        private string textoDialogoSalirCombinado = "";
        
        // Propiedad para controlar la localización de la línea seleccionada
        private int LineaSeleccionada { get; set; } = -1;
        
        private int diaSemana = 1; // Valor por defecto
        /// <summary>
        /// Held as a short and starts at one diner rather than zero.
        /// </summary>
        private short comensales = 1;
        private string AgrupaoNo { get; set; } = "Agrupa";
        private LocalyTpvDTO localyTpv = new LocalyTpvDTO();

        /// <summary>
        /// Starts as an empty sequence rather than null, so iterating it during rendering before
        /// any data arrives produces no items instead of throwing.
        /// </summary>
        private IEnumerable<GrupoDTO> grupos = Enumerable.Empty<GrupoDTO>();

        private IEnumerable<ProductoDTO> productos = Enumerable.Empty<ProductoDTO>();

        // Propiedades
        private List<PedidoDTO> pedido { get; set; } = new();
        /// <summary>
        /// The collection expression creates a new empty list for each component instance, so no
        /// instance shares lines with another.
        /// </summary>
        private List<PedidoDTO> ultimoPedido = [];
        private List<PedidoDTO> lineasDesdeQR = [];
        private List<ProductoDTO> listaProductos = [];
        private ClienteDTO clienteSeleccionado = new();
        private string _modoTexto = "";
        
        private int _nivelSeleccionado = 1;
        private MesaDTO mesaSeleccionada = new MesaDTO();
        private List<PedidoDTO> mitadesPizza = new List<PedidoDTO>();
        
        /// <summary>
        /// Being readonly only fixes the reference, so each component keeps one state object for
        /// its whole life while that object's contents can still change.
        /// </summary>
        private readonly AgregarPedidoHelper.AgregarPedidoState _agregarState = new AgregarPedidoHelper.AgregarPedidoState();

        // Diccionario para mapear grupos a nombres de cocina
        private readonly Dictionary<int, string> NombresGrupoCocina = new Dictionary<int, string>
        {
            { 1, "Bebidas" },
            { 2, "Entrantes" },
            { 3, "Primer plato" },
            { 4, "Segundo plato" },
            { 5, "Tercer plato" },
            { 6, "Postres" }
        };
        
        /// <summary>
        /// Like the group and product sequences, starts empty so it can be iterated before menu
        /// groupings are loaded.
        /// </summary>
        private IEnumerable<AgrupacionMenuModel> agrupacionesMenu = Enumerable.Empty<AgrupacionMenuModel>();
        private string nombreMenuSeleccionado = string.Empty;
        private string enlazarSeleccionado = string.Empty;
        private string tamanoSeleccionadoMenu = string.Empty;
        private string tituloDialogo = "";
        private string textoDialogo = "";
        private string textoBotonAceptar = "";
        private string textoDialogoCancelar = "";
        private string textoBotonCancelar = "";
        private List<GrupoDTO> subgruposActuales = new List<GrupoDTO>();
        private List<string> _opcionesTamanos = new();
        
        private string tituloTecladoNumerico = "Ingrese el precio manual";
        private string tituloDialogoQR = "Código QR Mesa";
        private string textoDialogoQR = "";
        private string textoBotonQR = "Entendido";
        
        // Diccionarios para precargar imágenes
        private Dictionary<double, string> imagenesProductosPrecargadas = new Dictionary<double, string>();
        /// <summary>
        /// Keys are doubles, so a lookup matches only an exactly equal value, and adding a key that
        /// is already present through the indexer replaces its string.
        /// </summary>
        private Dictionary<double, string> imagenesGruposPrecargadas = new Dictionary<double, string>();
        /// <summary>
        /// Records which ids are already loaded, and adding an id that is already in the set leaves
        /// the set unchanged.
        /// </summary>
        private HashSet<double> imagenesProductosCargadas = new HashSet<double>();
        private HashSet<double> imagenesGruposCargadas = new HashSet<double>();
        
        // Propiedad para rastrear los grupos de tapas asociables
        private HashSet<short> _gruposDeTapasAsociables = new HashSet<short>();
    }
}
