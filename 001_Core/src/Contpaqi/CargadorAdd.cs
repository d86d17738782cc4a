using System.Data;
using System.IO.Compression;
using Core.Cfdi;
using Microsoft.Data.SqlClient;

namespace Core.Contpaqi;

/// <summary>
/// Escribe en el ADD de CONTPAQi lo que <see cref="SincronizacionAdd"/> lee de vuelta. Un documento del ADD vive en
/// dos bases que nombra el directorio (<c>DB_Directory.dbo.DatabaseDirectory</c>):
/// <list type="bullet">
/// <item>la de metadatos (<c>DB_DocumentsMetadata</c>): <c>dbo.Documento</c> (<c>GuidDocument</c>, <c>Type</c> = 'CFDI',
/// <c>MetadataEstatusApp</c>) y <c>dbo.Comprobante</c> (<c>GuidDocument</c>, <c>UUID</c>, <c>Fecha</c> y, al
/// cancelarse, <c>FechaCancelacion</c>, <c>EsCancelable</c>, <c>EstatusCancelacion</c>);</item>
/// <item>la de contenido (<c>DB_DocumentsContent</c>): <c>dbo.DocumentContent</c> (<c>GuidDocument</c>, <c>Content</c>:
/// el XML en gzip y Base-64).</item>
/// </list>
/// Cada documento se escribe en una sola transacción: o quedan sus tres filas o no queda ninguna.
/// </summary>
public static class CargadorAdd
{
    /// <summary>
    /// Errores de SQL Server tras los que no quedó nada escrito y basta con volver a intentar: tiempo agotado (-2),
    /// víctima de un interbloqueo (1205) y espera de un candado agotada (1222).
    /// </summary>
    private static readonly int[] Transitorios = [-2, 1205, 1222];

    /// <summary>Lo que se espera a un candado de CONTPAQi, en milisegundos, antes de dejar el documento para la siguiente vuelta.</summary>
    private const int EsperaCandado = 30000;

    /// <summary>El estatus que deja en el ADD un documento marcado como cancelado.</summary>
    private const string Cancelado = "Cancelado";

    /// <summary>
    /// Los datos del ADD de un enlace: <c>ADD:&lt;guid&gt;</c> (el ADD mismo) o el nombre de una base de Contabilidad,
    /// que lleva a su ADD por el GuidDSL de sus parámetros. Las bases de documentos son las que el directorio nombra hoy
    /// para ese ADD, la copia vigente en la que se escribe.
    /// </summary>
    /// <exception cref="FormatException">Un enlace <c>ADD:</c> sin un GUID válido.</exception>
    /// <exception cref="InvalidOperationException">La empresa no tiene ADD o el directorio no lo conoce.</exception>
    public static EmpresaAdd Resolver(SqlConnection cn, string baseContabilidad)
    {
        var enlace = (baseContabilidad ?? "").Trim();
        if (enlace.Length == 0)
            throw new InvalidOperationException("Falta decir qué empresa de CONTPAQi.");
        var esAdd = enlace.StartsWith("ADD:", StringComparison.OrdinalIgnoreCase);

        Guid guid;
        string? rfc = null;
        if (esAdd)
            guid = Guid.Parse(enlace["ADD:".Length..]);
        else
        {
            // Una base que no existe lanza SqlException, como en las demás lecturas de parámetros.
            using var cmd = new SqlCommand("SELECT TOP 1 CAST(GuidDSL AS nvarchar(64)), RFC FROM [" + enlace.Replace("]", "]]") + "].dbo.Parametros", cn);
            using var r = cmd.ExecuteReader();
            if (!r.Read())
                throw new InvalidOperationException($"La empresa de Contabilidad {enlace} no tiene sus parámetros.");
            if (r.IsDBNull(0) || !Guid.TryParse(r.GetString(0), out guid))
                throw new InvalidOperationException($"La empresa de Contabilidad {enlace} no tiene ADD.");
            rfc = r.IsDBNull(1) ? null : r.GetString(1).Trim().ToUpperInvariant();
        }

        using var q = new SqlCommand(
            "IF DB_ID('DB_Directory') IS NOT NULL\r\n" +
            "SELECT TOP 1 ISNULL(NULLIF(Alias, ''), NombreEmpresa), RFC, DB_DocumentsMetadata, DB_DocumentsContent, DB_OthersMetadata, DB_OthersContent\r\n" +
            "FROM DB_Directory.dbo.DatabaseDirectory WHERE GuidCompany = @g", cn);
        q.Parameters.AddWithValue("@g", guid);
        using var d = q.ExecuteReader();
        if (!d.Read())
            throw new InvalidOperationException($"El ADD de {enlace} no está en el directorio de CONTPAQi (DB_Directory).");
        string? Texto(int i) => d.IsDBNull(i) ? null : d.GetString(i).Trim() is { Length: > 0 } t ? t : null;
        var metadata = Texto(2) ?? throw new InvalidOperationException($"El ADD de {enlace} no tiene base de documentos.");
        var contenido = Texto(3) ?? throw new InvalidOperationException($"El ADD de {enlace} no tiene base del contenido de sus documentos.");

        // Un enlace ADD: se nombra como lo muestra la lista de empresas (su alias o su nombre); uno de Contabilidad, por su base.
        return new EmpresaAdd(
            esAdd ? Texto(0) ?? guid.ToString() : enlace,
            guid,
            rfc is { Length: > 0 } ? rfc : Texto(1)?.ToUpperInvariant() ?? "",
            metadata, contenido, Texto(4), Texto(5));
    }

