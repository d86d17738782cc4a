/*
 * Immutable record bundling view, date range, text and column filters, column list, ordering and
 * paging values; the last three parameters default to null, so callers may leave them out.
 */
namespace Core.Documentos;

using System.Collections.Generic;

public sealed record PedidoDocumentos(
    string Vista,
    bool Emitido,
    System.DateTime? Desde,
    System.DateTime? Hasta,
    string? Texto,
    string? EstatusSat,
    Dictionary<string, string>? FiltrosColumna,
    List<string>? Columnas,
    string? Orden,
    bool Descendente,
    int Pagina,
    int TamanoPagina,
    IReadOnlyCollection<string>? TiposPermitidos = null,
    string? BaseContabilidad = null,
    List<string>? Sistemas = null);
