/*
 * Relays table-list commands to whoever subscribes. Each public method raises its matching
 * Func<Task> event and awaits the returned task, so callers only depend on IListaMesasServicio and
 * never on the handlers. If nothing is subscribed, the method completes at once and does nothing.
 */
namespace PrivoLor.Services
{
    public class ListaMesasServicio : IListaMesasServicio
    {
        /// <summary>
        /// Each event is a multicast Func&lt;Task&gt;. With several handlers, Invoke runs all of
        /// them, but only the task returned by the last-added handler is awaited.
        /// </summary>
        public event Func<Task>? OnMostrarMesasOcupadas;
        public event Func<Task>? OnMostrarMesasFacturadas;
        public event Func<Task>? OnMostrarMesasLibres;
        public event Func<Task>? OnMostrarTodasLasMesas;
        public event Func<Task>? OnSumaDeMesas;
        public event Func<Task>? OnMensajeACocina;
        public event Func<Task>? OnImpresoraFactura;
        public event Func<Task>? OnToggleImpresorasCocina;
        public event Func<Task>? OnCambiarCamarero;
        public event Func<Task>? OnFinalizar;

        public async Task MostrarMesasOcupadas()
        {
            // Invoke on a null event yields null, and awaiting null throws. The coalesce to
            // Task.CompletedTask makes an unsubscribed event a no-op.
            await (OnMostrarMesasOcupadas?.Invoke() ?? Task.CompletedTask);
        }

        public async Task MostrarMesasFacturadas()
        {
            await (OnMostrarMesasFacturadas?.Invoke() ?? Task.CompletedTask);
        }

        public async Task MostrarMesasLibres()
        {
            await (OnMostrarMesasLibres?.Invoke() ?? Task.CompletedTask);
        }

        public async Task MostrarTodasLasMesas()
        {
            await (OnMostrarTodasLasMesas?.Invoke() ?? Task.CompletedTask);
        }

        public async Task SumaDeMesas()
        {
            await (OnSumaDeMesas?.Invoke() ?? Task.CompletedTask);
        }

        public async Task MensajeACocina()
        {
            await (OnMensajeACocina?.Invoke() ?? Task.CompletedTask);
        }

        public async Task ImpresoraFactura()
        {
            await (OnImpresoraFactura?.Invoke() ?? Task.CompletedTask);
        }

        public async Task ToggleImpresorasCocina()
        {
            // Same pattern as the other methods; any toggling state lives in the subscriber, not
            // here.
            await (OnToggleImpresorasCocina?.Invoke() ?? Task.CompletedTask);
        }
        public async Task CambiarCamarero()
        {
            await (OnCambiarCamarero?.Invoke() ?? Task.CompletedTask);
        }
        public async Task Finalizar()
        {
            // Any exception thrown by the awaited handler propagates to the caller of Finalizar.
            await (OnFinalizar?.Invoke() ?? Task.CompletedTask);
        }
    }
}
