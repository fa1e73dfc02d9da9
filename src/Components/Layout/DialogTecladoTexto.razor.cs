/*
 * Text-entry dialog that focuses its input each time it opens. It cuts typed text to MaxLength,
 * Unicode-normalizes it and hands it to OnAceptar on accept. Becoming visible starts a JS
 * "setFocus" call. Each change goes through OnInputChanged, which may write the cut value back to
 * the DOM through "setInputValue". Accept is blocked for blank text unless PermitirVacio is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace PrivoLor.Components.Layout
{
    public partial class DialogTecladoTexto
    {
        private ElementReference inputRef;

        private bool _visible;

        [Parameter]
        public bool Visible
        {
            get => _visible;
            set
            {
                // Only a hidden-to-shown change starts the focus call, so parent re-renders while
                // the dialog is open do not steal focus again. The call is started and not
                // awaited.
                if (value && !_visible)
                {
                    DarFocoAlInputAsync(); // solo al mostrar
                }
                _visible = value;
            }
        }

        private string inputValue = "";

        private string InputValue
        {
            get => inputValue;
            // Stored in composed form (FormC), so a base letter plus a combining accent becomes
            // one character. Null is stored as an empty string.
            set => inputValue = value?.Normalize(System.Text.NormalizationForm.FormC) ?? "";
        }

        private async Task OnInputChanged(ChangeEventArgs e)
        {
            if (e?.Value is string valor)
            {
                // Limitar a MaxLength si se pasó
                if (valor.Length > MaxLength)
                {
                    // Example: with MaxLength 30 and 35 typed characters, the first 30 are kept.
                    // They are pushed back to the input element so the visible text matches the
                    // stored value.
                    valor = valor.Substring(0, MaxLength);
                    await JS.InvokeVoidAsync("setInputValue", inputRef, valor);
                }

                InputValue = valor;
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task DarFocoAlInputAsync()
        {
            // Waits 100 ms before the JS focus call runs.
            await Task.Delay(100);
            await JS.InvokeVoidAsync("setFocus", inputRef);
        }

        [Parameter] public string Titulo { get; set; } = "Ingrese el nombre";
        [Parameter] public EventCallback<string> OnAceptar { get; set; }
        [Parameter] public EventCallback OnCancelar { get; set; }
        [Parameter] public int MaxLength { get; set; } = 30;
        [Parameter] public bool PermitirVacio { get; set; } = false;
        [Parameter] public string Placeholder { get; set; } = "Nombre del producto";

        private async Task Cancelar()
        {
            await OnCancelar.InvokeAsync();
        }

        private async Task Aceptar()
        {
            // Whitespace-only text counts as empty. When it is refused, no callback fires at all.
            if (PermitirVacio || !string.IsNullOrWhiteSpace(InputValue))
            {
                await OnAceptar.InvokeAsync(InputValue);
            }
        }

        [Inject]
        private IJSRuntime JS { get; set; }
    }
}
