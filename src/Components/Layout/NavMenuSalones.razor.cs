/*
 * Renders a MudBlazor navigation menu with one link per salon from the shared global state
 * service, followed by a fixed link to the /listamesas page and an inline style block. Clicking a
 * salon closes the menu through the service, stores that salon as the active one, then raises
 * SalonSeleccionado with its number. The active salon is highlighted on each render by comparing
 * its number with the service's SalonActivo.
 */
using Maitre7Shared.Models.DTOs;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace PrivoLor.Components.Layout;

public class NavMenuSalones : ComponentBase
{
    private const string IconoSalon = "<path d=\"M14 6v15H3v-2h2V3h9v1h5v15h2v2h-4V6h-3zm-4 5v2h2v-2h-2z\"/>";
    private const string IconoListaMesas = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 10.02h5V21h-5zM17 21h3c1.1 0 2-.9 2-2v-9h-5v11zm3-18H5c-1.1 0-2 .9-2 2v3h19V5c0-1.1-.9-2-2-2zM3 19c0 1.1.9 2 2 2h3V10H3v9z\"/>";

    /// <summary>
    /// Receives the chosen salon number only after the service's active salon has been updated.
    /// </summary>
    [Parameter] public EventCallback<int> SalonSeleccionado { get; set; }

    [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudNavMenu>(0);
        builder.AddComponentParameter(1, "Class", "menu-salones");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(menu =>
        {
            // When there are no salons, only the list-of-tables link is rendered.
            if (EstadoGlobalService.Salones.Any())
            {
                // Sequence numbers 3 to 8 repeat for each salon, so the renderer matches links by
                // their position in the loop.
                foreach (SalonDTO salon in EstadoGlobalService.Salones)
                {
                    menu.OpenComponent<MudNavLink>(3);
                    // Each foreach iteration has its own salon variable, so every link passes its
                    // own NrSalon.
                    menu.AddComponentParameter(4, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarSalon(salon.NrSalon)));
                    menu.AddComponentParameter(5, "Icon", IconoSalon);
                    // A null Class adds no highlight class to the inactive links.
                    menu.AddComponentParameter(6, "Class",
                        EstadoGlobalService.SalonActivo == salon.NrSalon ? "mud-primary-text" : null);
                    menu.AddAttribute(7, "ChildContent", (RenderFragment)(link => link.AddContent(8, salon.Nombre)));
                    menu.CloseComponent();
                }
            }

            menu.OpenComponent<MudNavLink>(9);
            menu.AddComponentParameter(10, "Href", "/listamesas");
            menu.AddComponentParameter(11, "Icon", IconoListaMesas);
            menu.AddAttribute(12, "ChildContent", (RenderFragment)(link =>
                link.AddMarkupContent(13, "\r\n        Volver a Lista de Mesas\r\n    ")));
            menu.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\r\n\r\n\r\n");
        builder.AddMarkupContent(15, "<style>\r\n    .menu-salones {\r\n        margin-top: 64px; /* ajusta según el alto de tu barra superior */\r\n    }\r\n\r\n</style>");
    }

    private async Task CambiarSalon(int nuevoSalon)
    {
        EstadoGlobalService.CerrarMenu();
        EstadoGlobalService.SalonActivo = (short)nuevoSalon;
        // Awaited last, so the parent handler runs with the menu closed and the new salon already
        // active.
        await SalonSeleccionado.InvokeAsync(nuevoSalon);
    }
}
