using Android.Bluetooth;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PrivoLor.Platforms.Android;
using AndroidX.Core.Content;
using Permission = Android.Content.PM.Permission;
using Microsoft.Maui.ApplicationModel;

namespace PrivoLor.Platforms.Android
{
    public partial class ImpresoraBluetoothService
    {
        /// <summary>
        /// Imprime texto plano en impresora TÉRMICA 80mm vía Bluetooth SPP (Android).
        /// </summary>
        public async Task<bool> ImprimirFacturaESC_POSAsync(
            string textoPlano,
            string macImpresora,
            string codepage = "CP437",     // si tu TPV/impresora usa otra página de códigos (p.ej. "CP850"), cámbiala
            bool cortar = true,              // no lo usamos (sería ESC/POS); lo dejamos por compatibilidad
            int feedsFinales = 3)            // líneas en blanco al final (útiles para que no se corte)
        {
            // Any failure, including a missing activity, an encoding error or a write error, is
            // reported as false rather than thrown.
            try
            {
                var activity = Platform.CurrentActivity ?? throw new Exception("No se pudo obtener la actividad actual.");

                // The request already returns true when permission is held; the check after it
                // confirms BluetoothConnect specifically.
                if (!await BluetoothPermissionHelper.SolicitarPermisosBluetoothAsync(activity))
                    return false;

                if (!BluetoothPermissionHelper.TienePermisosBluetooth(activity))
                    return false;
                var adapter = BluetoothAdapter.DefaultAdapter;
                if (adapter == null || !adapter.IsEnabled) return false;

                var device = adapter.BondedDevices?.FirstOrDefault(d => d.Address == macImpresora);
                if (device == null) return false;

                // Discovery is cancelled first, because a discovery in progress slows or breaks
                // RFCOMM connections.
                if (adapter.IsDiscovering)
                    adapter.CancelDiscovery();

                // The timeout argument is passed but not used by TryConnectAsync, so a printer
                // that doesn't answer waits for the platform's own connect timeout.
                using var socket = await TryConnectAsync(device, 8000);
                if (socket == null)
                    return false;

                using var stream = socket.OutputStream;

                // Prepara bytes en code page indicada (CP437/CP850/etc.)
                var data = BuildPlainTextPayload(textoPlano, codepage, feedsFinales);

                await stream.WriteAsync(data, 0, data.Length);
                await stream.FlushAsync();

                // dar tiempo a la impresora a terminar
                await Task.Delay(300);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Impresión de prueba (sin cortar, pero deja líneas en blanco).
        /// </summary>
        public async Task<bool> ProbarAsync(string macImpresora, string codepage = "CP437")
        {
            // The text ends with four CRLFs, and four more feeds are added when the payload is
            // built.
            string t = "   *** PRUEBA IMPRESORA ***\r\n" +
                       "Maître Serie 7 Tablet (texto plano)\r\n" +
                       "------------------------------\r\n" +
                       DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n\r\n\r\n\r\n";
            return await ImprimirFacturaESC_POSAsync(t, macImpresora, codepage, cortar: false, feedsFinales: 4);
        }

        public Task<List<(string Nombre, string Mac)>> ObtenerImpresorasBluetoothAsync()
        {
            var lista = new List<(string, string)>();
            var adapter = BluetoothAdapter.DefaultAdapter;
            if (adapter != null && adapter.IsEnabled)
            {
                try
                {
                    foreach (var d in adapter.BondedDevices)
                        lista.Add((d.Name ?? "Desconocida", d.Address));
                }
                catch (Java.Lang.SecurityException)
                {
                    // A missing Bluetooth permission is turned into a generic Exception with this
                    // fixed message, which callers can match.
                    throw new Exception("PermisosBluetoothNoConcedidos");
                }
            }
            return Task.FromResult(lista);
        }

        // Intenta conexión segura y luego insegura
        static async Task<BluetoothSocket?> TryConnectAsync(BluetoothDevice device, int timeoutMs = 8000)
        {
            BluetoothSocket? sock = null;
            // Segura
            try
            {
                // The authenticated socket is tried first; if it fails for any reason, it is
                // closed and the insecure one is tried.
                sock = device.CreateRfcommSocketToServiceRecord(SPP_UUID);
                await sock.ConnectAsync(); // <- sin CancellationTokenSource
                return sock;
            }
            catch { sock?.Dispose(); /* intenta insegura */ }

            // Insegura
            try
            {
                sock = device.CreateInsecureRfcommSocketToServiceRecord(SPP_UUID);
                await sock.ConnectAsync();
                return sock;
            }
            catch (Exception)
            {
                sock?.Dispose();
                return null;
            }
        }

        /// <summary>Convierte texto a bytes CP437/CP850/etc., normaliza saltos y añade feeds.</summary>
        static byte[] BuildPlainTextPayload(string texto, string codepage, int feedsFinales)
        {
            if (texto == null) texto = string.Empty;

            // Normaliza a CRLF (muchas térmicas se llevan bien con \r\n; si la tuya solo usa \n, cambia aquí).
            var normalizado = texto.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");

            // Accented letters are changed to plain ASCII, so output stays readable whatever the
            // printer's code page.
            normalizado = ReemplazarCaracteresEspeciales(normalizado);

            // Feeds finales (entre 0 y 10)
            feedsFinales = Math.Max(0, Math.Min(10, feedsFinales));
            for (int i = 0; i < feedsFinales; i++)
                normalizado += "\r\n";

            // On .NET, code pages such as CP437 need a registered CodePagesEncodingProvider, and
            // an unknown name throws here.
            var encoding = Encoding.GetEncoding(codepage.ToUpperInvariant());
            return encoding.GetBytes(normalizado);
        }

        private static string ReemplazarCaracteresEspeciales(string texto)
        {
            // The table is built on every call. Characters not listed pass through unchanged, and
            // the euro sign becomes 'E'.
            var sustituciones = new Dictionary<char, char>
            {
                ['á'] = 'a',
                ['à'] = 'a',
                ['ä'] = 'a',
                ['â'] = 'a',
                ['Á'] = 'A',
                ['À'] = 'A',
                ['Ä'] = 'A',
                ['Â'] = 'A',
                ['é'] = 'e',
                ['è'] = 'e',
                ['ë'] = 'e',
                ['ê'] = 'e',
                ['É'] = 'E',
                ['È'] = 'E',
                ['Ë'] = 'E',
                ['Ê'] = 'E',
                ['í'] = 'i',
                ['ï'] = 'i',
                ['î'] = 'i',
                ['Í'] = 'I',
                ['Ï'] = 'I',
                ['Î'] = 'I',
                ['ó'] = 'o',
                ['ö'] = 'o',
                ['ô'] = 'o',
                ['ò'] = 'o',
                ['Ó'] = 'O',
                ['Ö'] = 'O',
                ['Ô'] = 'O',
                ['Ò'] = 'O',
                ['ú'] = 'u',
                ['ü'] = 'u',
                ['û'] = 'u',
                ['ù'] = 'u',
                ['Ú'] = 'U',
                ['Ü'] = 'U',
                ['Û'] = 'U',
                ['Ù'] = 'U',
                ['ñ'] = 'n',
                ['Ñ'] = 'N',
                ['ç'] = 'c',
                ['Ç'] = 'C',
                ['€'] = 'E',

            };

            var sb = new StringBuilder(texto.Length);
            foreach (var c in texto)
            {
                char nuevo;
                if (sustituciones.TryGetValue(c, out nuevo))
                    sb.Append(nuevo);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
