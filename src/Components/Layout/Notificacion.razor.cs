/*
 * Shows a snackbar message whenever the injected global state service raises its notify event, and
 * hides it again after a fixed delay. Mostrar stores the text and the lowercased type, closes the
 * menu, re-renders, then waits Duracion before hiding. The Ultima counter ensures only the newest
 * notice's timer hides it.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PrivoLor.Services;

namespace PrivoLor.Components.Layout
{
    public class Notificacion : ComponentBase, IDisposable
    {
        private bool Visible;
        private string Mensaje = "";
        private string TipoClase = "info";
        private readonly int Duracion = 5000; // 5 segundos
        private int Ultima;

        [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; }

        protected override void OnInitialized()
        {
            EstadoGlobalService.OnNotificar -= Mostrar; // Evita suscripciones duplicadas
            EstadoGlobalService.OnNotificar += Mostrar;
        }

        private async void Mostrar(string mensaje, string tipo)
        {
            Mensaje = mensaje;
            TipoClase = tipo.ToLower();
            Visible = true;
            EstadoGlobalService.CerrarMenu();
            var esta = ++Ultima;
            StateHasChanged();

            // Only the latest notice's timer hides it, so each one stays its Duracion.
            await Task.Delay(Duracion);
            // Example: notices arrive at 0 s and 3 s and capture 1 and 2. At 5 s the first wakes,
            // sees Ultima is 2 and returns. The second hides at 8 s.
            if (esta != Ultima) return;
            Visible = false;
            StateHasChanged();
        }

        /// <summary>
        /// The service outlives the component, so the handler goes with it.
        /// </summary>
        public void Dispose() => EstadoGlobalService.OnNotificar -= Mostrar;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Visible)
            {
                builder.OpenElement(0, "div");
                // The lowercased type becomes a second CSS class next to "snackbar".
                builder.AddAttribute(1, "class", "snackbar " + TipoClase);
                builder.AddContent(2, Mensaje);
                builder.CloseElement();
            }
        }
    }
}
