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
        // while it completes the task. A second call while one is pending waits on the same
        // source, so one press on retry releases both callers.
        if (_tcs is null || _tcs.Task.IsCompleted)
            _tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var tcs = _tcs;

        await InvokeAsync(StateHasChanged);
        // The caller stays blocked here until the user presses retry.
        await tcs.Task; // Espera hasta que el usuario pulse Reintentar
    }

    private async Task Aceptar()
    {
        _visible = false;
        await InvokeAsync(StateHasChanged);
        // TrySetResult tolerates a repeated press or a call with no pending prompt.
        _tcs?.TrySetResult(true);
    }
}
