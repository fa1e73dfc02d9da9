/*
 * Blazor component that builds its markup by hand in BuildRenderTree and shows a modal where the
 * user picks a cancellation reason. The radio options come from the entries in
 * MotivoAnulacionHelper.ListaMotivos, plus one extra option that opens a textarea for a free-text
 * reason of up to 30 characters. A radio change goes through SeleccionarMotivo, and each keystroke
 * in the textarea goes through the TextoOtroMotivo setter. The Aceptar button runs OnClickAceptar,
 * which checks that a reason is selected and that any free text is not blank, then sends the final
 * reason text to the parent through OnAceptar. Cancelar only clears the error and raises
 * OnCancelar.
 */
using PrivoLor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PrivoLor.Components.Layout
{
    public class DialogMotivoAnulacion : ComponentBase
    {
        /// <summary>
        /// When false, only the style block is rendered, and the selection and typed text stay in
        /// the fields.
        /// </summary>
        [Parameter]
        public bool Visible { get; set; }

        /// <summary>
        /// Receives the final reason text: either the trimmed free text or the helper's text for
        /// the chosen numeric key.
        /// </summary>
        [Parameter]
        public EventCallback<string> OnAceptar { get; set; }

        [Parameter]
        public EventCallback OnCancelar { get; set; }

        /// <summary>
        /// Sentinel key that marks the free-text option apart from the helper keys, which come from
        /// Id.ToString().
        /// </summary>
        private const string OTRO_MOTIVO = "__OTRO__";

        /// <summary>
        /// Holds the Clave of the checked radio and stays null until the user picks one; the
        /// Aceptar validation depends on that.
        /// </summary>
        private string motivoSeleccionado;
        /// <summary>
        /// Rendered only when it is not null or whitespace, so null and an empty string both hide
        /// the error block.
        /// </summary>
        private string errorMensaje;

        private string _textoOtroMotivo = string.Empty;

        /// <summary>
        /// Null or empty input becomes an empty string, and longer input is cut, so a 35-character
        /// paste keeps its first 30 characters.
        /// </summary>
        private string TextoOtroMotivo
        {
            get => _textoOtroMotivo;
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    _textoOtroMotivo = string.Empty;
                    return;
                }

                // Limitar a máximo 30 caracteres
                _textoOtroMotivo = value.Length > 30
                    ? value.Substring(0, 30)
                    : value;
            }
        }

        // Lista de motivos a mostrar:
        // - Todos los definidos en MotivoAnulacionHelper
        // - Más la opción "Otro motivo (especificar)"
        private readonly List<MotivoItem> Motivos =
            MotivoAnulacionHelper.ListaMotivos
                .Select(m => new MotivoItem(m.Id.ToString(), m.Texto))
                .Append(new MotivoItem(OTRO_MOTIVO, "Otro motivo (especificar)"))
                .ToList();

        /// <summary>
        /// Added outside the Visible check, so these styles are emitted even while the dialog is
        /// hidden.
        /// </summary>
        private const string ESTILOS = """
<style>
    .dialog-motivo {
        max-width: 520px;
    }

    .motivos-list {
        display: flex;
        flex-direction: column;
        gap: 8px;
        margin: 12px 0 16px 0;
    }

    .motivo-item {
        display: flex;
        align-items: center;
        gap: 8px;
        width: 100%;
        border-radius: 6px;
        padding: 8px 10px;
        border: 1px solid #ddd;
        background: #f8f8f8;
        font-size: 15px;
        cursor: pointer;
        transition: background-color 0.15s ease, transform 0.05s ease;
    }

        .motivo-item:hover {
            background-color: #ececec;
        }

        .motivo-item input[type="radio"] {
            width: 18px;
            height: 18px;
        }

    .motivo-texto {
        flex: 1;
    }

    .otro-motivo-container {
        display: flex;
        flex-direction: column;
        gap: 4px;
        margin-bottom: 10px;
    }

        .otro-motivo-container textarea {
            width: 100%;
            resize: vertical;
            min-height: 70px;
            padding: 6px 8px;
            font-size: 14px;
            border-radius: 4px;
            border: 1px solid #ccc;
        }

    .dialog-error {
        color: #c62828;
        font-size: 13px;
        margin-bottom: 8px;
    }

    .dark-mode .motivo-item {
        background: #333;
        border-color: #555;
        color: #eee;
    }

        .dark-mode .motivo-item:hover {
            background-color: #444;
        }

    .dark-mode .otro-motivo-container textarea {
        background: #222;
        color: #eee;
        border-color: #555;
    }

    .dark-mode .dialog-error {
        color: #ef9a9a;
    }
</style>
""";

        /// <summary>
        /// Sequence numbers are tied to positions in the code, so every loop iteration reuses 8–19
        /// and the diff matches the labels by their order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Visible)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "modal-overlay");

                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "modal-content dialog-motivo");

                builder.AddMarkupContent(4, "<h3 class=\"modal-title\">Motivo de la anulación</h3>\r\n");
                builder.AddMarkupContent(5, "<p class=\"modal-text\">\r\n    Selecciona el motivo por el que deseas anular el producto.\r\n</p>\r\n");

                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "motivos-list");

                // All radios share the name "motivo-anulacion", so the browser allows only one to
                // be checked, and each re-render sets checked from motivoSeleccionado.
                foreach (var motivo in Motivos)
                {
                    builder.OpenElement(8, "label");
                    builder.AddAttribute(9, "class", "motivo-item");

                    builder.OpenElement(10, "input");
                    builder.AddAttribute(11, "type", "radio");
                    builder.AddAttribute(12, "name", "motivo-anulacion");
                    builder.AddAttribute(13, "value", motivo.Clave);
                    // The foreach variable is new on each iteration, so every lambda passes the
                    // key of its own option.
                    builder.AddAttribute(14, "onchange",
                        EventCallback.Factory.Create<ChangeEventArgs>(this, () => SeleccionarMotivo(motivo.Clave)));
                    builder.AddAttribute(15, "checked", motivo.Clave == motivoSeleccionado);
                    builder.CloseElement();

                    builder.AddMarkupContent(16, "\r\n");

                    builder.OpenElement(17, "span");
                    builder.AddAttribute(18, "class", "motivo-texto");
                    builder.AddContent(19, motivo.Texto);
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();

                // The textarea appears only while the sentinel option is selected.
                if (motivoSeleccionado == OTRO_MOTIVO)
                {
                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "class", "otro-motivo-container");

                    builder.AddMarkupContent(22, "<label for=\"txtOtroMotivo\">Especifica el motivo:</label>\r\n");

                    builder.OpenElement(23, "textarea");
                    builder.AddAttribute(24, "id", "txtOtroMotivo");
                    builder.AddAttribute(25, "rows", "3");
                    builder.AddAttribute(26, "placeholder", "Escribe aquí el motivo de la anulación...");
                    builder.AddAttribute(27, "value", BindConverter.FormatValue(TextoOtroMotivo));
                    // Binding on oninput sends each keystroke through the TextoOtroMotivo setter,
                    // so the 30-character limit is applied while typing rather than on blur.
                    builder.AddAttribute(28, "oninput",
                        EventCallback.Factory.CreateBinder(this, valor => TextoOtroMotivo = valor, TextoOtroMotivo));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();

                    builder.AddMarkupContent(29, "\r\n");

                    builder.OpenElement(30, "small");
                    // The counter shows the length after truncation, e.g. "12/30" for twelve typed
                    // characters.
                    builder.AddContent(31, $"{TextoOtroMotivo?.Length ?? 0}/30");
                    builder.CloseElement();

                    builder.CloseElement();
                }

                // This is where the messages set by OnClickAceptar are shown. They appear on the
                // re-render that follows the click handler.
                if (!string.IsNullOrWhiteSpace(errorMensaje))
                {
                    builder.OpenElement(32, "div");
                    builder.AddAttribute(33, "class", "dialog-error");
                    builder.AddContent(34, errorMensaje);
                    builder.CloseElement();
                }

                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "modal-actions modal-buttons-inline");

                builder.OpenElement(37, "button");
                builder.AddAttribute(38, "class", "btn-app btn-app-primary");
                builder.AddAttribute(39, "type", "button");
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickAceptar));
                builder.AddMarkupContent(41, "\r\n    ✅ Aceptar\r\n");
                builder.CloseElement();

                builder.AddMarkupContent(42, "\r\n");

                builder.OpenElement(43, "button");
                builder.AddAttribute(44, "class", "btn-app btn-app-secondary");
                builder.AddAttribute(45, "type", "button");
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickCancelar));
                builder.AddMarkupContent(47, "\r\n    ❌ Cancelar\r\n");
                builder.CloseElement();

                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // Sequence 48 is present on every render, whether the dialog is visible or not.
            builder.AddMarkupContent(48, ESTILOS);
        }

        /// <summary>
        /// Picking any option also clears a pending validation error, so a stale message does not
        /// stay on screen.
        /// </summary>
        private void SeleccionarMotivo(string clave)
        {
            motivoSeleccionado = clave;
            errorMensaje = null;

            // Si ha elegido otro motivo que no sea "Otro", borramos el texto libre
            if (clave != OTRO_MOTIVO)
            {
                // Going back to the sentinel option later starts with an empty textarea.
                TextoOtroMotivo = string.Empty;
            }
        }

        /// <summary>
        /// Each failed check returns early without raising OnAceptar, so the dialog stays open with
        /// the message.
        /// </summary>
        private async Task OnClickAceptar()
        {
            errorMensaje ??= string.Empty;

            // Checks the selection first: with nothing selected, any text typed is never looked
            // at.
            if (string.IsNullOrWhiteSpace(motivoSeleccionado))
            {
                errorMensaje = "Debes seleccionar un motivo.";
                return;
            }

            string motivoFinal;

            if (motivoSeleccionado == OTRO_MOTIVO)
            {
                if (string.IsNullOrWhiteSpace(TextoOtroMotivo))
                {
                    errorMensaje = "Por favor, escribe el motivo de la anulación.";
                    return;
                }

                // Trimming happens after the 30-character cut, so "  abc  " is sent as "abc" and
                // leading spaces use up part of the limit.
                motivoFinal = TextoOtroMotivo.Trim();
            }
            else
            {
                // Motivo predefinido: usamos el texto asociado a la clave del Helper
                if (int.TryParse(motivoSeleccionado, out var clave))
                {
                    // The key is turned back into the helper's id, e.g. "3" becomes 3, and the
                    // text comes from ObtenerTexto rather than from the label shown.
                    motivoFinal = MotivoAnulacionHelper.ObtenerTexto(clave);
                }
                else
                {
                    // Por si acaso en algún momento un motivo no es numérico
                    motivoFinal = motivoSeleccionado;
                }
            }

            // Cleared before the callback so a stale error is not shown if the parent keeps the
            // dialog open.
            errorMensaje = null;
            // Closing is left to the parent. motivoSeleccionado and TextoOtroMotivo are not reset
            // here.
            await OnAceptar.InvokeAsync(motivoFinal);
        }

        private async Task OnClickCancelar()
        {
            // Cancelling keeps the current selection and text and only removes the error.
            errorMensaje = null;
            await OnCancelar.InvokeAsync();
        }

        // Record interno para la lista de motivos
        private record MotivoItem(string Clave, string Texto);
    }
}
