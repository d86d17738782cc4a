/*
 * Immutable record with three strings, Clave, Nombre and Tipo, compared by value.
 */
namespace Core.Documentos;

public sealed record ColumnaResultado(string Clave, string Nombre, string Tipo);
