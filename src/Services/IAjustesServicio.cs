/*
 * Saves two settings, the kitchen print string and the font size, and each method reports success
 * as a bool.
 */
using Maitre7.Shared.Models.DTOs;

namespace PrivoLor.Services
{
    public interface IAjustesServicio
    {
        Task<bool> ActualizarCadenaImpresionCocinaAsync(ActualizarImpresionCocinaRequestDTO dto);
        Task<bool> ActualizarTamanoLetraAsync(ActualizarTamanoLetraRequestDTO dto);
    }
}
