using Core.Contpaqi;
using Npgsql;

namespace Pruebas;

/// <summary>
/// Una empresa de CONTPAQi en el sustituto (<see cref="ContpaqiSustituto"/>): su base de Contabilidad con sus parámetros,
/// su ADD en el directorio y, si se pide, su empresa de Comercial, con las filas de los catálogos que las nombran.
/// </summary>
public sealed class EmpresaCt
{
    public Guid Add { get; } = Guid.NewGuid();
    public Guid GuidEmpresa { get; } = Guid.NewGuid();
    public string Ct { get; }
    public string? Comercial { get; }
    public string Enlace => "ADD:" + Add;
    public string Metadata => ContpaqiSustituto.Metadata(Add);
    public string Contenido => ContpaqiSustituto.Contenido(Add);

    public EmpresaCt(string rfc, bool conComercial = false, bool conContabilidad = true)
    {
        var sufijo = Guid.NewGuid().ToString("N").Substring(0, 8);
        Ct = "ct" + rfc + "_" + sufijo;
        Comercial = conComercial ? "adCom" + sufijo : null;
        ContpaqiSustituto.Crear(conContabilidad ? Ct : null, Comercial, add: Add);
        Sql("DB_Directory", "INSERT INTO dbo.\"DatabaseDirectory\" VALUES (@p0, '', @p1, @p2, @p3, @p4, NULL, NULL)",
            Add, "Empresa " + rfc, rfc, Metadata, Contenido);
        if (conContabilidad)
        {
            Sql(Ct, "INSERT INTO dbo.\"Parametros\" VALUES (@p0, @p1, @p2)", rfc, Add, GuidEmpresa);
            Sql("GeneralesSQL", "INSERT INTO dbo.\"ListaEmpresas\" VALUES (@p0, @p1)", "Empresa " + rfc, Ct);
            Sql("DB_Directory", "INSERT INTO dbo.\"Owners\" VALUES (@p0, @p1, 'CONTABILIDAD')", GuidEmpresa, Add);
        }
        if (Comercial is not null)
        {
            var guidComercial = Guid.NewGuid();
            Sql("CompacWAdmin", "INSERT INTO dbo.\"Empresas\" VALUES ((SELECT count(*) + 2 FROM dbo.\"Empresas\"), @p0, @p1)",
                "Comercial " + rfc, @"C:\Compac\Empresas\" + Comercial + @"\");
            Sql(Comercial, "INSERT INTO dbo.\"admParametros\" VALUES (@p0, @p1, @p2)", rfc, Add.ToString(), guidComercial.ToString());
            Sql("DB_Directory", "INSERT INTO dbo.\"Owners\" VALUES (@p0, @p1, 'COMERCIAL')", guidComercial, Add);
            Sql(Comercial, "INSERT INTO dbo.\"admDocumentosModelo\" VALUES (4, 'Factura')");
        }
        SincronizacionAdd.OlvidarCatalogos();
    }

    /// <summary>Una factura que timbró Comercial (serie A, folio 15), cancelada o no.</summary>
    public void TimbradaEnComercial(Guid uuid, bool cancelada)
    {
        Sql(Comercial!, "INSERT INTO dbo.\"admDocumentos\" VALUES (7, 'A', 15, '2024-03-01', @p0)", cancelada ? 1 : 0);
        Sql(Comercial!, "INSERT INTO dbo.\"admFoliosDigitales\" VALUES (4, 7, @p0)", uuid.ToString().ToUpperInvariant());
    }

    /// <summary>Una empresa de Nóminas del RFC (su RFC en tres partes, como lo guarda Nóminas) con esos recibos timbrados.</summary>
    public static void Nominas(string rfc, IEnumerable<Guid> recibos)
    {
        var nombre = "nom" + Guid.NewGuid().ToString("N").Substring(0, 8);
        ContpaqiSustituto.Crear(nominas: nombre);
        Sql("nomGenerales", "INSERT INTO dbo.\"NOM10000\" VALUES ((SELECT count(*) + 2 FROM dbo.\"NOM10000\"), @p0, @p1, @p2, @p3, @p4, @p5, @p6)",
            "Nóminas " + rfc, nombre, Guid.NewGuid().ToString(), rfc[..^9], DateTime.ParseExact(rfc[^9..^3], "yyMMdd", null), rfc[^3..], Guid.NewGuid().ToString());
        var id = 1;
        foreach (var uuid in recibos)
            Sql(nombre, "INSERT INTO dbo.\"nom10043\" VALUES (@p0, @p1, 1, '2024-03-15')", id++, uuid.ToString().ToUpperInvariant());
        SincronizacionAdd.OlvidarCatalogos();
    }

    /// <summary>Un documento CFDI en el ADD, con su XML como lo guarda CONTPAQi (gzip en Base-64); da su GuidDocument.</summary>
    public Guid Documento(Guid uuid, DateTime fecha, byte[] xml)
    {
        var guid = Guid.NewGuid();
        Sql(Metadata, "INSERT INTO dbo.\"Documento\" VALUES (@p0, 'CFDI', NULL)", guid);
        Sql(Metadata, "INSERT INTO dbo.\"Comprobante\" (\"GuidDocument\", \"UUID\", \"Fecha\") VALUES (@p0, @p1, @p2)", guid, uuid, fecha);
        using var ms = new MemoryStream();
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
            gz.Write(xml, 0, xml.Length);
        Sql(Contenido, "INSERT INTO dbo.\"DocumentContent\" VALUES (@p0, @p1)", guid, Convert.ToBase64String(ms.ToArray()));
        return guid;
    }

    /// <summary>
    /// Una póliza de Contabilidad (Diario 25 del mes de <paramref name="fecha"/>) con un CFDI asociado a ella y otro a uno
    /// de sus movimientos, como los asocia CONTPAQi (el UUID en mayúsculas).
    /// </summary>
    public void Poliza(DateTime fecha, Guid deLaPoliza, Guid deUnMovimiento)
    {
        var poliza = Guid.NewGuid();
        var movimiento = Guid.NewGuid();
        Sql(Ct, "INSERT INTO dbo.\"TiposPolizas\" VALUES (3, 'Diario')");
        Sql(Ct, "INSERT INTO dbo.\"Polizas\" VALUES (10, @p0, @p1, @p2, 3, 25)", poliza, fecha.Year, fecha.Month);
        Sql(Ct, "INSERT INTO dbo.\"MovimientosPoliza\" VALUES (10, @p0)", movimiento);
        Sql(Ct, "INSERT INTO dbo.\"AsocCFDIs\" VALUES (@p0, @p1), (@p2, @p3)",
            poliza, deLaPoliza.ToString().ToUpperInvariant(), movimiento, deUnMovimiento.ToString().ToUpperInvariant());
    }

    /// <summary>Corre una orden directa (sin el sustituto de SQL Server) en una base del servidor de las pruebas.</summary>
    public static void Sql(string baseDatos, string sql, params object?[] valores) => Valor(baseDatos, sql, valores);

    /// <summary>El primer valor de una consulta directa.</summary>
    public static object? Valor(string baseDatos, string sql, params object?[] valores)
    {
        using var cn = ContpaqiSustituto.Abrir(baseDatos);
        using var cmd = new NpgsqlCommand(sql, cn);
        for (var i = 0; i < valores.Length; i++) cmd.Parameters.AddWithValue("p" + i, valores[i] ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }
}
