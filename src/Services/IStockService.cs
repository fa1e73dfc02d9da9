using Maitre7.Shared.Models.DTOs;

namespace PrivoLor.Services;

/// <summary>
/// Servicio para gestionar stock de productos en stock diario.
/// </summary>
public interface IStockService
{
    /// <summary>
    /// Obtiene el stock disponible de un producto en el día actual.
    /// </summary>
    /// <param name="codigoProducto">Código del producto a consultar.</param>
    /// <returns>Stock disponible (cantidad).</returns>
    Task<OperacionResultado<int>> ObtenerStockDisponible(double codigoProducto);

    /// <summary>
    /// Devuelve un producto al stock.
    /// </summary>
    /// <param name="codigoProducto">Código del producto a incrementar.</param>
    Task<OperacionResultado> DevolverStock(double codigoProducto);
}
