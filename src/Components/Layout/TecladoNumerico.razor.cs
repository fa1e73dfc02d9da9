/*
 * A numeric keypad component builds a text value from key presses and reports it to its parent as
 * a double, or null, through OnAceptar, or as a cancel through OnCancelar. OnParametersSet fills
 * the visor with a formatted initial value or clears it. OnKeyPressed edits that text, and the ✔
 * and ✖ keys end the entry. The shared DialogAlreadyClosed flag is set by ✔ and ✖ and blocks
 * further key input until the next parameter update prepares the visor again.
 */
using Microsoft.AspNetCore.Components;
using System.Globalization;

namespace PrivoLor.Components.Layout
{
    public partial class TecladoNumerico : ComponentBase
    {
        [Parameter] public int? CamareroPassword { get; set; }
        [Parameter] public string Titulo { get; set; } = "Visor";
        [Parameter] public bool EsPassword { get; set; } = false;
        [Parameter] public double? ValorInicial { get; set; } = null;
        [Parameter] public bool ResetOnOpen { get; set; } = true;
        [Parameter] public EventCallback<double?> OnAceptar { get; set; }
        [Parameter] public EventCallback OnCancelar { get; set; }

        private string InputValue { get; set; } = "";
        private string InputType => EsPassword && !MostrarPassword ? "password" : "text";

        private bool MostrarPassword = false;
        private bool DialogAlreadyClosed = false;
        private bool valorInicialPendienteDeSobrescribir = false;
        private bool visorPreparado = false;

        private string LabelText => Titulo; 
        /// <summary>
        /// A comma is turned into a dot before the invariant parse, so "3,5" is accepted as 3.5,
        /// while empty or whitespace text disables accepting.
        /// </summary>
        private bool PuedeAceptar =>
            !string.IsNullOrWhiteSpace(InputValue?.Trim()) &&
            double.TryParse(InputValue.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out _);

        protected override void OnParametersSet()
        {
            // The visor is prepared when the keypad first shows, or shows again after ✔ or ✖;
            // a parameter update while it is open keeps what the user has typed.
            if (visorPreparado && !DialogAlreadyClosed) return;
            visorPreparado = true;
            DialogAlreadyClosed = false;
            MostrarPassword = false;

            if (ValorInicial.HasValue)
            {
                // The "0.###" format keeps at most three decimals, so 2.5 shows as "2.5", 4.0
                // shows as "4" and 1.23456 shows as "1.235".
                InputValue = ValorInicial.Value.ToString("0.###", CultureInfo.InvariantCulture);
                valorInicialPendienteDeSobrescribir = true;
            }
            else if (ResetOnOpen)
            {
                InputValue = "";
                valorInicialPendienteDeSobrescribir = false;
            }
        }


        private void TogglePasswordVisibility()
        {
            MostrarPassword = !MostrarPassword;
        }



        private async Task OnKeyPressed(string key)
        {
            if (DialogAlreadyClosed) return;

            switch (key)
            {
                case "←":
                    // This drops the last character, and text of length one or zero becomes empty.
                    InputValue = InputValue.Length > 1 ? InputValue[..^1] : "";
                    break;

                case "CL":
                    InputValue = "";
                    break;

                case "✖":
                    await CerrarYNotificarCancelar();
                    break;

                case "✔":
                    // The flag is set before the callback is awaited, so keys pressed meanwhile
                    // are ignored and the next OnParametersSet prepares the visor again.
                    DialogAlreadyClosed = true;

                    // "12,5" is sent as 12.5, while empty text or text such as "." sends null
                    // rather than cancelling.
                    if (double.TryParse(InputValue.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
                    {
                        await OnAceptar.InvokeAsync(result);
                    }
                    else
                    {
                        await OnAceptar.InvokeAsync(null);
                    }

                    InputValue = "";
                    valorInicialPendienteDeSobrescribir = false;
                    break;

                default:
                    // The first key after an initial value replaces it, so a visor showing "2.5"
                    // becomes "7" when 7 is pressed.
                    if (valorInicialPendienteDeSobrescribir)
                    {
                        InputValue = key;
                        valorInicialPendienteDeSobrescribir = false;
                    }
                    else
                    {
                        InputValue = (InputValue == "") ? key : InputValue + key;
                    }
                    break;
            }
        }



        /// <summary>
        /// Clears the entry and hides the password before notifying, and marks the keypad closed so
        /// later keys are ignored.
        /// </summary>
        private async Task CerrarYNotificarCancelar()
        {
            DialogAlreadyClosed = true;
            InputValue = "";
            valorInicialPendienteDeSobrescribir = false;
            MostrarPassword = false;
            await OnCancelar.InvokeAsync();
        }

        private string GetButtonClass(string key)
        {
            return key switch
            {
                "✔" => "btn-app btn-app-primary key-btn",
                "✖" => "btn-app btn-app-secondary key-btn",
                "CL" or "←" => "key-btn key-action",
                _ => "key-btn"
            };
        }


        /// <summary>
        /// Unlike the ✔ key, this trims the text, sends empty or unparsable input to OnCancelar
        /// instead of OnAceptar(null), and does not mark the keypad closed.
        /// </summary>
        private async Task Submit()
        {
            if (string.IsNullOrWhiteSpace(InputValue?.Trim().Replace(",", ".")))
            {
                await OnCancelar.InvokeAsync();
                return;
            }

            if (double.TryParse(InputValue?.Trim().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
            {
                await OnAceptar.InvokeAsync(result);
            }
            else
            {
                await OnCancelar.InvokeAsync(); // cancelar si no es válido
            }
        }

        /// <summary>
        /// Only notifies the parent; the typed text and the closed flag stay unchanged.
        /// </summary>
        private async Task Cancel()
        {
            await OnCancelar.InvokeAsync();
        }
    }
}
