/*
 * Shows a modal with one product's name, chef description, allergen warning and price, plus
 * buttons to close it or to order the product. The parent sets Producto and Visible and handles
 * OnCerrar and OnPedir; if either parameter is unset, only the style block is rendered. The
 * allergen text comes from Producto.Alergenos, a string of '0'/'1' flags. ObtenerAlergenos maps
 * each flag by position onto the fixed name table, and FormatearAlergenos joins the matching names
 * for display.
 */
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoLor.Components.Layout
{
    public class DialogInfoProducto : ComponentBase
    {
        [Parameter] public ProductoDTO Producto { get; set; }
        [Parameter] public bool Visible { get; set; }

        /// <summary>
        /// An allergen's index in this array is its position in the flag string: index 0 is Gluten
        /// and index 13 is Altramuces, 14 entries in all.
        /// </summary>
        private static readonly string[] _mapaAlergenos =
    {
        "Gluten", "Crustáceos", "Huevos", "Pescados", "Cacahuetes",
        "Soja", "Lácteos", "Frutos de cáscara", "Apio", "Mostaza",
        "Sésamo", "Sulfitos", "Moluscos", "Altramuces"
    };

        /// <summary>
        /// Toma tu string de 14 '0'/'1' y devuelve sólo los nombres de los alérgenos activos.
        /// </summary>
        private static IEnumerable<string> ObtenerAlergenos(string cadena)
        {
            // Null, empty or whitespace-only input yields no allergens. Only the first 14
            // characters are read, and a shorter string reads as many as it has, so "1010" yields
            // Gluten and Huevos. Any character other than '1' counts as absent.
            if (string.IsNullOrWhiteSpace(cadena)) yield break;
            int limite = Math.Min(cadena.Length, _mapaAlergenos.Length);
            for (int i = 0; i < limite; i++)
            {
                if (cadena[i] == '1')
                    yield return _mapaAlergenos[i];
            }
        }

        /// <summary>
        /// Returns an empty string when no flag is set, which BuildRenderTree uses to leave out the
        /// allergen block entirely instead of showing an empty label.
        /// </summary>
        private string FormatearAlergenos(string alergenosString)
        {
            // Llama a tu método que itera los '1'
            var lista = ObtenerAlergenos(alergenosString).ToList();
            if (!lista.Any()) return string.Empty;

            // Une con comas
            return string.Join(", ", lista);
        }

        [Parameter] public EventCallback OnCerrar { get; set; }
        [Parameter] public EventCallback<ProductoDTO> OnPedir { get; set; }

        /// <summary>
        /// Logs the click and forwards it to the parent. Hiding the dialog depends on the parent
        /// setting Visible to false.
        /// </summary>
        private async Task CerrarModal()
        {
            Logger.LogInformation("ENTRADA CerrarModal (DialogInfoProducto) -> Se ha pulsado el botón Cerrar del componente.");
            await OnCerrar.InvokeAsync();
        }

        /// <summary>
        /// Does nothing when Producto is null; otherwise passes the product shown in the dialog to
        /// OnPedir. The dialog stays visible until the parent changes Visible.
        /// </summary>
        private async Task PedirProducto()
        {
            if (Producto != null)
            {
                Logger.LogInformation("ENTRADA PedirProducto (DialogInfoProducto) -> Producto: {Producto}", Producto.Nombre);
                await OnPedir.InvokeAsync(Producto);
            }
        }

        /// <summary>
        /// Injected by the framework before the first render, so both click handlers can log
        /// through it.
        /// </summary>
        [Inject] private ILogger<DialogInfoProducto> Logger { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Visible && Producto != null)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "modal-overlay");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "modal-content no-select");
                // Stops click events inside the content box from bubbling to enclosing elements,
                // so a click handler on an element around the dialog is not triggered by clicks on
                // the dialog itself.
                builder.AddEventStopPropagationAttribute(4, "onclick", true);
                builder.OpenElement(5, "h3");
                builder.AddAttribute(6, "class", "modal-title");
                builder.AddContent(7, Producto.Nombre);
                builder.CloseElement();

                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "modal-body");
                // The Chef field serves as the product description. When it is null or blank, a
                // muted placeholder line is shown instead.
                if (string.IsNullOrWhiteSpace(Producto.Chef))
                {
                    builder.AddMarkupContent(10, "<p class=\"modal-text text-muted\">Este producto no tiene descripción disponible.</p>");
                }
                else
                {
                    builder.OpenElement(11, "p");
                    builder.AddAttribute(12, "class", "modal-text");
                    builder.AddContent(13, Producto.Chef);
                    builder.CloseElement();
                }

                var texto = FormatearAlergenos(Producto.Alergenos);
                if (!string.IsNullOrEmpty(texto))
                {
                    builder.OpenElement(14, "div");
                    builder.AddAttribute(15, "class", "alergenos-producto");
                    builder.AddMarkupContent(16, "⚠️ Alérgenos: ");
                    builder.AddContent(17, texto);
                    builder.CloseElement();
                }

                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "precio-destacado");
                // The price is shown with exactly two decimals in the current culture, so 3.5
                // appears as 3.50, or 3,50 under a comma-decimal culture, followed by the euro
                // sign.
                builder.AddContent(20, Producto.Precio.ToString("0.00"));
                builder.AddMarkupContent(21, " €");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "modal-actions modal-buttons-inline");
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "class", "btn-app btn-app-secondary modal-close-button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CerrarModal));
                builder.AddMarkupContent(28, "Cerrar");
                builder.CloseElement();
                builder.OpenElement(29, "button");
                builder.AddAttribute(30, "class", "btn-app btn-app-primary");
                builder.AddAttribute(31, "type", "button");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PedirProducto));
                builder.AddMarkupContent(33, "Pedir");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // The style block is added even while the dialog is hidden. Among other rules, it
            // raises the overlay's z-index to 10000 and caps the body at half the viewport height
            // with vertical scrolling.
            builder.AddMarkupContent(34, @"<style>
    .modal-title {
        font-size: 1.4rem;
        font-weight: bold;
        margin-bottom: 12px;
    }

    .modal-text {
        font-size: 1rem;
        margin-bottom: 20px;
        color: #333;
    }

    .text-muted {
        color: #6c757d !important;
        font-style: italic;
    }

    .modal-overlay {
        z-index: 10000;
    }

    .modal-body {
        max-height: 50vh;
        overflow-y: auto;
    }

    .modal-close-button {
        touch-action: manipulation;
        -webkit-tap-highlight-color: transparent;
    }

    .precio-destacado {
        font-size: 1.6rem;
        font-weight: bold;
        color: #198754; /* Un verde oscuro que destaca, o el color primario de la app */
        margin-top: 15px;
        margin-bottom: 10px;
        text-align: center;
    }

    .alergenos-producto {
        font-size: 0.95rem;
        color: #dc3545; /* Rojo para destacar la alerta */
        margin-top: 10px;
        margin-bottom: 10px;
        text-align: center;
        font-weight: 500;
        padding: 6px;
        background-color: #fff3f3;
        border-radius: 6px;
    }
</style>");
        }
    }
}
