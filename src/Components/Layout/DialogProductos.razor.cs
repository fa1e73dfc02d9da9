/*
 * Backs a product picker dialog that returns a chosen product to the parent through OnAceptar, or
 * reports a cancel through OnCancelar. The shown list is refiltered whenever parameters arrive,
 * the search text changes or Enter is pressed. A product can be opened in an info view, from which
 * it can be ordered directly. Allergen names come from decoding a 0/1 flag string against a fixed
 * list.
 */
using Maitre7Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace PrivoLor.Components.Layout;

using System;
using System.Collections.Generic;
using System.Linq;

public partial class DialogProductos
{
    // Alérgenos en orden del campo Prod.Alergenos
    private static readonly string[] _mapaAlergenos = new[]
    {
        "Gluten","Crustáceos","Huevos","Pescados","Cacahuetes","Soja","Lácteos",
        "Frutos de cáscara","Apio","Mostaza","Sésamo","Sulfitos","Moluscos","Altramuces"
    };

    /// <summary>
    /// Recibe la cadena de 0/1 del producto y devuelve solo los alérgenos marcados '1'.
    /// </summary>
    private static IEnumerable<string> ObtenerAlergenos(string? cadena)
    {
        if (string.IsNullOrWhiteSpace(cadena)) yield break;
        // Reads only positions present in both the flags and the name list, so "0010" yields just
        // Huevos and any flags after the fourteenth are ignored.
        int limite = Math.Min(cadena.Length, _mapaAlergenos.Length);
        for (int i = 0; i < limite; i++)
        {
            if (cadena[i] == '1') yield return _mapaAlergenos[i];
        }
    }

    /// <summary>
    /// Devuelve una cadena tipo "Gluten · Huevos" o null si no hay alérgenos.
    /// </summary>
    private static string? FormatearAlergenos(string? cadena)
    {
        var lista = ObtenerAlergenos(cadena).ToList();
        // Flags "101" give "Gluten · Huevos", while a string with no '1' gives null rather than an
        // empty string.
        return lista.Count > 0 ? string.Join(" · ", lista) : null;
    }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter] public bool Visible { get; set; }
    [Parameter] public List<ProductoDTO> Productos { get; set; } = new();
    [Parameter] public EventCallback OnCancelar { get; set; }
    [Parameter] public EventCallback<ProductoDTO> OnAceptar { get; set; }

    private string FiltroBusqueda { get; set; } = "";
    private List<ProductoDTO> ProductosFiltrados { get; set; } = new();
    private ProductoDTO? ProductoSeleccionado { get; set; }

    private bool mostrarDialogoInfoProducto;


    /// <summary>
    /// Keeps ProductosFiltrados in step whenever the parent passes a new Productos list.
    /// </summary>
    protected override void OnParametersSet()
    {
        FiltrarProductos();
    }

    private void FiltrarProductos()
    {
        if (string.IsNullOrWhiteSpace(FiltroBusqueda))
        {
            // With a blank search, the shown list is the same list object as Productos, not a
            // copy.
            ProductosFiltrados = Productos;
            return;
        }

        // Name matching ignores case, and the code is compared as text, so "12" matches any code
        // whose text contains 12.
        string filtro = FiltroBusqueda.Trim().ToLower();
        ProductosFiltrados = Productos
            .Where(p => p.Nombre.ToLower().Contains(filtro) ||
                        p.Codigo.ToString().Contains(filtro))
            .ToList();
    }

    private async Task ActualizarBusqueda(ChangeEventArgs e)
    {
        FiltroBusqueda = e.Value?.ToString() ?? "";
        FiltrarProductos();
    }

    private void AbrirInfoProducto(ProductoDTO producto)
    {
        ProductoSeleccionado = producto;
        mostrarDialogoInfoProducto = true;
    }

    private void CerrarInfoProducto()
    {
        mostrarDialogoInfoProducto = false;
    }
    private async Task PedirProductoDesdeInfo(ProductoDTO producto)
    {
        // Closes the info view, then reports the product to the parent as the dialog's selection.
        mostrarDialogoInfoProducto = false;
        await OnAceptar.InvokeAsync(producto);
    }

    private async Task Cancelar()
    {
        await OnCancelar.InvokeAsync();
    }

    private async Task DetectarEnter(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            FiltrarProductos(); // Vuelve a filtrar por si cambiaste el texto
            // After refiltering, calls the host page script function blurActiveElement, which must
            // be defined there.
            await JS.InvokeVoidAsync("blurActiveElement");
        }
    }
}
