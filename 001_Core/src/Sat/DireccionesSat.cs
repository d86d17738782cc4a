namespace Core.Sat;

/// <summary>
/// Las direcciones de los servicios del SAT salen de una variable de entorno por servicio; sin ella
/// se usa la dirección que nombra el código. La variable da una dirección base y la del código se
/// cuelga de ella con su servidor y su ruta: con <c>XMLAUDITOR_SAT_ESTATUS=http://127.0.0.1:5000/</c>,
/// <c>https://consultaqr.facturaelectronica.sat.gob.mx/ConsultaCFDIService.svc</c> se pide a
/// <c>http://127.0.0.1:5000/consultaqr.facturaelectronica.sat.gob.mx/ConsultaCFDIService.svc</c>.
/// Así un solo valor sirve a los cuatro servicios de la descarga y a sus hermanos de Retenciones,
/// que se distinguen por el servidor.
/// </summary>
public static class DireccionesSat
{
    /// <summary>Autenticación, solicitud, verificación y descarga masiva (CFDI y Retenciones).</summary>
    public const string VariableDescarga = "XMLAUDITOR_SAT_DESCARGA";

    /// <summary>La consulta del estatus de un CFDI (ConsultaCFDIService).</summary>
    public const string VariableEstatus = "XMLAUDITOR_SAT_ESTATUS";

    /// <summary>El listado completo del artículo 69-B.</summary>
    public const string VariableLista69B = "XMLAUDITOR_SAT_69B";

    /// <summary>El repositorio de certificados (rdc).</summary>
    public const string VariableCertificados = "XMLAUDITOR_SAT_CERTIFICADOS";

    /// <summary>La dirección que se usa en lugar de <paramref name="direccion"/>, según la variable.</summary>
    public static string De(string variable, string direccion)
    {
        var raiz = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrWhiteSpace(raiz)) return direccion;
        var esquema = direccion.IndexOf("://", StringComparison.Ordinal);
        return raiz.Trim().TrimEnd('/') + "/" + (esquema < 0 ? direccion : direccion[(esquema + 3)..]);
    }
}
