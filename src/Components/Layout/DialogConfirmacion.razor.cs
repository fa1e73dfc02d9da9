/*
 * Renders a confirmation box with a title, text, an accept button and an optional cancel button,
 * but only while the parent passes Visible as true. The buttons just relay clicks to OnAceptar and
 * OnCancelar. The component never changes Visible itself, so the parent must hide it in those
 * callbacks, as DialogConfiguracionServidor does.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PrivoLor.Components.Layout
{
    public class DialogConfirmacion : ComponentBase
    {
        #region ================== PARÁMETROS ==================

        /// <summary>
        /// Controla si la ventana está visible o no.
        /// </summary>
        [Parameter] public bool Visible { get; set; } = false;

        /// <summary>
        /// Evento que se dispara al aceptar.
        /// </summary>
        [Parameter] public EventCallback OnAceptar { get; set; }

        /// <summary>
        /// Evento que se dispara al cancelar o cerrar.
        /// </summary>
        [Parameter] public EventCallback OnCancelar { get; set; }

        /// <summary>
        /// Título de la ventana.
        /// </summary>
        [Parameter] public string Title { get; set; } = "Confirmación";

        /// <summary>
        /// Texto del contenido central.
        /// </summary>
        [Parameter] public string ContentText { get; set; } = "¿Desea continuar?";

        /// <summary>
        /// Texto del botón de aceptar.
        /// </summary>
        [Parameter] public string ButtonText { get; set; } = "Continuar";

        /// <summary>
        /// Texto del botón de cancelar.
        /// </summary>
        [Parameter] public string CancelButtonText { get; set; } = "Cancelar";

        /// <summary>
        /// Si se debe mostrar o no el botón de cancelar.
        /// </summary>
        [Parameter] public bool MostrarCancelar { get; set; } = true;

        #endregion

        #region ================== RENDERIZADO ==================

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // When Visible is false, only the style block is rendered. Its sequence number, 24,
            // lies outside the if, so it stays stable either way.
            if (Visible)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "modal-overlay");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "modal-content");

                builder.OpenElement(4, "h3");
                builder.AddAttribute(5, "class", "modal-title");
                builder.AddContent(6, Title);
                builder.CloseElement();
                builder.AddMarkupContent(7, "\r\n            ");

                builder.OpenElement(8, "p");
                builder.AddAttribute(9, "class", "modal-text");
                builder.AddContent(10, ContentText);
                builder.CloseElement();
                builder.AddMarkupContent(11, "\r\n            ");

                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "modal-actions modal-buttons-inline");

                builder.OpenElement(14, "button");
                builder.AddAttribute(15, "class", "btn-app btn-app-primary");
                // Wrapping the parameter in a callback owned by this component makes this
                // component re-render after the parent's handler finishes, picking up the new
                // Visible value.
                builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAceptar.InvokeAsync()));
                builder.AddMarkupContent(17, "✅ ");
                builder.AddContent(18, ButtonText);
                builder.CloseElement();

                // With MostrarCancelar false, no button raises OnCancelar, so accepting is the
                // only way out of the box.
                if (MostrarCancelar)
                {
                    builder.OpenElement(19, "button");
                    builder.AddAttribute(20, "class", "btn-app btn-app-secondary");
                    builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancelar.InvokeAsync()));
                    builder.AddMarkupContent(22, "❌ ");
                    builder.AddContent(23, CancelButtonText);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Emitted on every render, including while the box is hidden.
            builder.AddMarkupContent(24, Estilos);
        }

        /// <summary>
        /// The z-index of 10000 on .modal-overlay is one above the 9999 used by
        /// DialogConfiguracionServidor's .modal-fondo, so this box stacks over that dialog.
        /// </summary>
        private const string Estilos = """
            <style>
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

                .modal-overlay {
                    z-index: 10000; /* 🔥 esto hace que esté por encima de los demas elementos */
                }

            </style>
            """;

        #endregion
    }
}
