/*
 * Implements the Wi-Fi info service with fixed readings instead of querying the device, logging
 * each snapshot before returning it.
 */
using Microsoft.Extensions.Logging;

namespace PrivoLor.Services
{
    public class FakeWifiInfoService : IWifiInfoService
    {
        private readonly ILogger<FakeWifiInfoService> _logger;

        public FakeWifiInfoService(ILogger<FakeWifiInfoService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Each call builds a new snapshot, and only Timestamp differs between calls, taken from
        /// local time.
        /// </summary>
        public WifiInfoSnapshot GetCurrentInfo()
        {
            // 👇 Datos FAKE pero con pinta de WiFi real
            var info = new WifiInfoSnapshot
            {
                Rssi = -85,             // dBm (más bajo = peor)
                SignalPercent = 10,     // 0–100 (barritas)
                LinkSpeedMbps = 6,      // velocidad lenta
                FrequencyMHz = 2412,    // canal de 2.4GHz típico
                Ssid = "WIFI_FAKE",
                Bssid = "00:11:22:33:44:55",
                IpAddress = "192.168.1.50",
                Timestamp = DateTime.Now
            };

            // The named placeholders become structured log fields, filled in order from the four
            // values that follow.
            _logger.LogInformation("📶(WifiInfo_FAKE) RSSI:{Rssi}dBm Signal:{Signal}% SSID:{Ssid} IP:{Ip}",
                info.Rssi, info.SignalPercent, info.Ssid, info.IpAddress);

            return info;
        }

    }
}
