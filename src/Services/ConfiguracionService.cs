using Microsoft.Maui.Storage;

namespace PrivoLor.Services
{
    /// <summary>
    /// Keeps the server URL and the timeout in Preferences. The values are read when the service
    /// is made, so the HttpClient built right after it already points at the saved server.
    /// </summary>
    public class ConfiguracionService : IConfiguracionService
    {
        private const string ClaveUrl = "URL_SERVIDOR";
        private const string ClaveTimeout = "TIMEOUT_SERVIDOR";

        public ConfiguracionService() => Leer();

        public string UrlServidor { get; private set; } = "";
        public bool EstaConfigurado => !string.IsNullOrWhiteSpace(UrlServidor);
        public int TimeoutSegundos { get; private set; }

        public Task CargarConfiguracionAsync()
        {
            Leer();
            return Task.CompletedTask;
        }

        public Task GuardarConfiguracionAsync(string nuevaUrl)
        {
            Preferences.Set(ClaveUrl, nuevaUrl);
            UrlServidor = nuevaUrl;
            return Task.CompletedTask;
        }

        public Task GuardarTimeoutAsync(int segundos)
        {
            Preferences.Set(ClaveTimeout, segundos);
            TimeoutSegundos = segundos;
            return Task.CompletedTask;
        }

        private void Leer()
        {
            UrlServidor = Preferences.Get(ClaveUrl, "");
            TimeoutSegundos = Preferences.Get(ClaveTimeout, 15);
        }
    }
}
