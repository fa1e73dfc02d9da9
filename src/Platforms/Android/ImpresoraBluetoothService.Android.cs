/*
 * Prints plain text to a bonded Bluetooth device chosen by its display name, by resolving that
 * name to a MAC address and delegating to the MAC-based overload with CP437, cutting enabled and
 * three trailing feeds.
 */
using Android.Bluetooth;
using Java.Util;
using System.Linq;
using System.Threading.Tasks;
using PrivoLor.Services;

namespace PrivoLor.Platforms.Android
{
    public partial class ImpresoraBluetoothService : IImpresoraBluetoothService
    {
        /// <summary>
        /// Service UUID shared with the partial class's socket connection helper.
        /// </summary>
        static readonly UUID SPP_UUID = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

        /// <summary>Imprime texto plano vía Bluetooth SPP en Android (RFCOMM SPP).</summary>
        public async Task<bool> ImprimirFacturaESC_POSAsync(string textoPlano, string nombreImpresora = "Bluetooth Printer")
        {
            var adapter = BluetoothAdapter.DefaultAdapter;
            // Returns false when there is no adapter, no bonded devices or no device named exactly
            // nombreImpresora; with several matches the first is used.
            var device = adapter?.BondedDevices?.FirstOrDefault(d => d.Name == nombreImpresora);
            if (device == null)
                return false;

            return await ImprimirFacturaESC_POSAsync(textoPlano, device.Address, "CP437", true, 3);
        }
    }
}
