/*
 * Backs a subgroup picker dialog that sends the chosen subgroup id to the parent or reports a
 * cancel, with the font size taken from the global configuration. Tile backgrounds come from a
 * preloaded code-to-value dictionary when the entry is a colour, and otherwise from the dark mode
 * preference.
 */
using Maitre7Shared.Models.DTOs;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Maui.Storage;

namespace PrivoLor.Components.Layout
{
    public partial class DialogSubgrupos
    {
        [Parameter] public bool Visible { get; set; }
        [Parameter] public List<GrupoDTO> SubGrupos { get; set; } = new();
        [Parameter] public EventCallback<int> OnSubgrupoSeleccionado { get; set; }
        [Parameter] public EventCallback OnCancelar { get; set; }

        [Inject] private IEstadoGlobalService EstadoGlobalService { get; set; } = default!;

        private int TamanoLetra => EstadoGlobalService.Configuracion.TamanoLetra;

        private void SeleccionarSubgrupo(int subgrupoId)
        {
            OnSubgrupoSeleccionado.InvokeAsync(subgrupoId);
        }
        private string GetBackgroundStyle<T>(T codigo, Dictionary<T, string> imagenesPrecargadas)
        {
            // An entry such as "color:#f00" becomes "background-color: #f00;", and any other entry
            // falls through to the default.
            if (imagenesPrecargadas.TryGetValue(codigo, out var valor) &&
                valor.StartsWith("color:"))
            {
                return $"background-color: {valor.Replace("color:", "")};";
            }

            // A missing preference counts as light mode, which gives a white background.
            bool modoOscuro = Preferences.Get("MODO_OSCURO", false);
            return modoOscuro ? "background-color: #000;" : "background-color: #fff;";
        }

        private HashSet<int> imagenesGruposCargadas = new();
        private void ImagenCargada<T>(T codigo, HashSet<T> imagenesCargadas)
        {
            imagenesCargadas.Add(codigo);
            StateHasChanged();
        }
    }
}
