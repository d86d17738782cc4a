/*
 * Immutable record grouping column descriptions, object-array rows, two integer counts, decimal
 * sums keyed by string, and a string list.
 */
namespace Core.Documentos;

using System.Collections.Generic;

public sealed record ResultadoDocumentos(
    List<ColumnaResultado> Columnas,
    List<object[]> Filas,
    int Total,
    int Comprobantes,
    Dictionary<string,decimal> Sumas,
    List<string> Monedas);
