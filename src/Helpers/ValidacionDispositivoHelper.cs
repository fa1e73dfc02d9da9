using Android.OS;
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;

namespace PrivoLor.Helpers
{
    public static class ValidacionDispositivoHelper
    {
        /// <summary>
        /// A "Connection failure" message is returned to the caller; any other rejection shows the
        /// message, waits 5 seconds and then ends the process.
        /// </summary>
        public static async Task<OperacionResultado<bool>> ValidarSesionActivaConResultadoAsync(
            IIdentificadorDispositivoService identificadorService,
            IInicioService inicioService,
            LocalyTpvDTO localytpv,
            IEstadoGlobalService estadoGlobalService)
        {
            try
            {
                // Asignar identificador actual al dispositivo
                localytpv.Identificador = await identificadorService.ObtenerIdentificadorAsync();

                var resultado = await inicioService.ValidarIdentificadorDispositivoAsync(localytpv);

                if (!resultado.Success)
                {
                    var mensaje = resultado.MensajeError ?? string.Empty;

                    // ✅ Caso "fallo de conexión": propagamos el error al caller
                    if (mensaje.Contains("Connection failure", StringComparison.OrdinalIgnoreCase))
                    {
                        return OperacionResultado<bool>.Fail(mensaje);
                    }

                    // ✅ Resto de errores de validación: se notifica y se cierra la app
                    estadoGlobalService.Notificar(mensaje, "error");
                    // The wait keeps the notification on screen long enough to read before the
                    // process is killed.
                    await Task.Delay(5000);
                    CerrarApp();

                    // El caller verá Success == false y sabrá que no debe continuar
                    return OperacionResultado<bool>.Fail("Sesión no válida");
                }

                // Validación correcta
                return OperacionResultado<bool>.Ok(true);
            }
            catch (Exception ex)
            {
                // Exceptions are never rethrown and never close the app; they are treated like a
                // connection failure.
                return OperacionResultado<bool>.Fail("Error inesperado: " + ex.Message);
            }
        }

        private static void CerrarApp()
        {
            Process.KillProcess(Process.MyPid());
        }
    }
}
