/*
 * Opens the next accounting period for a company. After checking for an administrator, it reads
 * the current period row from the general database and builds the new row in memory. It then
 * reconciles the old database with the SAT, creates the new database and copies into it only the
 * pending invoices, with their complements and substitutes, and reconciles again. The old row is
 * marked closed and the new row is saved only after all of that returns, so an exception while
 * copying leaves the old period open.
 */
using Core.Cargas;
using Core.Conciliacion;
using Core.Seguridad;
using Core.Storage;
using Core.Storage.Empresa;
using Core.Storage.General;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Core.Empresas;

/// <summary>Abrir el siguiente periodo de una empresa.</summary>
public static class ServicioPeriodos
{
    /// <summary>
    /// Invoice states that count as still pending; only invoices in one of these states are carried
    /// into the new period.
    /// </summary>
    private static readonly string[] Pendientes = ["SinComplemento", "PagoParcial"];

    /// <summary>
    /// El periodo siguiente de una empresa. El anterior queda cerrado; el nuevo arranca con
    /// sólo lo que estaba pendiente: las facturas que siguen esperando complemento.
    /// </summary>
    public static ResumenPeriodo AbrirPeriodoNuevo(UsuarioSesion quien, int empresaId)
    {
        ServicioUsuarios.ExigirAdministrador(quien);
        Empresa anterior;
        Empresa nueva;
        using (var context = GeneralDbContext.Crear(null))
        {
            anterior = context.Empresas.Find(empresaId) ?? throw new InvalidOperationException("La empresa ya no existe.");
            if (anterior.Cerrada)
                throw new InvalidOperationException("Ese periodo ya está cerrado.");

            // Takes the maximum over every period with the same RFC, not just the one being
            // closed, so with periods 1, 2 and 3 on record, closing 2 would still yield 4; the set
            // is never empty because the current row matches.
            var siguiente = context.Empresas
                .Where(e => e.Rfc == anterior.Rfc)
                .Max(e => e.Periodo) + 1;

            // The new row is only built here, not added to this context; it is saved in the later
            // context, together with the closing of the old one.
            nueva = new Empresa
            {
                Rfc = anterior.Rfc,
                RazonSocial = anterior.RazonSocial,
                Periodo = siguiente,
                BaseDatos = ServicioEmpresas.NombreBaseLibre(context, anterior.Rfc, siguiente),
                PeriodoDesde = DateTime.Today,
                BaseAnterior = anterior.BaseDatos,
                FechaAlta = DateTime.Now,
                BaseContabilidad = anterior.BaseContabilidad,
            };
        }

        // El complemento puede haber llegado tarde: un pendiente en el periodo anterior que el
        // SAT ya registró no se ha enterado aquí, y se copiaría como "pendiente" cuando en
        // realidad está pagado. Se concilia con el SAT antes de copiar.
        ServicioConciliacion.Recalcular(anterior.BaseDatos, null);

        // Order matters: the database must exist before copying, and the second reconciliation
        // updates the copied invoices' states in the new base.
        ServicioEmpresas.CrearBase(nueva.BaseDatos);
        var (copiados, complementos, sustitutos) = CopiarPendientes(anterior.BaseDatos, nueva.BaseDatos, quien.Clave);
        ServicioConciliacion.Recalcular(nueva.BaseDatos, null);

        using (var context = GeneralDbContext.Crear(null))
        {
            // Re-read in a fresh context because the first one was disposed; the null-forgiving
            // operator assumes the row was not deleted meanwhile.
            var viejo = context.Empresas.Find(empresaId)!;
            viejo.Cerrada = true;
            viejo.FechaCierre = DateTime.Now;
            viejo.PeriodoHasta = DateTime.Today;
            context.Empresas.Add(nueva);
            context.SaveChanges();
        }

        BitacoraNegocio.Registrar(quien.Clave, "Periodo nuevo",
            $"{anterior.Rfc}: {anterior.BaseDatos} cerrada → {nueva.BaseDatos} ({copiados} facturas pendientes copiadas)");

        // Reads the new row back after SaveChanges has given it its Id.
        return new ResumenPeriodo(ServicioEmpresas.Obtener(nueva.Id)!, copiados, complementos, sustitutos);
    }

