using Microsoft.Data.SqlClient;

namespace Core.Contpaqi;

/// <summary>
/// Los datos de una empresa para el ADD: su base de contabilidad, su GUID, su RFC
/// y las bases de metadatos y contenido de documentos y de otros archivos.
/// </summary>
public sealed record EmpresaAdd(
    string BaseContabilidad, Guid GuidAdd, string Rfc,
    string DocumentosMetadata, string DocumentosContenido, string OtrosMetadata, string OtrosContenido);

/// <summary>Ganchos para pruebas de la carga al ADD.</summary>
public sealed record GanchosPruebaAdd(
    bool OmitirRevisionDeDuplicados = false,
    Action<SqlConnection, SqlTransaction>? AntesDeCargar = null,
    Action<SqlConnection, SqlTransaction, Guid>? AlTerminar = null,
    bool PermitirCfdi33 = false);

/// <summary>El resultado de cargar un documento en el ADD.</summary>
public sealed record CargaAdd(ResultadoCargaAdd Resultado, Guid? GuidDocumento, string? Detalle);
