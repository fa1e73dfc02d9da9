/*
 * Declares the asynchronous start-up contract of the client: connection and version checks, device
 * session registration and validation, and fetching of reference lists (CamareroDTO, GrupoDTO,
 * ProductoDTO, MesaDTO, ClienteDTO, TarjetaDTO, SalonDTO, ImpuestoModel and others) plus single
 * values such as CabeceraPieFacturaDTO and DojoInfoDTO. Every member except ProbarConexion,
 * VerificarCompatibilidadDeVersion, ObtenerLocalesAsync and ValidarFechaContraBaseDatosAsync takes
 * a LocalyTpvDTO. The tuple from CargarDatosInicialesAsync holds the same element types as several
 * of the separate fetch methods, with cards, rooms, taxes and the header and footer nested in an
 * inner tuple.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using Maitre7Shared.Models.Tablas;

namespace PrivoLor.Services
{
    public interface IInicioService
    {
        /// <summary>
        /// The only member whose result is a bare bool instead of an OperacionResultado.
        /// </summary>
        Task<bool> ProbarConexion();
        Task<OperacionResultado> VerificarCompatibilidadDeVersion();
        Task<OperacionResultado> RegistrarSesionDispositivoAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado> ValidarIdentificadorDispositivoAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<IEnumerable<CamareroDTO>>> ObtenerCamarerosAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<IEnumerable<GrupoDTO>>> ObtenerGruposAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<IEnumerable<ProductoDTO>>> ObtenerProductosAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<IEnumerable<ClienteDTO>>> ObtenerClientesAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<IEnumerable<AgrupacionMenuModel>>> ObtenerAgrupacionesMenusAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<IEnumerable<ParametroDTO>>> ObtenerParametrosAsync(LocalyTpvDTO localytpv);
        /// <summary>
        /// The only fetch with no LocalyTpvDTO argument, so its LocalDTO list is not narrowed by
        /// one.
        /// </summary>
        Task<OperacionResultado<IEnumerable<LocalDTO>>> ObtenerLocalesAsync();
        Task<OperacionResultado<IEnumerable<TPVDto>>> ObtenerTerminalesAsync(LocalyTpvDTO localytpv);
        /// <summary>
        /// This and the other yes/no queries, EstaAppRegistradaAsync, PuedeGenerarCodigoAsync and
        /// ObtenerEstadoFiltroSalonesTerminalAsync, wrap their bool in OperacionResultado rather
        /// than returning it bare.
        /// </summary>
        Task<OperacionResultado<bool>> ComprobarSiExisteTerminalAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<IEnumerable<TarjetaDTO>>> ObtenerTarjetasAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<IEnumerable<SalonDTO>>> ObtenerSalonesAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<IEnumerable<MesaDTO>>> ObtenerMesasAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<IEnumerable<ImpuestoModel>>> ObtenerImpuestosAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<bool>> EstaAppRegistradaAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<bool>> ValidarFechaContraBaseDatosAsync();
        Task<OperacionResultado<CabeceraPieFacturaDTO>> ObtenerCabeceraPieFacturaAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<DojoInfoDTO>> DetectarTerminalDojoAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<bool>> PuedeGenerarCodigoAsync(LocalyTpvDTO localytpv);
        Task<OperacionResultado<bool>> ObtenerEstadoFiltroSalonesTerminalAsync(LocalyTpvDTO localytpv);

        /// <summary>
        /// Carga todos los datos de inicio en una sola llamada.
        /// </summary>
        Task<OperacionResultado<(
            IEnumerable<CamareroDTO> Camareros,
            IEnumerable<GrupoDTO> Grupos,
            IEnumerable<ProductoDTO> Productos,
            IEnumerable<MesaDTO> Mesas,
            IEnumerable<ClienteDTO> Clientes,
            IEnumerable<AgrupacionMenuModel> AgrupacionesMenu,
            IEnumerable<ParametroDTO> Parametros,
            (
                IEnumerable<TarjetaDTO> Tarjetas,
                IEnumerable<SalonDTO> Salones,
                IEnumerable<ImpuestoModel> Impuestos,
                CabeceraPieFacturaDTO CabeceraPie
            )
        )>> CargarDatosInicialesAsync(LocalyTpvDTO localytpv);
    }
}
