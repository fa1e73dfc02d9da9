/*
 * Settings reach callers as read-only properties. Through this interface, they change only via the
 * load method and the two save methods.
 */
namespace PrivoLor.Services
{
    public interface IConfiguracionService
    {
        string UrlServidor { get; }
        bool EstaConfigurado { get; }
        int TimeoutSegundos { get; }

        Task CargarConfiguracionAsync();
        Task GuardarConfiguracionAsync(string nuevaUrl);
        Task GuardarTimeoutAsync(int segundos);
    }
}
