using System;

namespace UI.Bridge;

/// <summary>`IProgress` que llama a la acción directamente, en el mismo hilo que informa el avance.</summary>
internal sealed class Progreso<T> : IProgress<T>
{
    private readonly Action<T> _accion;
    public Progreso(Action<T> accion) => _accion = accion;
    /// <summary>
    /// Runs the action right away on the reporting thread; unlike Progress&lt;T&gt;, nothing is
    /// posted to the UI thread.
    /// </summary>
    public void Report(T valor) => _accion(valor);
}
