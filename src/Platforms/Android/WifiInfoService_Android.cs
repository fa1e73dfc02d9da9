using Android.Content;
using Android.Net.Wifi;
using PrivoLor.Services;
using Microsoft.Extensions.Logging;

#if ANDROID
namespace PrivoLor.Platforms.Android
{
    public class WifiInfoService_Android : IWifiInfoService
    {
        private readonly ILogger<WifiInfoService_Android> _logger;

        public WifiInfoService_Android(ILogger<WifiInfoService_Android> logger)
        {
            _logger = logger;
        }

        public WifiInfoSnapshot GetCurrentInfo()
        {
            try
            {
                var context = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity
                              ?? Microsoft.Maui.ApplicationModel.Platform.AppContext;
                var wifiManager = (WifiManager?)context.GetSystemService(Context.WifiService);
                if (wifiManager == null)
                {
                    _logger.LogWarning("📶(WifiInfo) WifiManager es null.");
                    return null;
                }

                WifiInfo wifiInfo = wifiManager.ConnectionInfo;
                if (wifiInfo == null)
                {
                    _logger.LogWarning("📶(WifiInfo) wifiInfo es null.");
                    return null;
                }

                // Detectar situación "no hay red WiFi real":
                // - Rssi == 0 (o -127, inválido) y IpAddress == 0.0.0.0
                if ((wifiInfo.Rssi == 0 || wifiInfo.Rssi == -127) && wifiInfo.IpAddress == 0)
                {
                    _logger.LogWarning(
                        "📶(WifiInfo) No parece haber WiFi conectada (NetworkId={NetworkId}, RSSI={Rssi}, IpInt={IpInt}).",
                        wifiInfo.NetworkId, wifiInfo.Rssi, wifiInfo.IpAddress);

                    return null;
                }

                var snapshot = new WifiInfoSnapshot
                {
                    Rssi = wifiInfo.Rssi,
                    SignalPercent = ConvertRssiToPercent(wifiInfo.Rssi),
                    LinkSpeedMbps = wifiInfo.LinkSpeed,
                    FrequencyMHz = wifiInfo.Frequency,

                    Ssid = NormalizeSsid(wifiInfo.SSID),
                    Bssid = wifiInfo.BSSID,
                    IpAddress = FormatIpAddress(wifiInfo.IpAddress),

                    Timestamp = DateTime.Now
                };

                return snapshot;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌(WifiInfo) Error al obtener información WiFi.");
                return null;
            }
        }

        private static int? ConvertRssiToPercent(int rssi)
        {
            if (rssi <= -90) return 0;
            if (rssi >= -30) return 100;

            int val = (int)(((double)(rssi - -90) * 100) / (-30 - -90));
            return Math.Max(0, Math.Min(100, val));
        }

        private static string? NormalizeSsid(string? ssid)
        {
            if (string.IsNullOrWhiteSpace(ssid)) return null;

            ssid = ssid.Trim();
            if (ssid.StartsWith("\"") && ssid.EndsWith("\"") && ssid.Length > 2)
                ssid = ssid.Substring(1, ssid.Length - 2);

            return ssid;
        }

        private static string? FormatIpAddress(int ip)
        {
            if (ip == 0) return null;

            // En Android, IpAddress viene como int con el primer octeto en el byte menos significativo
            var bytes = BitConverter.GetBytes(ip); // [b0,b1,b2,b3]
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);

            var addr = new System.Net.IPAddress(bytes);
            return addr.ToString();
        }
    }
}
#endif
