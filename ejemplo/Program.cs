using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using UI.Forms;

namespace Ejemplo;

/// <summary>
/// Hace la parte de la página: crea la ventana principal como el programa, toma los objetos que la
/// ventana registró y llama, por cada renglón de la entrada, <c>objeto Metodo [argumentos JSON]</c>;
/// imprime la respuesta JSON de cada llamada. No pasa por el candado de licencia: corre detrás de él.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main()
    {
        FormPrincipal? ventana = null;
        var lista = new ManualResetEventSlim();
        var hilo = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            ventana = new FormPrincipal();
            ventana.Shown += (_, _) => lista.Set();
            Application.Run(ventana);
        });
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.IsBackground = true;
        hilo.Start();
        lista.Wait();

        var objetos = Objetos(ventana!);
        if (objetos is null)
        {
            Console.Error.WriteLine("La ventana no registró los objetos de la página.");
            return 1;
        }
        Console.Error.WriteLine("Objetos: " + string.Join(", ", objetos.Keys) + ". Escribe: objeto Metodo [argumentos JSON]");

        string? renglon;
        while ((renglon = Console.ReadLine()) is not null)
        {
            // %SQL_SERVIDOR% y demás variables del entorno se expanden, como en Windows.
            renglon = Environment.ExpandEnvironmentVariables(renglon.Trim());
            if (renglon.Length == 0 || renglon.StartsWith("#", StringComparison.Ordinal)) continue;
            Console.WriteLine(Llamar(objetos, renglon));
        }
        ventana!.Invoke(new Action(() => ventana.Close()));
        return 0;
    }

    /// <summary>Los objetos registrados en el navegador, en cuanto la ventana los tiene.</summary>
    private static IReadOnlyDictionary<string, object>? Objetos(FormPrincipal ventana)
    {
        for (var i = 0; i < 200; i++)
        {
            var objetos = ventana.Navegador?.ObjetosHost;
            if (objetos is { Count: > 0 }) return objetos;
            Thread.Sleep(50);
        }
        return null;
    }

    /// <summary>Llama un método como la página: los argumentos JSON toman el tipo de cada parámetro.</summary>
    internal static string Llamar(IReadOnlyDictionary<string, object> objetos, string renglon)
    {
        var partes = renglon.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length < 2 || !objetos.TryGetValue(partes[0], out var objeto))
            return "Escribe: objeto Metodo [argumentos JSON]; objetos: " + string.Join(", ", objetos.Keys);
        var argumentos = partes.Length == 3 ? JsonDocument.Parse(partes[2]).RootElement.EnumerateArray().ToList() : [];
        var metodo = objeto.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == partes[1] && m.GetParameters().Length == argumentos.Count);
        if (metodo is null) return $"{partes[0]} no tiene {partes[1]} con {argumentos.Count} argumentos.";
        var valores = metodo.GetParameters()
            .Select((p, i) => JsonSerializer.Deserialize(argumentos[i].GetRawText(), p.ParameterType))
            .ToArray();
        var respuesta = metodo.Invoke(objeto, valores);
        return respuesta is Task<string> tarea ? tarea.GetAwaiter().GetResult() : respuesta?.ToString() ?? "null";
    }
}
