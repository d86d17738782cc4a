/*
 * Immutable record holding a string Archivo and two integer counts.
 */
namespace Core.Documentos;

public sealed record ResumenZip(string Archivo, int Xml, int Faltantes);
