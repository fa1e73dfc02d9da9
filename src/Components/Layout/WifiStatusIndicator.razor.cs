/*
 * Shows how strong the device's Wi-Fi signal is and, when tapped, passes a longer text description
 * to the parent. OnInitializedAsync reads the signal once and then starts a PeriodicTimer with a
 * background loop that reads it again on each tick. Each read stores the snapshot in _lastInfo,
 * maps RSSI to a percentage and then to a level from 0 to 4, sets the tooltip and asks for a
 * re-render. A click builds its text from the last stored snapshot rather than calling the service
 * again, so that text can be up to one interval old.
 */
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace PrivoLor.Components.Layout
{
    /// <summary>
    /// Draws the Wi-Fi signal as a coloured circle whose CSS class is wifi-level-0 to wifi-level-4,
    /// and refreshes it every ten seconds until it is removed from the page.
    /// </summary>
    public class WifiStatusIndicator : ComponentBase, IDisposable
    {
        [Inject] private ILogger<WifiStatusIndicator> Logger { get; set; }
        [Inject] private IWifiInfoService WifiInfo { get; set; } = null!;

        /// <summary>
        /// Holds the most recent snapshot, including a null one, so the click text describes what
        /// the last successful read returned.
        /// </summary>
        private WifiInfoSnapshot? _lastInfo;

        [Parameter]
        public EventCallback<string> OnMostrarInfo { get; set; }

        /// <summary>
        /// The band number is appended to the wifi-level- CSS class. It stays 0 until a read sets
        /// it.
        /// </summary>
        private int Nivel { get; set; } = 0;
        private string Tooltip { get; set; } = "";

        private PeriodicTimer? _timer;
        private readonly TimeSpan _intervaloRefresco = TimeSpan.FromSeconds(10);

        private const string IconoWifi =
            "<svg viewBox=\"0 0 24 24\" class=\"wifi-icon\"><path d=\"M12 18c.83 0 1.5-.67 1.5-1.5S12.83 15 12 15s-1.5.67-1.5 1.5S11.17 18 12 18z\" fill=\"white\"></path>\r\n" +
            "        <path d=\"M4.93 8.93c4.29-4.29 11.24-4.29 15.53 0l-1.41 1.41c-3.51-3.51-9.21-3.51-12.72 0L4.93 8.93z\" fill=\"white\"></path>\r\n" +
            "        <path d=\"M7.76 11.76c2.73-2.73 7.17-2.73 9.9 0l-1.41 1.41c-1.95-1.95-5.12-1.95-7.07 0l-1.42-1.41z\" fill=\"white\"></path></svg>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", $"wifi-circle wifi-level-{Nivel}");
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            builder.AddAttribute(3, "title", Tooltip);
            // The icon is fixed raw markup and does not change with the level. Only the class on
            // the surrounding div does.
            builder.AddMarkupContent(4, IconoWifi);
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // The first read happens before the timer exists, so the indicator shows a level
            // without waiting a full interval.
            await ActualizarNivelAsync();
            _timer = new PeriodicTimer(_intervaloRefresco);
            // The loop runs as a thread-pool task that is not awaited, so initialization finishes
            // at once. Exceptions from a read are caught inside ActualizarNivelAsync.
            _ = Task.Run(LoopAsync);
        }

        private async Task LoopAsync()
        {
            // The null check covers the time before _timer is assigned.
            while (_timer is not null && await _timer.WaitForNextTickAsync())
            {
                await ActualizarNivelAsync();
            }
        }

        private async Task ActualizarNivelAsync()
        {
            try
            {
                var info = WifiInfo.GetCurrentInfo();
                _lastInfo = info; // <<< guardamos snapshot

                // A missing snapshot or a missing RSSI counts as no connection, giving level 0 and
                // the Sin WiFi tooltip.
                if (info is null || info.Rssi is null)
                {
                    Nivel = 0;
                    Tooltip = "Sin WiFi";
                }
                else
                {
                    int percent = ConvertRssiToPercent(info.Rssi.Value);

                    // Example: -60 dBm gives 50%, which reaches the 50 threshold, so the level is
                    // 3. At -72 dBm the result is 18*100/60 = 30%, so the level is 2.
                    if (percent >= 75) Nivel = 4;
                    else if (percent >= 50) Nivel = 3;
                    else if (percent >= 30) Nivel = 2;
                    else if (percent >= 10) Nivel = 1;
                    else Nivel = 0;

                    Tooltip = $"{percent}% ({info.Rssi} dBm)";
                }

                // StateHasChanged goes through InvokeAsync because this method also runs from the
                // background loop, outside the renderer's context.
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the level and tooltip keep their previous
                // values.
                Logger.LogError("❌ Error obteniendo la fuerza del WiFi: {Mensaje}", ex.Message);
            }
        }

        private static int ConvertRssiToPercent(int rssi)
        {
            // The scale is linear from -90 dBm (0%) to -30 dBm (100%) and clamped at both ends.
            // The cast truncates, so -65 dBm gives 25*100/60 = 41.66, which becomes 41.
            if (rssi <= -90) return 0;
            if (rssi >= -30) return 100;
            return (int)((rssi + 90) * 100.0 / 60.0);
        }

        private async Task OnClick()
        {
            var texto = BuildInfoText();
            // With no listener bound, the text is still built, but nothing is shown.
            if (OnMostrarInfo.HasDelegate)
                await OnMostrarInfo.InvokeAsync(texto);
        }

        private string BuildInfoText()
        {
            if (_lastInfo is null || _lastInfo.Rssi is null)
            {
                return "No se ha podido obtener información de la red WiFi.";
            }

            // A SignalPercent supplied by the service takes priority over the value computed from
            // RSSI. This means the text can show a different percentage than the one that chose
            // the circle's colour.
            var info = _lastInfo;

            // Si los datos llevan null en alguna cosa, dejamos al menos lo que haya
            int percent = info.SignalPercent ?? ConvertRssiToPercent(info.Rssi ?? -90);

            // These are the same 75/50/30/10 thresholds as the colour level, so the word matches
            // the circle's band for any given percentage.
            string estado =
                percent >= 75 ? "Excelente 👍" :
                percent >= 50 ? "Buena 🙂" :
                percent >= 30 ? "Regular 😐" :
                percent >= 10 ? "Mala ⚠️" :
                                "Muy mala ❌";

            return
                $"📡 Intensidad: {percent}% ({info.Rssi} dBm)\n" +
                $"⭐ Estado: {estado}\n\n" +
                $"🚀 Velocidad: {info.LinkSpeedMbps} Mbps\n" +
                $"📡 Frecuencia: {info.FrequencyMHz} MHz\n";
        }

        /// <summary>
        /// Disposing the timer ends LoopAsync, so a removed indicator stops reading the Wi-Fi.
        /// </summary>
        public void Dispose() => _timer?.Dispose();

    }
}
