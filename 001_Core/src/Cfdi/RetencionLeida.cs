namespace Core.Cfdi;

/// <summary>
/// Retención e Información de Pagos (RetencionesE / RetencionesP). No es un comprobante con
/// conceptos sino un "recuento": qué se le retuvo a quién, en qué periodo y por qué clave.
///
/// Se normaliza a un solo registro lo leído de RetencionPago 1.0 y 2.0.
/// </summary>
public sealed record RetencionLeida(
    Guid Uuid,
    string Version,

    // Quién retiene (el FIRMANTE).
    string RfcEmisor,
    string NombreEmisor,

    // Para quién (a quién se le retuvo).
    string Nacionalidad,        // "Nacional" | "Extranjero"
    string? RfcReceptor,        // null si es extranjero
    string? NumRegIdTrib,       // solo si es extranjero
    string NombreReceptor,

    // Lo que se retuvo y cuándo.
    DateTime FechaExp,
    DateTime FechaTimbrado,
    string CveRetenc,
    string DescRetenc,
    int Ejercicio,
    int MesIni,
    int MesFin,

    // Totales del documento.
    decimal MontoTotOperacion,
    decimal MontoTotGrav,
    decimal MontoTotExent,
    decimal MontoTotRet,

    string FolioInt,
    string? Complementos,       // nombres de los complementos presentes, separados por coma

    IReadOnlyList<ImpuestoRetenidoLeido> Impuestos,
    IReadOnlyList<(string Tipo, Guid Uuid)> Relacionados
);
