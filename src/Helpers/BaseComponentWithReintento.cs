/*
 * Wraps server calls from Blazor components in retry loops that only return once an operation
 * succeeds: CargarConReintento yields the loaded value and EjecutarConReintento yields true. Each
 * failed attempt, whether an unsuccessful OperacionResultado or a thrown exception, is logged with
 * the calling member, the operation name and the attempt count. The loop then waits on the
 * registered retry dialog, or on a one-second delay, before it tries again. Exceptions are turned
 * into short user messages by type and message text, while server error messages are shown
 * unchanged.
 */
using System.Runtime.CompilerServices;
using Maitre7.Shared.Models.DTOs;
using PrivoLor.Components.Layout;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace PrivoLor.Helpers
{
    public abstract class BaseComponentWithReintento : ComponentBase
    {
        /// <summary>
        /// The logger category is the base type, so log entries from every derived component share
        /// one category; the Caller field is what tells them apart.
        /// </summary>
        [Inject] protected ILogger<BaseComponentWithReintento> Logger { get; set; } = default!;

        protected DialogReintento? DialogReintentoRef { get; set; }

        /// <summary>
        /// Until a dialog instance is registered here, failures are only logged and the retry loops
        /// call the operation again after a one-second pause.
        /// </summary>
        public void EstablecerDialogReintento(DialogReintento instancia)
        {
            DialogReintentoRef = instancia;
        }

        /// <summary>
        /// Both retry loops await this task, so when it completes decides when the next attempt
        /// starts.
        /// </summary>
        private Task MostrarDialogoReintentoAsync(string mensaje)
        {
            // With no dialog registered there is nothing to await, so the calling loop pauses a
            // second before it retries.
            if (DialogReintentoRef is null)
                return Task.Delay(1000);

            // A null or blank message falls back to the generic text, which covers results whose
            // MensajeError is null.
            var texto = string.IsNullOrWhiteSpace(mensaje)
                ? "⚠️ Error inesperado de conexión."
                : mensaje;

            // InvokeAsync runs MostrarAsync through the component's dispatcher, and the loop
            // resumes once the dialog's task completes.
            return InvokeAsync(() => DialogReintentoRef.MostrarAsync(texto));
        }

        /// <summary>
        /// Traduce mensajes técnicos genéricos de SDL/.NET en mensajes comprensibles para el usuario del TPV.
        /// Los mensajes semánticos que ya vienen del servidor (por ejemplo, OperacionResultado con MensajeError)
        /// se pasan tal cual a la UI.
        /// </summary>
        private string TraducirExcepcion(Exception ex)
        {
            var mensajePrincipal = ex.Message ?? string.Empty;
            var mensajeInterno = ex.InnerException?.Message ?? string.Empty;
            // Joining the outer and inner messages lets one substring search cover both. For
            // example, a wrapper exception whose inner message contains "Connection refused"
            // matches the refused branch.
            var combinado = $"{mensajePrincipal} {mensajeInterno}".Trim();

            var tipoActual = ex.GetType().FullName;
            var tipoInterior = ex.InnerException?.GetType().FullName;

            Logger.LogWarning(
                "🌐(API_Exception_Debug) Tipo:{Tipo} Inner:{Inner} Msg:{Msg}",
                tipoActual,
                tipoInterior,
                combinado);

            // Timeouts / sin respuesta del servidor
            if (ex is TaskCanceledException ||
                ex is OperationCanceledException ||
                ex.InnerException is TaskCanceledException ||
                ex.InnerException is TimeoutException ||
                combinado.Contains("Timeout", StringComparison.OrdinalIgnoreCase) ||
                combinado.Contains("canceled due to the configured HttpClient.Timeout", StringComparison.OrdinalIgnoreCase))
            {
                // This check runs first, so any cancellation or timeout reports lost connection
                // even if its text also mentions host or refusal wording.
                return "⏳ No hay conexión con el servidor. Compruebe la WiFi o la red del TPV.";
            }

            // Problemas de DNS / nombre de host
            if (combinado.Contains("NameResolutionFailure", StringComparison.OrdinalIgnoreCase) ||
                combinado.Contains("No such host is known", StringComparison.OrdinalIgnoreCase) ||
                combinado.Contains("Unable to resolve host", StringComparison.OrdinalIgnoreCase))
            {
                return "❌ No se puede conectar al servidor. Revise la IP o el nombre del servidor.";
            }

            // Servidor apagado / rechazo de conexión
            if (combinado.Contains("Connection refused", StringComparison.OrdinalIgnoreCase) ||
                combinado.Contains("ECONNREFUSED", StringComparison.OrdinalIgnoreCase))
            {
                return "❌ El servidor está encendido pero rechaza la conexión.";
            }

            // Resto de errores técnicos
            return "⚠️ Error inesperado de conexión.";
        }

        /// <summary>
        /// A result counts as loaded only when Success is true and Valor is non-null, so a
        /// successful result with a null value is logged and retried like an error. The loop's only
        /// exit is the return of a value. The compiler fills caller with the invoking member name,
        /// and logs show "(auto)" when operacionNombre is omitted.
        /// </summary>
        protected async Task<T> CargarConReintento<T>(
            Func<Task<OperacionResultado<T>>> operacion,
            string? operacionNombre = null,
            [CallerMemberName] string caller = "")
        {
            var intentos = 0;

            while (true)
            {
                // The first attempt is numbered 1; the counter appears only in the logs.
                intentos++;

                try
                {
                    var resultado = await operacion();
                    if (resultado.Success && resultado.Valor is not null)
                        return resultado.Valor!;

                    Logger.LogWarning(
                        "⚠️(API_Error) Caller:{Caller} Operacion:{Operacion} Tipo:{Tipo} Intento:{Intentos} Msg:'{Msg}'",
                        caller,
                        operacionNombre ?? "(auto)",
                        typeof(T).Name,
                        intentos,
                        resultado.MensajeError ?? "Error desconocido");

                    await MostrarDialogoReintentoAsync(resultado.MensajeError!);
                }
                catch (Exception ex)
                {
                    // The translated message goes both into the log and to the dialog. The
                    // exception itself is logged but never rethrown.
                    var mensajeAmigable = TraducirExcepcion(ex);

                    Logger.LogError(
                        ex,
                        "❌(API_Exception) Caller:{Caller} Operacion:{Operacion} Tipo:{Tipo} Intento:{Intentos} Error:{Msg}",
                        caller,
                        operacionNombre ?? "(auto)",
                        typeof(T).Name,
                        intentos,
                        mensajeAmigable);

                    // The retry pauses while the dialog is awaited (a second with no dialog); the
                    // next attempt starts once it completes.
                    await MostrarDialogoReintentoAsync(mensajeAmigable);
                }
            }
        }

        /// <summary>
        /// Same loop as CargarConReintento for operations with no value. Only Success is checked,
        /// and the only return is true.
        /// </summary>
        protected async Task<bool> EjecutarConReintento(
            Func<Task<OperacionResultado>> operacion,
            string? operacionNombre = null,
            [CallerMemberName] string caller = "")
        {
            var intentos = 0;

            while (true)
            {
                intentos++;

                try
                {
                    var resultado = await operacion();

                    if (resultado.Success)
                        return true;

                    Logger.LogWarning(
                        "⚠️(API_Error) Caller:{Caller} Operacion:{Operacion} Tipo:void Intento:{Intentos} Msg:'{Msg}'",
                        caller,
                        operacionNombre ?? "(auto)",
                        intentos,
                        resultado.MensajeError ?? "Error desconocido");

                    await MostrarDialogoReintentoAsync(resultado.MensajeError!);
                }
                catch (Exception ex)
                {
                    var mensajeAmigable = TraducirExcepcion(ex);

                    Logger.LogError(
                        ex,
                        "❌(API_Exception) Caller:{Caller} Operacion:{Operacion} Tipo:void Intento:{Intentos} Error:{Msg}",
                        caller,
                        operacionNombre ?? "(auto)",
                        intentos,
                        mensajeAmigable);

                    await MostrarDialogoReintentoAsync(mensajeAmigable);
                }
            }
        }
    }
}