    /// <summary>
    /// Deja la conexión lista para escribir junto a CONTPAQi: un error deshace la transacción completa
    /// (XACT_ABORT), un candado de CONTPAQi se espera a lo más <see cref="EsperaCandado"/> ms (error 1222) y, en un
    /// interbloqueo, la que pierde es esta sesión (error 1205), no la del usuario de CONTPAQi.
    /// </summary>
    public static void PrepararSesion(SqlConnection cn)
    {
        using var cmd = new SqlCommand($"SET XACT_ABORT ON; SET LOCK_TIMEOUT {EsperaCandado}; SET DEADLOCK_PRIORITY LOW;", cn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Mete un CFDI 4.0 al ADD: su documento, su comprobante y su XML. Un UUID que ya está en el ADD no se repite.
    /// Lo que no es un CFDI timbrado, no es de la empresa del ADD o no es 4.0 (ni 3.3 con
    /// <see cref="GanchosPruebaAdd.PermitirCfdi33"/>) no se escribe. Un error de SQL que no sea pasajero se lanza, sin
    /// dejar nada escrito.
    /// </summary>
    public static CargaAdd Cargar(SqlConnection cn, EmpresaAdd add, byte[] xml, GanchosPruebaAdd? ganchos = null)
    {
        CfdiLeido cfdi;
        try { cfdi = LectorCfdi.Leer(xml); }
        catch (CfdiIgnoradoException ex) { return new CargaAdd(ResultadoCargaAdd.NoSoportado, null, ex.Message); }
        catch (CfdiInvalidoException ex) { return new CargaAdd(ResultadoCargaAdd.Rechazado, null, ex.Message); }

        if (cfdi.Version != "4.0" && !(cfdi.Version == "3.3" && ganchos?.PermitirCfdi33 == true))
            return new CargaAdd(ResultadoCargaAdd.NoSoportado, null, $"CFDI {cfdi.Version}: al ADD se manda la versión 4.0.");

        var rfc = add.Rfc.Trim().ToUpperInvariant();
        if (cfdi.RfcEmisor != rfc && cfdi.RfcReceptor != rfc)
            return new CargaAdd(ResultadoCargaAdd.NoEsDeLaEmpresa, null,
                $"Ni el emisor ({cfdi.RfcEmisor}) ni el receptor ({cfdi.RfcReceptor}) es {rfc}, la empresa de este ADD.");

        var metadata = Base(add.DocumentosMetadata);
        var contenido = Base(add.DocumentosContenido);
        var texto = Contenido(xml);
        try
        {
            using var tx = cn.BeginTransaction();
            ganchos?.AntesDeCargar?.Invoke(cn, tx);

            if (ganchos?.OmitirRevisionDeDuplicados != true)
            {
                // UPDLOCK y HOLDLOCK: hasta que termine la transacción nadie más mete ese UUID.
                using var ya = new SqlCommand($"SELECT TOP 1 GuidDocument FROM {metadata}.dbo.Comprobante WITH (UPDLOCK, HOLDLOCK) WHERE UUID = @u", cn, tx);
                ya.Parameters.AddWithValue("@u", cfdi.Uuid);
                // Nothing was written, so leaving the using rolls back and releases the lock.
                if (ya.ExecuteScalar() is Guid existente)
                    return new CargaAdd(ResultadoCargaAdd.Duplicado, existente, "Ya estaba en el ADD.");
            }

            var guid = Guid.NewGuid();
            // MetadataEstatusApp queda vacío: el estatus lo pone CONTPAQi, o MarcarCancelado.
            using (var cmd = new SqlCommand(
                $"INSERT INTO {metadata}.dbo.Documento (GuidDocument, Type, MetadataEstatusApp) VALUES (@g, 'CFDI', NULL);\r\n" +
                $"INSERT INTO {metadata}.dbo.Comprobante (GuidDocument, UUID, Fecha) VALUES (@g, @u, @f);\r\n" +
                $"INSERT INTO {contenido}.dbo.DocumentContent (GuidDocument, Content) VALUES (@g, @c);", cn, tx) { CommandTimeout = 120 })
            {
                cmd.Parameters.AddWithValue("@g", guid);
                cmd.Parameters.AddWithValue("@u", cfdi.Uuid);
                cmd.Parameters.Add("@f", SqlDbType.DateTime).Value = cfdi.Fecha == DateTime.MinValue ? DBNull.Value : cfdi.Fecha;
                cmd.Parameters.Add("@c", SqlDbType.NVarChar).Value = texto;
                cmd.ExecuteNonQuery();
            }

            ganchos?.AlTerminar?.Invoke(cn, tx, guid);
            tx.Commit();
            return new CargaAdd(ResultadoCargaAdd.Cargado, guid, null);
        }
        catch (SqlException ex) when (Transitorios.Contains(ex.Number))
        {
            return new CargaAdd(ResultadoCargaAdd.Reintentar, null, $"CONTPAQi estaba ocupado ({ex.Message}); se vuelve a intentar en la siguiente vuelta.");
        }
    }

    /// <summary>
    /// Marca como cancelados en el ADD los documentos de un UUID, con la fecha de cancelación y lo que el SAT dice
    /// de ella. <paramref name="estatusCancelacion"/> nulo deja el que ya tenía el comprobante.
    /// </summary>
    /// <param name="aunqueYaEste">También vuelve a escribir los que ya estaban marcados como cancelados.</param>
    /// <param name="soloRevisar">Solo dice qué haría, sin escribir nada.</param>
    /// <returns>
    /// <see cref="ResultadoCargaAdd.Cargado"/> si se marcó (o se marcaría), <see cref="ResultadoCargaAdd.Duplicado"/> si ya
    /// estaba marcado, <see cref="ResultadoCargaAdd.Rechazado"/> si el UUID no está en el ADD y
    /// <see cref="ResultadoCargaAdd.Reintentar"/> si CONTPAQi estaba ocupado.
    /// </returns>
    public static CargaAdd MarcarCancelado(SqlConnection cn, EmpresaAdd add, string uuid, DateTime fechaCancelacion,
        string? esCancelable, bool aunqueYaEste, bool soloRevisar, string? estatusCancelacion)
    {
        if (!Guid.TryParse(uuid, out var u))
            return new CargaAdd(ResultadoCargaAdd.Rechazado, null, $"El UUID {uuid} no es válido.");

        var metadata = Base(add.DocumentosMetadata);
        try
        {
            using var tx = cn.BeginTransaction();
            var documentos = new List<(Guid Guid, string? Estatus)>();
            using (var q = new SqlCommand(
                $"SELECT d.GuidDocument, d.MetadataEstatusApp FROM {metadata}.dbo.Documento d WITH (UPDLOCK)\r\n" +
                $"JOIN {metadata}.dbo.Comprobante c ON c.GuidDocument = d.GuidDocument WHERE c.UUID = @u", cn, tx))
            {
                q.Parameters.AddWithValue("@u", u);
                using var r = q.ExecuteReader();
                while (r.Read()) documentos.Add((r.GetGuid(0), r.IsDBNull(1) ? null : r.GetString(1)));
            }
            if (documentos.Count == 0)
                return new CargaAdd(ResultadoCargaAdd.Rechazado, null, "No está en el ADD.");

            var porMarcar = documentos.Where(d => aunqueYaEste || d.Estatus != Cancelado).Select(d => d.Guid).ToList();
            if (porMarcar.Count == 0)
                return new CargaAdd(ResultadoCargaAdd.Duplicado, documentos[0].Guid, "Ya estaba marcado como cancelado.");
            var detalle = $"Cancelado el {fechaCancelacion:dd/MM/yyyy}.";
            // Leaving the using without Commit rolls back, so nothing is written and the locks go.
            if (soloRevisar)
                return new CargaAdd(ResultadoCargaAdd.Cargado, porMarcar[0], detalle);

            var en = string.Join(", ", porMarcar.Select((_, i) => "@d" + i));
            using (var cmd = new SqlCommand(
                $"UPDATE {metadata}.dbo.Documento SET MetadataEstatusApp = @estatus WHERE GuidDocument IN ({en});\r\n" +
                $"UPDATE {metadata}.dbo.Comprobante SET FechaCancelacion = @f, EsCancelable = @e" +
                (estatusCancelacion != null ? ", EstatusCancelacion = @s" : "") + $" WHERE GuidDocument IN ({en});", cn, tx))
            {
                cmd.Parameters.AddWithValue("@estatus", Cancelado);
                cmd.Parameters.Add("@f", SqlDbType.DateTime).Value = fechaCancelacion;
                cmd.Parameters.Add("@e", SqlDbType.NVarChar, 100).Value = (object?)Recortar(esCancelable) ?? DBNull.Value;
                if (estatusCancelacion != null) cmd.Parameters.Add("@s", SqlDbType.NVarChar, 100).Value = Recortar(estatusCancelacion)!;
                for (var i = 0; i < porMarcar.Count; i++) cmd.Parameters.AddWithValue("@d" + i, porMarcar[i]);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return new CargaAdd(ResultadoCargaAdd.Cargado, porMarcar[0], detalle);
        }
        catch (SqlException ex) when (Transitorios.Contains(ex.Number))
        {
            return new CargaAdd(ResultadoCargaAdd.Reintentar, null, $"CONTPAQi estaba ocupado ({ex.Message}); se vuelve a intentar en la siguiente vuelta.");
        }
    }

    /// <summary>El XML como lo guarda el ADD en <c>DocumentContent.Content</c>: en gzip y en Base-64.</summary>
    internal static string Contenido(byte[] xml)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(xml, 0, xml.Length);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>El nombre de una base entre corchetes (un corchete de cierre se dobla).</summary>
    private static string Base(string nombre) => "[" + nombre.Replace("]", "]]") + "]";

    /// <summary>Los textos del SAT caben en 100 caracteres.</summary>
    private static string? Recortar(string? texto) => texto is { Length: > 100 } ? texto[..100] : texto;
}
