using System;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;

namespace PrivoLor.Services
{
    /// <summary>
    /// Logs and shows a warning when the RSSI is at or below the threshold, at most once every 30
    /// seconds per instance.
    /// </summary>
    public class WifiAlertService
    {
        private readonly IWifiInfoService _wifiInfo;
        private readonly IEstadoGlobalService _estadoGlobal;
        private readonly ILogger<WifiAlertService> _logger;

        // 🔧 Umbral RSSI: por encima (menos negativo) de este valor se considera OK
        // Ejemplos:
        //   -70 dBm  -> Buena
        //   -76 dBm  -> Usable
        //   -80 dBm  -> Mala
        //   -85 dBm  -> Muy mala
        private const int RSSI_UMBRAL_MALO = -75;

        // Para no repetir el aviso todo el rato
        private DateTime _ultimoAviso = DateTime.MinValue;
        /// <summary>
        /// The cooldown is measured with DateTime.Now, so a change to the clock can shorten it or
        /// lengthen it.
        /// </summary>
        private readonly TimeSpan _cooldown = TimeSpan.FromSeconds(30);

        public WifiAlertService(
            IWifiInfoService wifiInfoService,
            IEstadoGlobalService estadoGlobalService,
            ILogger<WifiAlertService> logger)
        {
            _wifiInfo = wifiInfoService;
            _estadoGlobal = estadoGlobalService;
            _logger = logger;
        }

        /// <summary>
        /// Comprueba la señal WiFi y, si es muy débil, muestra un aviso global.
        /// Llamalo en puntos estratégicos (apertura de mesa, cobro, etc.).
        /// </summary>
        public void AvisarSiSenalMala(string origen = "")
        {
            try
            {
                // Both a missing reading and a missing RSSI exit quietly and leave the cooldown
                // unchanged, so the next valid weak reading warns straight away.
                var info = _wifiInfo.GetCurrentInfo();
                if (info == null)
                {
                    _logger.LogDebug("📶(WifiAlert) Sin datos WiFi (info == null). Origen:{Origen}", origen);
                    return;
                }

                // This check is required because comparing a null int? to the threshold gives
                // false, which would fall through to a warning.
                if (info.Rssi == null)
                {
                    _logger.LogDebug("📶(WifiAlert) RSSI no disponible. Origen:{Origen}", origen);
                    return;
                }

                // Si la señal es más fuerte que el umbral (ej: -60 > -75), no molestamos
                if (info.Rssi > RSSI_UMBRAL_MALO)
                    return;

               
                // Evitar spamearse con avisos continuos
                if ((DateTime.Now - _ultimoAviso) < _cooldown)
                    return;

                // The timestamp is set before the UI is notified, so a notification that fails
                // still starts the cooldown.
                _ultimoAviso = DateTime.Now;

                _logger.LogWarning(
                    "📶(Wifi_Debil) Origen:{Origen} RSSI:{Rssi}dBm Señal:{Signal}% SSID:{Ssid} BSSID:{Bssid} IP:{Ip} Link:{Link}Mbps Freq:{Freq}MHz",
                    string.IsNullOrWhiteSpace(origen) ? "<sin-origen>" : origen,
                    info.Rssi,
                    info.SignalPercent,
                    info.Ssid ?? "<null>",
                    info.Bssid ?? "<null>",
                    info.IpAddress ?? "<null>",
                    info.LinkSpeedMbps,
                    info.FrequencyMHz);

                // ⚠️ Aviso visual al camarero
                var mensaje = $"⚠️ Señal WiFi débil ({info.Rssi} dBm). Puede que la aplicación trabaje mas lenta.";

                // Usamos BeginInvokeOnMainThread para no romper nada si está en background
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // This runs later on the UI thread, so an exception here is not caught by the
                    // surrounding try.
                    _estadoGlobal.Notificar(mensaje, "error");
                });
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so callers are never interrupted by this
                // check.
                _logger.LogError(ex, "❌(WifiAlert_Error) Error al comprobar señal WiFi. Origen:{Origen}", origen);
            }
        }
    }
}
