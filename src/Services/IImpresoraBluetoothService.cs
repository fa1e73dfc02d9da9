/*
 * Sends plain text to Bluetooth printers as ESC/POS, choosing the printer by MAC address or by
 * name. It can also list the printers it finds as name and MAC pairs.
 */
using Maitre7.Shared.Models.DTOs;

namespace PrivoLor.Services
{
    public interface IImpresoraBluetoothService
    {
        Task<bool> ImprimirFacturaESC_POSAsync(string textoPlano, string macImpresora, string codepage = "CP437", bool cortar = true, int feedsFinales = 3);

        Task<bool> ProbarAsync(string macImpresora, string codepage = "CP437");
        // Devuelve lista de (Nombre, Mac)
        Task<List<(string Nombre, string Mac)>> ObtenerImpresorasBluetoothAsync();
        /// <summary>
        /// This overload picks the printer by name and takes no codepage, cut or feed arguments.
        /// </summary>
        Task<bool> ImprimirFacturaESC_POSAsync(string textoPlano, string nombreImpresora);
    }
}
