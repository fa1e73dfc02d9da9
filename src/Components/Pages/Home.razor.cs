/*
 * At the root route, renders the Camareros component with the current waiter's Cajero as its
 * Codigo parameter; renders nothing while the global state holds no current waiter.
 */
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace PrivoLor.Components.Pages
{
    [Route("/")]
    public class Home : ComponentBase
    {
        [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (EstadoGlobalService.CamareroActual != null)
            {
                builder.OpenComponent<Camareros>(0);
                builder.AddComponentParameter(1, "Codigo", EstadoGlobalService.CamareroActual.Cajero);
                builder.CloseComponent();
            }
        }
    }
}
