using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;
using MudBlazor;
using System.Linq;
using System.Timers;
using PrivoLor.Helpers;

namespace PrivoLor.Components.Pages
{
    public partial class Pedido : BaseComponentWithReintento
    {
        /// <summary>
        /// Blazor calls this on every parameter update, so it runs again after a reload; the guards
        /// below keep the page from resetting a table that is already open.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // Solo recargar si cambió el número de mesa.
            if (MesaNumero <= 0)
            {
                return;
            }

            // The number is recorded before any await, so if another parameter set arrives while
            // loading, the table is not reloaded a second time.
            if (_mesaCargadaNumero.HasValue && _mesaCargadaNumero.Value == MesaNumero)
            {
                return;
            }

            _mesaCargadaNumero = MesaNumero;
            _productoMesaAutoProcesado = false;
            _mesaEraNuevaAlAbrir = false;
            _comensalesInicialesMostrados = false;

            mesaSeleccionada = new MesaDTO();
            clienteSeleccionado = new ClienteDTO();
            pedido = new List<PedidoDTO>();
            ultimoPedido = new List<PedidoDTO>();
            lineasDesdeQR = [];

            // Consumir pedido temporal.
            if (EstadoGlobalService.PedidoTemporal?.Any() == true)
            {
                // The temporary order is copied and then cleared so that it is taken over only
                // once, by the first table opened after it was set.
                pedido = EstadoGlobalService.PedidoTemporal.ToList();
                EstadoGlobalService.PedidoTemporal = null;
            }

            // Cargar mesa desde la API.
            var clienteCodigo = await CargarConReintento<double>(
                async () => await ApiClient.CargarMesaAsync(MesaNumero),
                null,
                nameof(ApiClient.CargarMesaAsync));

            // A code of zero or less means the table has no customer, so clienteSeleccionado stays
            // empty.
            if (clienteCodigo > 0)
            {
                clienteSeleccionado = EstadoGlobalService.Clientes.FirstOrDefault(c => c.Codigo == clienteCodigo);
            }

            var mesaCargada = await CargarConReintento<MesaDTO>(
                async () => await ApiClient.ObtenerMesaAsync(MesaNumero),
                null,
                nameof(ApiClient.CargarMesaAsync));

            mesaSeleccionada = mesaCargada;
            // A missing table or zero covers gives one diner; for example, 0 becomes 1, while 4
            // stays 4.
            comensales = (short)((mesaSeleccionada?.Cubiertos ?? 0) <= 0 ? 1 : mesaSeleccionada.Cubiertos);

            _mesaEraNuevaAlAbrir = EsMesaNuevaSegunLegacy(mesaSeleccionada);

            await EstablecerNivelPorPrioridad();

            // Si la mesa es nueva y tiene reserva hoy, esperar confirmación de reserva primero.
            if (_mesaEraNuevaAlAbrir && mesaSeleccionada != null && mesaSeleccionada.TieneReservaHoy)
            {
                // Mostrar diálogo de reserva.
                mostrarDialogoReservaPedido = true;
                // This returns without occupying the table; occupying it depends on what the
                // waiter chooses in the reservation dialog.
                StateHasChanged();
                return;
            }

            await ContinuarOcupandoMesa(false);
        }
    }
}
