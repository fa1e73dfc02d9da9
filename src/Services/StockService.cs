/*
 * Queries available stock and returns stock for a product code through the backend's stock routes,
 * using the injected HttpClient. Each outcome is reported as an OperacionResultado.
 */
using Maitre7.Shared.Models.DTOs;
using System.Net.Http.Json;

namespace PrivoLor.Services;

public class StockService : IStockService
{
    private readonly HttpClient _httpClient;

    public StockService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<OperacionResultado<int>> ObtenerStockDisponible(double codigoProducto)
    {
        var response = await _httpClient.GetAsync($"stock/obtener-stock-disponible/{codigoProducto}");
        if (!response.IsSuccessStatusCode)
            return OperacionResultado<int>.Fail();
        // The body is read as a bare JSON integer, so a non-numeric body throws instead of
        // returning a failure.
        var stock = await response.Content.ReadFromJsonAsync<int>();
        return OperacionResultado<int>.Ok(stock);
    }

    public async Task<OperacionResultado> DevolverStock(double codigoProducto)
    {
        // Sends an empty POST with the product code in the path, and only the status code decides
        // the result.
        var response = await _httpClient.PostAsync($"stock/devolver-stock/{codigoProducto}", null);
        return response.IsSuccessStatusCode ? OperacionResultado.Ok() : OperacionResultado.Fail();
    }
}
