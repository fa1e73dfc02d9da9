/*
 * Loading spinner whose only parameter is its caption, "Cargando..." by default.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace PrivoLor.Components.Layout
{
    public partial class LoadingSpinner
    {
        [Parameter]
        public string Texto { get; set; } = "Cargando...";
    }
}
