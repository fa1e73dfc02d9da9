/*
 * Supplies an identifier for the current device as a string, asynchronously.
 */
using System.Threading.Tasks;

namespace PrivoLor.Services
{
    public interface IIdentificadorDispositivoService
    {
        Task<string> ObtenerIdentificadorAsync();
    }
}
