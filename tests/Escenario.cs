using System.Reflection;
using System.Text.Json;

namespace Pruebas;

/// <summary>
/// La ventana principal con una sesión abierta por los mismos objetos que usa la página: conexión
/// guardada, administrador dentro y, si se pide, una empresa abierta.
/// </summary>
public sealed class Escenario : IDisposable
{
    /// <summary>El administrador que la base general trae de inicio, sin contraseña.</summary>
    public const string Administrador = "ADMINISTRADOR";

    public Ventana Ventana { get; } = new();

    /// <summary>Llama un método de un objeto de la página, como ella: la respuesta es {ok, datos, error}.</summary>
    public JsonElement Llamar(string objeto, string metodo, params object?[] argumentos)
    {
        var o = Ventana.Objetos()![objeto];
        var m = o.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Single(x => x.Name == metodo && x.GetParameters().Length == argumentos.Length);
        var r = m.Invoke(o, argumentos);
        var json = r is Task<string> t ? t.GetAwaiter().GetResult() : (string)r!;
        return JsonDocument.Parse(json).RootElement;
    }

    /// <summary>Los datos de una respuesta buena; si no lo es, falla con su error.</summary>
    public JsonElement Datos(string objeto, string metodo, params object?[] argumentos)
    {
        var r = Llamar(objeto, metodo, argumentos);
        if (!r.GetProperty("ok").GetBoolean())
            throw new InvalidOperationException($"{objeto}.{metodo}: {r.GetProperty("error").GetString()}");
        return r.GetProperty("datos");
    }

    /// <summary>Guarda la conexión al sustituto de SQL Server y entra como administrador.</summary>
    public Escenario Entrar()
    {
        Datos("app", "ProbarYGuardarConexion", Base.Servidor, "sa", "sa", false, "", "", "");
        Datos("app", "EstadoArranque");
        Datos("sesion", "Entrar", Administrador, "");
        return this;
    }

    /// <summary>Abre la empresa de ese RFC (la da de alta si no existe); da su Id.</summary>
    public int Empresa(string rfc, string razonSocial = "EMPRESA DE PRUEBA")
    {
        var empresa = Datos("empresas", "Listar").EnumerateArray()
            .FirstOrDefault(e => e.GetProperty("rfc").GetString() == rfc);
        var id = empresa.ValueKind == JsonValueKind.Undefined
            ? Datos("empresas", "Alta", rfc, razonSocial).GetProperty("id").GetInt32()
            : empresa.GetProperty("id").GetInt32();
        Datos("empresas", "Abrir", id);
        return id;
    }

    public void Dispose() => Ventana.Dispose();
}
