/*
 * Sends settings changes to a backend over HTTP, posting each request DTO as JSON to a relative
 * endpoint and reducing the outcome to a boolean.
 */
using System.Net.Http.Json;
using Maitre7.Shared.Models.DTOs;

namespace PrivoLor.Services
{
    public class AjustesServicio : IAjustesServicio
    {
        private readonly HttpClient _httpClient;

        public AjustesServicio(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<bool> ActualizarCadenaImpresionCocinaAsync(ActualizarImpresionCocinaRequestDTO dto)
        {
            try
            {
                // The path resolves against the injected client's BaseAddress; without one the
                // call throws, and the catch returns false.
                var response = await _httpClient.PostAsJsonAsync("api/ajustes/actualizar-configuracion-cocina", dto);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                // Any exception, such as a network failure, is logged and turned into false, the
                // same result as a non-success status.
                Console.WriteLine($"Error al actualizar la cadena de impresión de cocina: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> ActualizarTamanoLetraAsync(ActualizarTamanoLetraRequestDTO dto)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/ajustes/actualizar-tamano-letra", dto);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error al actualizar el tamaño de letra: {ex.Message}");
                return false;
            }
        }
    }
}
