namespace Core.Revision;

/// <summary>
/// Gravedad de un hallazgo de revision de la empresa.
/// </summary>
public static class Gravedad
{
	/// <summary>Sospechosos de datos corruptos.</summary>
	public const string Grave = "Grave";
	/// <summary>El caso comun: falta informacion que no impide analizar.</summary>
	public const string Advertencia = "Advertencia";
	/// <summary>Contexto informativo.</summary>
	public const string Info = "Info";
}
