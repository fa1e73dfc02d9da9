/*
 * Lets the user pick one card from Tarjetas and sends its key to the parent through OnAceptar; a
 * click on the backdrop sends OnCancelar, and the parent controls Visible.
 */
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;

namespace PrivoLor.Components.Layout
{
    public partial class DialogTarjetas
    {
        [Parameter]
        public bool Visible { get; set; }

        [Parameter]
        public List<TarjetaDTO> Tarjetas { get; set; } = new();

        [Parameter]
        public EventCallback<int> OnAceptar { get; set; }

        [Parameter]
        public EventCallback OnCancelar { get; set; }

        private async Task SeleccionarTarjeta(int claveTarjeta)
        {
            await OnAceptar.InvokeAsync(claveTarjeta);
        }

        /// <summary>
        /// Reports a cancel only; closing the dialog is the parent's job.
        /// </summary>
        private async Task CerrarPorFondo()
        {
            await OnCancelar.InvokeAsync();
        }
    }
}
