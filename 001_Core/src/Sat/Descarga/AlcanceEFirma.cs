using System.Text.Json.Serialization;

namespace Core.Sat.Descarga;

/// <summary>
/// Alcance de la llave cifrada de la e.firma: del usuario actual o del equipo.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AlcanceEFirma
{
	/// <summary>Del usuario actual.</summary>
	Usuario,
	/// <summary>Del equipo.</summary>
	Equipo
}
