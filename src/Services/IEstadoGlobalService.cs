/*
 * Describes an application-wide state holder. It covers the current waiter with permission checks,
 * the terminal configuration, catalogue data set in a single call, preloaded image maps, Dojo
 * terminal settings, and events that let any component drive the side menu, menu closing and
 * notifications. Catalogue data and configuration go in through EstablecerDatos and
 * EstablecerConfiguracionTPV and are read back through getter-only properties. Only a few flags,
 * the temporary order list and the menu fragment can be set directly.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7.Shared.Models.Enums;
using Maitre7Shared.Models.DTOs;
using Maitre7Shared.Models.Tablas;
using Microsoft.AspNetCore.Components;

namespace PrivoLor.Services
{
    public interface IEstadoGlobalService
    {
        CamareroDTO? CamareroActual { get; }
        void EstablecerCamareroActual(CamareroDTO camarero);
        bool TienePermiso(string nombrePermiso);

        ConfiguracionTPV Configuracion { get; }

        /// <summary>
        /// Takes sixteen positional values, many of them ints and strings, so callers must keep the
        /// exact order. Swapping two values of the same type would still compile.
        /// </summary>
        void EstablecerConfiguracionTPV(string empOpciones, int empTarifa, int maximoMesas, int mesasSalones, int botonEnvia, int tamanoLetra, int tipoCobroAceptado, int usuario, string empImpresionCocina, List<string> impresorasPedidos, List<short> ImpresorasControl, string tipoDesglose, string descripcionImpuesto, bool TieneVerifactu, bool EsTbai, int motivoAnulacion);

        // 📌 Eventos para manejar la apertura/cierre
        event Action? OnMenuCambiado;
        /// <summary>
        /// Because this RenderFragment is settable, any page can supply the side menu's content as
        /// a Blazor fragment.
        /// </summary>
        RenderFragment? MenuLateral { get; set; }

        event Action? OnCerrarMenu;
        void CerrarMenu();

        /// <summary>
        /// Handlers receive the message and then the type. Notificar uses info as the type when
        /// none is given.
        /// </summary>
        event Action<string, string>? OnNotificar;
        void Notificar(string mensaje, string tipo = "info");

        //Propiedad para guardar datos generales
        List<PedidoDTO> PedidoTemporal { get; set; }
        IEnumerable<CamareroDTO> Camareros { get; }
        IEnumerable<GrupoDTO> Grupos { get; }
        IEnumerable<ProductoDTO> Productos { get; }
        IEnumerable<MesaDTO> Mesas { get; }
        IEnumerable<ClienteDTO> Clientes { get; }
        IEnumerable<AgrupacionMenuModel> AgrupacionesMenu { get; }

        IEnumerable<ParametroDTO> Parametros { get; }
        IEnumerable<TarjetaDTO> Tarjetas { get; }
        IEnumerable<SalonDTO> Salones { get; }
        IEnumerable<ImpuestoModel> Impuestos { get; }
        CabeceraPieFacturaDTO CabeceraPieFactura { get; }

        bool EsTerminalDojo { get; }
        int ClaveTarjetaDojo { get; }
        string NombreTarjetaDojo { get; }
        string AppDojo { get; }
        bool AppRegistrada { get; set; }
        bool PuedeGenerarCodigo { get; set; }

        bool FiltroSalonesTerminalActivo { get; set; }
        int SalonActivo { get; set; }

        bool DatosCargados { get; }

        // 🆕 Diccionarios de imágenes precargadas
        Dictionary<double, string> ImagenesProductosPrecargadas { get; }
        Dictionary<double, string> ImagenesGruposPrecargadas { get; }
        Dictionary<int, string> ImagenesCamarerosPrecargadas { get; }

        // 🔧 Método para establecer los datos
        void EstablecerDatos(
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
            CabeceraPieFacturaDTO cabeceraPieFactura);

        /// <summary>
        /// These take the same key types as the image dictionaries: a double for products and
        /// groups and an int for waiters.
        /// </summary>
        bool EsColorProducto(double codigoProducto);
        bool EsColorGrupo(double codigoGrupo);
        bool EsColorCamarero(int codigoCamarero);
        /// <summary>
        /// Sets the three Dojo values in one call, because their matching properties have no
        /// setters here.
        /// </summary>
        void ConfigurarTerminalDojo(int clave, string nombre, string app);

        bool TieneMonitorCocina { get; }

        FiltroMesas FiltroMesasSeleccionado { get; set; }
        void CargarPreferenciasUI();
    }
}