    /// <summary>
    /// Las facturas aún pendientes, los complementos que tocan a alguna de ellas y los CFDI
    /// que las sustituyen, copiados con sus XML.
    /// </summary>
    private static (int Copiados, int Complementos, int Sustitutos) CopiarPendientes(string origen, string destino, string usuario)
    {
        List<Guid> pendientes;
        using (var fuente = EmpresaDbContext.Crear(origen))
        using (var nuevo = EmpresaDbContext.Crear(destino))
        {
            // Materialized in memory so the following queries can filter with Contains on this
            // list.
            pendientes = fuente.EstadoFacturas.AsNoTracking()
                .Where(e => Pendientes.Contains(e.Estado))
                .Select(e => e.Uuid)
                .ToList();

            var docs = fuente.DocumentosRelacionados.AsNoTracking()
                .Where(d => pendientes.Contains(d.UuidFactura))
                .ToList();

            // UUIDs of the complements that cite at least one pending invoice; one complement
            // covering several invoices appears once.
            var complementos = docs.Select(d => d.UuidComplemento).Distinct().ToList();
            // CFDI whose relation of type "01" points at a pending invoice are carried over as
            // substitutes.
            var sustitutos = fuente.Relaciones.AsNoTracking()
                .Where(r => r.TipoRelacion == "01" && pendientes.Contains(r.UuidRelacionado))
                .Select(r => r.Uuid)
                .Distinct()
                .ToList();

            // A UUID found in more than one list is copied only once.
            var uuids = pendientes.Concat(complementos).Concat(sustitutos).Distinct().ToList();

            var lote = new Lote
            {
                Fecha = DateTime.Now,
                Usuario = usuario,
                UsuarioWindows = BitacoraNegocio.UsuarioWindows(),
                Equipo = Environment.MachineName,
                Origen = "Periodo",
                Descripcion = "Pendientes copiados del periodo anterior (" + origen + ")",
                Archivos = uuids.Count,
                Nuevos = uuids.Count,
                Terminado = true,
            };
            nuevo.Lotes.Add(lote);
            // Saved first so the batch gets its Id before the copied rows reference it.
            nuevo.SaveChanges();

            // En tandas: una nunca supera el parámetro máximo de SQL Server.
            foreach (var tanda in uuids.Chunk(1000))
            {
                var ids = tanda.ToList();

                // Comprobantes are re-tagged with the new batch and the source base name.
                foreach (var comprobante in fuente.Comprobantes.AsNoTracking().Where(c => ids.Contains(c.Uuid)).ToList())
                {
                    comprobante.LoteId = lote.Id;
                    comprobante.CopiadoDe = origen;
                    nuevo.Comprobantes.Add(comprobante);
                }

                var xmls = fuente.Xmls.AsNoTracking().Where(x => ids.Contains(x.Uuid)).ToList();
                using (var conexion = new SqlConnection(ConfiguracionSql.CadenaEmpresa(destino)))
                {
                    conexion.Open();
                    // Certificates referenced by these XMLs are ensured in the destination before
                    // the XMLs are added; null fingerprints are dropped and duplicates are removed
                    // by their hex form.
                    AlmacenXml.AsegurarCertificados(conexion, null,
                        xmls.Select(static x => AlmacenXml.HuellaCertificado(x.Contenido)).OfType<byte[]>().DistinctBy(Convert.ToHexString)
                            .Select(huella => AlmacenXml.Certificado(origen, huella)));
                }
                nuevo.Xmls.AddRange(xmls);
                nuevo.Encabezados.AddRange(fuente.Encabezados.AsNoTracking().Where(x => ids.Contains(x.Uuid)).ToList());
                nuevo.Conceptos.AddRange(fuente.Conceptos.AsNoTracking().Where(x => ids.Contains(x.Uuid)).ToList()
                    .Select(x => { x.Id = 0; return x; }));
                nuevo.Impuestos.AddRange(fuente.Impuestos.AsNoTracking().Where(x => ids.Contains(x.Uuid)).ToList()
                    .Select(x => { x.Id = 0; return x; }));
                foreach (var relacion in fuente.Relaciones.AsNoTracking().Where(r => ids.Contains(r.Uuid)).ToList())
                {
                    relacion.Id = 0;
                    nuevo.Relaciones.Add(relacion);
                }
                nuevo.EstatusSat.AddRange(fuente.EstatusSat.AsNoTracking().Where(s => ids.Contains(s.Uuid)).ToList());
                nuevo.FechasPago.AddRange(fuente.FechasPago.AsNoTracking().Where(f => ids.Contains(f.Uuid)).ToList());
                // Findings without a UUID cannot be matched to a copied document and are skipped.
                nuevo.Hallazgos.AddRange(fuente.Hallazgos.AsNoTracking().Where(h => h.Uuid != null && ids.Contains(h.Uuid.Value)).ToList()
                    .Select(h => { h.Id = 0; h.LoteId = lote.Id; return h; }));
                foreach (var uuid in ids)
                    nuevo.ArchivosLote.Add(new ArchivoLote { LoteId = lote.Id, Nombre = "Copiado de " + origen, Resultado = "Nuevo", Uuid = uuid });
                nuevo.SaveChanges();
                // Clearing the tracker after each batch keeps memory flat and keeps detached
                // source entities from clashing with later batches.
                nuevo.ChangeTracker.Clear();
            }

            // Los pagos de los complementos que se arrastran, con los documentos relacionados
            // de las facturas pendientes.
            var pagosIds = docs.Select(d => d.PagoId).Distinct().ToList();
            // Agrupados por el pago viejo antes de cambiar llaves: un Id nuevo puede ser el viejo de otro pago.
            var docsPorPago = docs.ToLookup(d => d.PagoId);
            // Each payment is saved on its own so its new Id is known before its related documents
            // are pointed at it.
            foreach (var pago in fuente.Pagos.AsNoTracking().Where(p => pagosIds.Contains(p.Id)).ToList())
            {
                var idViejo = pago.Id;
                pago.Id = 0;
                nuevo.Pagos.Add(pago);
                nuevo.SaveChanges();
                // Only the related documents of pending invoices are attached; other documents of
                // the same payment are not copied.
                foreach (var d in docsPorPago[idViejo])
                {
                    d.Id = 0;
                    d.PagoId = pago.Id;
                    nuevo.DocumentosRelacionados.Add(d);
                }
            }
            nuevo.SaveChanges();

            // El catálogo de proveedores y el de clientes.
            nuevo.Proveedores.AddRange(fuente.Proveedores.AsNoTracking().ToList());
            nuevo.Clientes.AddRange(fuente.Clientes.AsNoTracking().ToList());
            nuevo.SaveChanges();

            // The first count is pending invoices only, not the total of UUIDs copied.
            return (pendientes.Count, complementos.Count, sustitutos.Count);
        }
    }
}
