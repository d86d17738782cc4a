using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;

namespace Pruebas;

/// <summary>
/// El cuadro «Guardar como» contestado como lo haría la persona: escribe la ruta en el nombre del
/// archivo y pulsa su botón Guardar.
/// </summary>
public static class GuardarComo
{
    private const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>Llama al método de la página y, al salir el cuadro de guardar, elige <paramref name="ruta"/>.</summary>
    public static JsonElement LlamarGuardando(this Escenario e, string ruta, string objeto, string metodo, params object?[] argumentos)
    {
        // Mientras tanto, el contestador de la ventana no cierra el cuadro por su cuenta.
        var respuesta = e.Ventana.Respuesta;
        e.Ventana.Respuesta = DialogResult.None;
        using var fin = new CancellationTokenSource();
        var contestar = Task.Run(() =>
        {
            while (!fin.IsCancellationRequested && !e.Ventana.EnVentana(() => Contestar(ruta))) Thread.Sleep(50);
        });
        try
        {
            return e.Llamar(objeto, metodo, argumentos);
        }
        finally
        {
            fin.Cancel();
            contestar.Wait();
            e.Ventana.Respuesta = respuesta;
        }
    }

    /// <summary>Los datos de una respuesta buena tras elegir la ruta; si no lo es, falla con su error.</summary>
    public static JsonElement DatosGuardando(this Escenario e, string ruta, string objeto, string metodo, params object?[] argumentos)
    {
        var r = e.LlamarGuardando(ruta, objeto, metodo, argumentos);
        return r.GetProperty("ok").GetBoolean() ? r.GetProperty("datos")
            : throw new InvalidOperationException($"{objeto}.{metodo}: {r.GetProperty("error").GetString()}");
    }

    // El cuadro de archivo de Mono es una forma (CommonDialog.DialogForm) que sabe de qué cuadro es.
    private static bool Contestar(string ruta)
    {
        foreach (var f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (f.GetType().GetField("owner", Privado)?.GetValue(f) is not SaveFileDialog cuadro) continue;
            ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Privado)!.GetValue(cuadro)).Text = ruta;
            ((Button)typeof(FileDialog).GetField("openSaveButton", Privado)!.GetValue(cuadro)).PerformClick();
            return true;
        }
        return false;
    }
}
