/*
 * Declares eight order-screen actions as methods and eight matching events, so a screen can
 * trigger an action and other components can subscribe to react to it.
 */
namespace PrivoLor.Services
{
    public interface IComandaService
    {
        /// <summary>
        /// Func&lt;Task&gt; handlers return a task, so whoever raises the event can await them,
        /// which an Action event would not allow.
        /// </summary>
        event Func<Task> OnPLURequested;
        event Func<Task> OnBuscarProducto;
        event Func<Task> OnAsignarCliente;
        event Func<Task> OnIndicarComensales;
        event Func<Task> OnRepetirUltimoPedido;
        event Func<Task> OnAnularUltimoPedido;
        event Func<Task> OnConsultarProducto;
        event Func<Task> OnSubtotalMesa;

        Task EjecutarPLU();
        Task BuscarProducto();
        Task AsignarCliente();
        Task IndicarComensales();
        Task RepetirUltimoPedido();
        Task AnularUltimoPedido();
        Task ConsultarProducto();
        Task CalcularSubtotalMesa();
    }
}
