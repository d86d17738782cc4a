/*
 * Describes one document column as a positional record of text values, a string array of views and
 * optional flags.
 */
namespace Core.Documentos;
/// <summary>
/// Record equality compares Vistas by array reference, so two records holding equal but separate
/// arrays are unequal.
/// </summary>
public sealed record ColumnaDocumento(
    string Clave,
    string Nombre,
    string Grupo,
    string Tipo,
    string Sql,
    string[] Vistas,
    bool PorOmision = false,
    bool RequiereContabilidad = false,
    string SqlEspejo = null,
    string RequiereSistema = null,
    bool? Lado = null);
