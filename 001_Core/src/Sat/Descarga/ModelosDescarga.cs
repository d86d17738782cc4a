namespace Core.Sat.Descarga;

/// <summary>
/// Tipo de descarga: comprobantes emitidos, recibidos o la descarga por folio.
/// </summary>
public enum TipoDescarga
{
    /// <summary>
    /// Values count from 0 in declaration order, so reordering changes any stored numeric value.
    /// </summary>
    Emitidos,
    Recibidos,
    /// <summary>
    /// Folio pairs with PeticionDescarga.Folio, the UUID of the invoice to fetch.
    /// </summary>
    Folio
}

/// <summary>
/// Permite descargar los comprobantes fiscales en XML o solo su metadata.
/// </summary>
public enum ContenidoDescarga
{
    /// <summary>
    /// CFDI narrows EstadoComprobante to Vigente only when combined with Recibidos.
    /// </summary>
    CFDI,
    Metadata
}

/// <summary>
/// Reúne los datos de una solicitud de descarga masiva.
/// </summary>
public sealed record PeticionDescarga(
    /// <summary>Tipo de comprobantes a descargar.</summary>
    TipoDescarga Tipo,
    /// <summary>Contenido que se desea descargar.</summary>
    ContenidoDescarga Contenido,
    /// <summary>Fecha y hora inicial del periodo a descargar.</summary>
    DateTime Desde,
    /// <summary>Fecha y hora final del periodo a descargar.</summary>
    DateTime Hasta,
    bool Revision = false,
    /// <summary>UUID del comprobante para la descarga por folio.</summary>
    Guid? Folio = null,
    bool Periodo = false,
    bool Ejercicio = false,
    bool Retenciones = false)
{
    /// <summary>Estado de los comprobantes que incluirá la solicitud: Vigente cuando se piden XML recibidos y Todos en cualquier otro caso.</summary>
    public string EstadoComprobante => Tipo == TipoDescarga.Recibidos && Contenido == ContenidoDescarga.CFDI ? "Vigente" : "Todos";
}

/// <summary>
/// Respuesta del SAT a una solicitud de descarga masiva: el código de estatus, su mensaje y el
/// identificador de la solicitud que se usa después para verificarla.
/// </summary>
public sealed record RespuestaSolicitud(int CodEstatus, string Mensaje, string IdSolicitud);
