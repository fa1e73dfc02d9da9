using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;

namespace PrivoLor.Components.Layout;

public partial class DialogReintento : ComponentBase
{
    private bool _visible = false;
    private string _mensaje = "";
    private TaskCompletionSource<bool>? _tcs;

    public async Task MostrarAsync(string mensaje)
    {
        _mensaje = mensaje;
        _visible = true;


        // Continuations run asynchronously so the awaiting caller does not resume inside Aceptar
        // while it completes the task.
        _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        await InvokeAsync(StateHasChanged);
        // The caller stays blocked here until the user presses retry; a second call replaces the
        // pending source.
        await _tcs.Task; // Espera hasta que el usuario pulse Reintentar
    }

    private async Task Aceptar()
    {
        _visible = false;
        await InvokeAsync(StateHasChanged);
        // TrySetResult tolerates a repeated press or a call with no pending prompt.
        _tcs?.TrySetResult(true);
    }
}
