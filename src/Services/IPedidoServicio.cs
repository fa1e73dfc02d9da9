/*
 * Declares asynchronous order operations that callers await. Most return an OperacionResultado,
 * and several of those carry a List<PedidoDTO>; BorrarDescuentoAsync returns a plain bool instead.
 * Most calls take a LocalyTpvDTO, while the others identify the target by int table and store
 * numbers.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;

namespace PrivoLor.Services;

public interface IPedidoServicio
{
    /// <summary>
    /// The order is a whole list of PedidoDTO items, sent along with a short comensales count.
    /// </summary>
    Task<OperacionResultado> EnviarPedidoAsync(List<PedidoDTO> pedido, string agrupaoNo, LocalyTpvDTO localyTpv, short comensales);
    Task<OperacionResultado<List<PedidoDTO>>> ObtenerPedidosPorMesaAsync(int nrMesa, int nrTienda);
    Task<bool> BorrarDescuentoAsync(int nrMesa, LocalyTpvDTO localyTpv);
    Task<OperacionResultado> ActualizarClienteEnMesaAsync(int nrMesa, double codCliente);
    Task<OperacionResultado> InsertarDevolucionAsync(PedidoDTO pedido, LocalyTpvDTO localyTpv);
    Task<OperacionResultado<List<PedidoDTO>>> RepetirUltimoPedidoAsync(int nrMesa, LocalyTpvDTO localyTpv);
    Task<OperacionResultado<List<PedidoDTO>>> AnularUltimoPedidoAsync(int nrMesa, LocalyTpvDTO localyTpv);
    Task<OperacionResultado<List<PedidoDTO>>> ImportarPedidosDesdeClavePYCAsync(int nrMesa, int nrTienda, int camarero);
    Task<OperacionResultado<List<PedidoDTO>>> ObtenerProductosElaboradosAsync(LocalyTpvDTO localyTpv);
    Task<OperacionResultado> FinalizarProductosElaboradosAsync(LocalyTpvDTO localyTpv);
}
