namespace Core.Storage.Empresa;

/// <summary>
/// Estados de una solicitud de descarga.
/// </summary>
public static class EstadoSolicitudSat
{
	/// <summary>
	/// Each value is the constant's own name as a string. Repetir and Repetida below are one letter
	/// apart but mean different states: Repetir means ask the SAT again, Repetida means already
	/// replaced by a newer request.
	/// </summary>
	public const string PorPedir = "PorPedir";
	public const string Pendiente = "Pendiente";
	public const string Descargando = "Descargando";
	public const string Terminada = "Terminada";
	public const string SinDatos = "SinDatos";
	public const string Partida = "Partida";
	public const string Fallida = "Fallida";
	/// <summary>El SAT ya no reconoce la solicitud: se pide de nuevo.</summary>
	public const string Repetir = "Repetir";
	/// <summary>Se reemplazo por una nueva solicitud del mismo periodo y alcance.</summary>
	public const string Repetida = "Repetida";
}

/// <summary>
/// Origen de un registro de operacion (lote, solicitud y jornada). Comparacion ordinal: los valores
/// son PascalCase; no se normalizan ni se cambian.
/// </summary>
public static class OrigenLote
{
	/// <summary>Carga manual del usuario.</summary>
	public const string Manual = "Manual";
	/// <summary>Descarga SAT.</summary>
	public const string Sat = "Sat";
	/// <summary>Periodo guardado.</summary>
	public const string Periodo = "Periodo";
	/// <summary>Captura desde Contpaqi.</summary>
	public const string Contpaqi = "Contpaqi";
}

/// <summary>
/// Por qué existe una solicitud de descarga.
/// </summary>
public static class PropositoSolicitudSat
{
	/// <summary>Descarga real: trae XML y metadata.</summary>
	public const string Descarga = "Descarga";
	/// <summary>Revision: trae metadata para comparar contra local.</summary>
	public const string Revision = "Revision";
	/// <summary>Consulta manual de folio.</summary>
	public const string Folio = "Folio";
	/// <summary>Verificación de un periodo en curso.</summary>
	public const string Periodo = "Periodo";
	/// <summary>Ejercicio completo.</summary>
	public const string Ejercicio = "Ejercicio";
	/// <summary>CFDI de retención.</summary>
	public const string Retenciones = "Retenciones";
}

/// <summary>
/// Resultado de registrar un archivo XML.
/// </summary>
public static class ResultadoArchivo
{
	/// <summary>
	/// Duplicado here is a string constant, separate from the ResultadoCargaAdd.Duplicado enum
	/// member of the same name; the two are different types.
	/// </summary>
	public const string Nuevo = "Nuevo";
	public const string Duplicado = "Duplicado";
	public const string Rechazado = "Rechazado";
	public const string Ignorado = "Ignorado";
}
