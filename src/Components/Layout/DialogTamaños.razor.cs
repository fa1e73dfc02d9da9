/*
 * Backs a size picker dialog: choosing an option sends that size string to the parent, and the
 * close handler reports a cancel.
 */
using Microsoft.AspNetCore.Components;

namespace PrivoLor.Components.Layout
{
    public partial class DialogTamaños
    {
        [Parameter] public EventCallback<string> OnAceptar { get; set; }
        [Parameter] public EventCallback OnCancelar { get; set; }
        [Parameter] public bool Visible { get; set; }

        [Parameter] public List<string> OpcionesTamanos { get; set; } = new();

        private async Task SeleccionarTamano(string tamano)
        {
            await OnAceptar.InvokeAsync(tamano);
        }

        private async Task CerrarPorFondo()
        {
            await OnCancelar.InvokeAsync();
        }
    }
}
