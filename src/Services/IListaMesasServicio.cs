/*
 * Declares ten asynchronous events, each paired with a trigger method of the same name without the
 * On prefix, so one component can raise an action that other subscribed components handle.
 */
using PrivoLor.Services;

using System.Net.Http.Json;
using System.Threading.Tasks;
using MudBlazor;

namespace PrivoLor.Services
{
    public interface IListaMesasServicio
    {

        /// <summary>
        /// Handlers are Func&lt;Task&gt;, so whoever raises an event can await its subscribers.
        /// </summary>
        event Func<Task> OnMostrarMesasOcupadas;
        event Func<Task> OnMostrarMesasFacturadas;
        event Func<Task> OnMostrarMesasLibres;
        event Func<Task> OnMostrarTodasLasMesas;
        event Func<Task> OnSumaDeMesas;
        event Func<Task> OnMensajeACocina;
        event Func<Task> OnImpresoraFactura;
        event Func<Task> OnToggleImpresorasCocina;
        event Func<Task> OnCambiarCamarero;
        event Func<Task> OnFinalizar;

        // Métodos para invocar desde los componentes
        Task MostrarMesasOcupadas();
        Task MostrarMesasFacturadas();
        Task MostrarMesasLibres();
        Task MostrarTodasLasMesas();
        Task SumaDeMesas();
        Task MensajeACocina();
        Task ImpresoraFactura();
        Task ToggleImpresorasCocina();
        Task CambiarCamarero();
        Task Finalizar();

    }


}
