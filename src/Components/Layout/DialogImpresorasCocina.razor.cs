/*
 * Shows a dialog of on/off switches for up to ten order printers and up to four control printers,
 * and turns the switches into a flag string returned through OnAceptar. OnInitialized reads the
 * current flags from the stored configuration string EmpImpresionCocina, padded with '0' to 37
 * characters, into the estados and estadosControles lists. The switches built in BuildRenderTree
 * edit those lists, and Aceptar writes them back into a fresh copy of the stored string, leaving
 * every other position untouched. Order printers 1–8 use positions 11–18, printers 9 and 10 use 33
 * and 34, and control printers use 19, 20, 35 and 36.
 */
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoLor.Components.Layout
{
    public class DialogImpresorasCocina : ComponentBase
    {
        /// <summary>
        /// Receives the whole edited string, at least 37 characters long, not only the printer
        /// flags. The dialog itself never writes it back to the configuration; that is left to this
        /// handler.
        /// </summary>
        [Parameter]
        public EventCallback<string> OnAceptar { get; set; } // Devuelve cadena de 0s y 1s

        [Parameter]
        public EventCallback OnCancelar { get; set; }

        [Inject]
        private IEstadoGlobalService EstadoGlobalService { get; set; }

        /// <summary>
        /// These three lists are the dialog's only state. The names and estados are index-aligned,
        /// with one entry per shown order printer. estadosControles always holds four entries, one
        /// per control slot, whether or not that slot is shown.
        /// </summary>
        private List<string> nombresImpresoras = new();
        private List<bool> estados = new();
        private List<bool> estadosControles = new();

        protected override void OnInitialized()
        {
            var lista = EstadoGlobalService.Configuracion.ImpresorasPedidos;
            // At most ten names are kept because only ten string positions are assigned to order
            // printers. Names past the tenth get no switch.
            nombresImpresoras = lista.Take(10).ToList();
            estados = Enumerable.Repeat(false, nombresImpresoras.Count).ToList();
            estadosControles = new() { false, false, false, false };

            // Padding with '0' means the reads at indices up to 36 stay inside the string, and a
            // null or short value reads as switches off. For example, the 12-character value
            // "000000000001" turns on only printer 1, at position 11.
            var cadenaActual = EstadoGlobalService.Configuracion.EmpImpresionCocina ?? "";
            while (cadenaActual.Length < 37) cadenaActual += "0";

            // Rellenar hasta 8 impresoras en posiciones 11–18
            for (int i = 0; i < Math.Min(8, nombresImpresoras.Count); i++)
            {
                // Printer i reads position 11 + i, so the first printer maps to index 11 and the
                // eighth to index 18.
                estados[i] = cadenaActual[11 + i] == '1';
            }

            // Posición 33–34 para impresoras adicionales
            if (nombresImpresoras.Count >= 9)
                estados[8] = cadenaActual[33] == '1';
            if (nombresImpresoras.Count >= 10)
                estados[9] = cadenaActual[34] == '1';

            Console.WriteLine(estados);
            // Impresoras de control: posiciones 19, 20, 35 y 36
            if (EstadoGlobalService.Configuracion.ImpresorasControl.Count > 0 && EstadoGlobalService.Configuracion.ImpresorasControl[0] == 1)
            {
                // A control flag is loaded only when the matching ImpresorasControl entry equals
                // 1; otherwise it stays false. The same test decides whether the switch is
                // rendered and whether Aceptar writes it back.
                estadosControles[0] = cadenaActual[19] == '1';
            }

            if (EstadoGlobalService.Configuracion.ImpresorasControl.Count > 1 && EstadoGlobalService.Configuracion.ImpresorasControl[1] == 1)
            {
                estadosControles[1] = cadenaActual[20] == '1';
            }

            if (EstadoGlobalService.Configuracion.ImpresorasControl.Count > 2 && EstadoGlobalService.Configuracion.ImpresorasControl[2] == 1)
            {
                estadosControles[2] = cadenaActual[35] == '1';
            }

            if (EstadoGlobalService.Configuracion.ImpresorasControl.Count > 3 && EstadoGlobalService.Configuracion.ImpresorasControl[3] == 1)
            {
                estadosControles[3] = cadenaActual[36] == '1';
            }
        }

        /// <summary>
        /// Aceptar starts again from the stored configuration string, not from the copy padded in
        /// OnInitialized, and pads it to 37 characters so every fixed position exists. Positions it
        /// never writes, such as 0–10 and 21–32, pass through unchanged. A stored string longer
        /// than 37 characters keeps its extra characters.
        /// </summary>
        private async Task Aceptar()
        {
            // Clonar la cadena a editar
            char[] cadena = (EstadoGlobalService.Configuracion.EmpImpresionCocina ?? "").PadRight(37, '0').ToCharArray();

            // Posiciones de impresión general
            for (int i = 0; i < nombresImpresoras.Count; i++)
            {
                // An index above 9 would leave pos at -1 and be skipped. With at most ten names
                // kept, every shown printer gets a position.
                int pos = -1;
                if (i < 8) pos = 11 + i;
                else if (i == 8) pos = 33;
                else if (i == 9) pos = 34;

                if (pos >= 0 && pos < cadena.Length)
                {
                    cadena[pos] = estados[i] ? '1' : '0';
                }
            }

            // Posiciones de control
            if (EstadoGlobalService.Configuracion.ImpresorasControl.Count > 0 && EstadoGlobalService.Configuracion.ImpresorasControl[0] == 1 && cadena.Length > 19)
                cadena[19] = estadosControles[0] ? '1' : '0';
            // Control printer 2 maps to index 20; indices 19, 20, 35 and 36 belong to control
            // printers 1 to 4, in that order. Only the printers the dialog shows (entry 1) are
            // written; the others keep their stored flag.
            if (EstadoGlobalService.Configuracion.ImpresorasControl.Count > 1 && EstadoGlobalService.Configuracion.ImpresorasControl[1] == 1 && cadena.Length > 20)
                cadena[20] = estadosControles[1] ? '1' : '0';
            // The Count checks guard against a configuration list with fewer than four entries; a
            // missing entry leaves that position as stored.
            if (EstadoGlobalService.Configuracion.ImpresorasControl.Count > 2 && EstadoGlobalService.Configuracion.ImpresorasControl[2] == 1 && cadena.Length > 35)
                cadena[35] = estadosControles[2] ? '1' : '0';
            if (EstadoGlobalService.Configuracion.ImpresorasControl.Count > 3 && EstadoGlobalService.Configuracion.ImpresorasControl[3] == 1 && cadena.Length > 36)
                cadena[36] = estadosControles[3] ? '1' : '0';

            // The result has the same layout as the stored value, so the caller receives the
            // complete string with the edited flags in place.
            var cadenaFinal = new string(cadena);
            await OnAceptar.InvokeAsync(cadenaFinal);
        }

        private async Task Cancelar()
        {
            await OnCancelar.InvokeAsync();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "modal-overlay");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "modal-content");
            builder.AddMarkupContent(4, "<h3>Impresoras de cocina</h3>");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "impresoras-lista");
            for (int i = 0; i < nombresImpresoras.Count; i++)
            {
                // index copies the loop variable so each onchange lambda updates its own printer.
                // Capturing i directly would leave every lambda holding the final value of i.
                int index = i;
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "impresora-item");
                builder.OpenElement(9, "label");
                builder.AddContent(10, nombresImpresoras[index]);
                builder.CloseElement();
                builder.OpenElement(11, "label");
                builder.AddAttribute(12, "class", "switch");
                builder.OpenElement(13, "input");
                builder.AddAttribute(14, "type", "checkbox");
                builder.AddAttribute(15, "checked", estados[index]);
                // The checkbox change event carries a bool in e.Value, which is stored straight
                // into estados. The flags only leave the dialog when Aceptar runs, so Cancelar
                // discards these edits.
                builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { estados[index] = (bool)e.Value; }));
                builder.CloseElement();
                builder.AddMarkupContent(17, "<span class=\"slider\"></span>");
                builder.CloseElement();
                builder.CloseElement();
            }

            for (int j = 0; j < estadosControles.Count; j++)
            {
                // Control switches appear only for slots whose ImpresorasControl entry is 1, and
                // each is labeled with its slot number. For example, enabling slots 1 and 3
                // renders "Impresora de control 1" and "Impresora de control 3".
                if (EstadoGlobalService.Configuracion.ImpresorasControl.Count > j && EstadoGlobalService.Configuracion.ImpresorasControl[j] == 1)
                {
                    int index = j;
                    builder.OpenElement(18, "div");
                    builder.AddAttribute(19, "class", "impresora-item");
                    builder.OpenElement(20, "label");
                    builder.AddContent(21, "Impresora de control ");
                    builder.AddContent(22, index + 1);
                    builder.CloseElement();
                    builder.OpenElement(23, "label");
                    builder.AddAttribute(24, "class", "switch");
                    builder.OpenElement(25, "input");
                    builder.AddAttribute(26, "type", "checkbox");
                    builder.AddAttribute(27, "checked", estadosControles[index]);
                    builder.AddAttribute(28, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { estadosControles[index] = (bool)e.Value; }));
                    builder.CloseElement();
                    builder.AddMarkupContent(29, "<span class=\"slider\"></span>");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "modal-buttons-inline");
            builder.OpenElement(32, "button");
            builder.AddAttribute(33, "class", "btn-app btn-app-primary");
            builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Aceptar));
            builder.AddContent(35, "Aceptar");
            builder.CloseElement();
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "class", "btn-app btn-app-secondary");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancelar));
            builder.AddContent(39, "Cancelar");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // The style lays the printer rows out as a vertical list, with each name on the left
            // and its switch on the right.
            builder.AddMarkupContent(40, @"<style>
    .impresoras-lista {
        display: flex;
        flex-direction: column;
        gap: 12px;
        margin-top: 1rem;
    }

    .impresora-item {
        display: flex;
        justify-content: space-between;
        align-items: center;
        font-size: 1rem;
        padding: 6px 0;
    }

</style>");
        }
    }
}
