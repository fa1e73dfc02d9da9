/*
 * Wraps the backend's order routes under api/pedido. Each method sends one request through the
 * injected HttpClient and turns the response into an OperacionResultado, or into a bool for
 * BorrarDescuentoAsync, which callers then branch on. Route values go into the path or query
 * string, and JSON bodies carry either order DTOs or the LocalyTpvDTO. Some methods catch
 * exceptions and return failures with a message. The others let network or JSON-parsing exceptions
 * reach the caller.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace PrivoLor.Services;

public class PedidoServicio : IPedidoServicio
{
    /// <summary>
    /// Shared by every method and used with relative paths, so the client needs a base address
    /// configured where it is created.
    /// </summary>
    private readonly HttpClient _httpClient;
    public PedidoServicio(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<OperacionResultado> EnviarPedidoAsync(List<PedidoDTO> pedido, string agrupaoNo, LocalyTpvDTO localyTpv, short comensales)
    {
        // The order lines go as the JSON body, while the group, series, table and diner count are
        // path segments. Only the status code is checked, and any response body is ignored.
        var response = await _httpClient.PostAsJsonAsync<List<PedidoDTO>>($"api/pedido/insertar/{agrupaoNo}/{localyTpv.Serie}/{localyTpv.Mesa}/{comensales}", pedido);
        return response.IsSuccessStatusCode ? OperacionResultado.Ok() : OperacionResultado.Fail();   
    }
    public async Task<OperacionResultado<List<PedidoDTO>>> ObtenerPedidosPorMesaAsync(int nrMesa, int nrTienda)
    {
        var response = await _httpClient.GetAsync($"api/pedido/cargar-pedido-por-mesa/{nrTienda}/{nrMesa}");
        // The failure message is just the numeric status, for example "404" for Not Found.
        if (!response.IsSuccessStatusCode)
            return OperacionResultado<List<PedidoDTO>>.Fail(((int)response.StatusCode).ToString());
        // A JSON null body passes through here as a null list, whereas AnularUltimoPedidoAsync and
        // ImportarPedidosDesdeClavePYCAsync substitute an empty list.
        var pedidos = await response.Content.ReadFromJsonAsync<List<PedidoDTO>>();
        return OperacionResultado<List<PedidoDTO>>.Ok(pedidos);
    }

    public async Task<OperacionResultado> ActualizarClienteEnMesaAsync(int nrMesa, double codCliente)
    {
        try
        {
            // No body is sent, because both the table and the customer code travel in the path.
            var response = await _httpClient.PostAsync($"api/pedido/mesa/{nrMesa}/cliente/{codCliente}", null);
            return response.IsSuccessStatusCode ? OperacionResultado.Ok() : OperacionResultado.Fail($"Error del servidor: {response.StatusCode}");
        }
        catch (HttpRequestException)
        {
            return OperacionResultado.Fail("No se pudo conectar con el servidor.");
        }
        catch (TaskCanceledException ex) when (!ex.CancellationToken.IsCancellationRequested)
        {
            return OperacionResultado.Fail("El servidor tardó demasiado en responder.");
        }
        catch (Exception ex)
        {
            // Any remaining exception becomes a failure that carries its message, so the method
            // returns a result instead of throwing.
            return OperacionResultado.Fail($"Error inesperado: {ex.Message}");
        }
    }
    /// <summary>
    /// Returns a bare bool, so a server rejection and a thrown exception both look like false to
    /// the caller. Only the console log tells them apart.
    /// </summary>
    public async Task<bool> BorrarDescuentoAsync(int nrMesa, LocalyTpvDTO localyTpv)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync(
            $"api/pedido/mesa/{nrMesa}/borrar-descuento",
            localyTpv
            );

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Error al borrar el descuento de la mesa {nrMesa}: {ex.Message}");
            return false;
        }
    }
    public async Task<OperacionResultado> InsertarDevolucionAsync(PedidoDTO pedido, LocalyTpvDTO localyTpv)
    {
        var response = await _httpClient.PostAsJsonAsync($"api/pedido/insertar-devolucion", pedido);
        // Succeeds or fails on the status code alone, and a failure carries no message.
        return response.IsSuccessStatusCode ? OperacionResultado.Ok() : OperacionResultado.Fail();
    }
    public async Task<OperacionResultado<List<PedidoDTO>>> RepetirUltimoPedidoAsync(int nrMesa, LocalyTpvDTO localyTpv)
    {
        // The table goes in the path and the terminal data in the body. The server answers with
        // the lines it re-created, which are returned to the caller.
        var response = await _httpClient.PostAsJsonAsync($"api/pedido/repetir-ultimo-pedido/{nrMesa}", localyTpv);
        if (!response.IsSuccessStatusCode)
            return OperacionResultado<List<PedidoDTO>>.Fail();
        var pedidos = await response.Content.ReadFromJsonAsync<List<PedidoDTO>>();
        return OperacionResultado<List<PedidoDTO>>.Ok(pedidos);
    }
    public async Task<OperacionResultado<List<PedidoDTO>>> AnularUltimoPedidoAsync(int nrMesa, LocalyTpvDTO localyTpv)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync(
                $"api/pedido/mesa/{nrMesa}/anular-ultimo-pedido",
                localyTpv
            );

            if (!response.IsSuccessStatusCode)
            {
                return OperacionResultado<List<PedidoDTO>>.Fail("Error al anular el último pedido");
            }

            var pedidos = await response.Content.ReadFromJsonAsync<List<PedidoDTO>>();
            // A null body is replaced by an empty list, so callers can iterate the result without
            // a null check.
            return OperacionResultado<List<PedidoDTO>>.Ok(pedidos ?? new List<PedidoDTO>());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Error en AnularUltimoPedido: {ex.Message}");
            return OperacionResultado<List<PedidoDTO>>.Fail(ex.Message);
        }
    }
    public async Task<OperacionResultado<List<PedidoDTO>>> ImportarPedidosDesdeClavePYCAsync(int nrMesa, int nrTienda, int camarero)
    {
        try
        {
            // All three values go in the query string, and the POST has empty content.
            var response = await _httpClient.PostAsync(
                $"api/pedido/importar-pedidos-desde-clavepyc?mesaOrigen={nrMesa}&nrTienda={nrTienda}&camarero={camarero}",
                null // Sin body
            );

            if (!response.IsSuccessStatusCode)
            {
                return OperacionResultado<List<PedidoDTO>>.Fail("Error al importar los pedidos");
            }

            var pedidos = await response.Content.ReadFromJsonAsync<List<PedidoDTO>>();
            return OperacionResultado<List<PedidoDTO>>.Ok(pedidos ?? new List<PedidoDTO>());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Error en AnularUltimoPedido: {ex.Message}");
            return OperacionResultado<List<PedidoDTO>>.Fail(ex.Message);
        }
    }

    public async Task<OperacionResultado<List<PedidoDTO>>> ObtenerProductosElaboradosAsync(LocalyTpvDTO localyTpv)
    {
        // Takes the store and table from the DTO rather than from separate arguments, unlike
        // ObtenerPedidosPorMesaAsync.
        var response = await _httpClient.GetAsync($"api/pedido/elaborados/{localyTpv.Tienda}/{localyTpv.Mesa}");
        if (!response.IsSuccessStatusCode)
            return OperacionResultado<List<PedidoDTO>>.Fail();
        var pedidos = await response.Content.ReadFromJsonAsync<List<PedidoDTO>>();
        return OperacionResultado<List<PedidoDTO>>.Ok(pedidos);
    }
    public async Task<OperacionResultado> FinalizarProductosElaboradosAsync(LocalyTpvDTO localyTpv)
    {
        // Uses a GET on the update route and reports only whether the status was a success.
        var response = await _httpClient.GetAsync($"api/pedido/actualizar-elaborados/{localyTpv.Tienda}/{localyTpv.Mesa}");
        return response.IsSuccessStatusCode ? OperacionResultado.Ok() : OperacionResultado.Fail();
    }

}
