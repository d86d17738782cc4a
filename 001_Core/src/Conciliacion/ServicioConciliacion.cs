using System.Data;
using System.Text.RegularExpressions;
using Core.Cargas;
using Core.Storage.Empresa;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Core.Conciliacion;

/// <summary>
/// Arma <see cref="EstadoFactura"/>: por cada factura de Ingreso, suma lo que
/// pagaron los complementos de pago y dice cuánto le falta, qué falta y si el
/// complemento está a tiempo.
///
/// Se recalcula todo de la base completa: al cargar algo nuevo se recalcula la
/// empresa entera.
///
/// Sólo se leen y se sacan agregados (UUID + total), nunca se materializa un
/// <c>Comprobante</c> completo.
/// </summary>
public static partial class ServicioConciliacion
{
    /// <summary>Reglas que calcula este servicio; sus hallazgos se borran y se vuelven a
    /// sacar en cada recálculo.</summary>
    public static readonly string[] ReglasPropias =
    [
        "PueConComplemento",
        "ParcialidadesMalEncadenadas",
        "ParcialidadFaltante",
        "ParcialidadRepetida",
        "PagoDeCfdiNoIngreso",
        "SaldoNegativo",
        "PpdFormaPago",
        "PueForma99",
    ];

    private static readonly decimal Centavo = 0.01m;

    /// <summary>Hasta ahí se reescribe el estado cuenta por cuenta; más, en un bloque.</summary>
    private const int MaximoParaEscribirUnoPorUno = 500;

    /// <summary>
    /// This matches 1 to 3 digits, optional spaces, and "dia"/"día" with an optional "s", ignoring
    /// case. The first match wins, so "Crédito a 15 días" gives 15.
    /// </summary>
    private static readonly Regex DiasEnCondiciones = new(@"(\d{1,3})\s*d[ií]as?", RegexOptions.IgnoreCase);

    /// <summary>
    /// Recalcula la conciliación y los hallazgos de las reglas propias. Recibe la base
    /// y abre su propio contexto.
    /// <para>
    /// En Conciliacion.EstadoFacturas se escribe la diferencia contra lo que ya hay
    /// (fila nueva, fila que cambió, fila que sobra); los hallazgos de las reglas propias
    /// en Revision.Hallazgos se borran y se vuelven a sacar completos, así que correrlo
    /// dos veces da lo mismo. <paramref name="hoy"/> es para poder probar la fecha límite
    /// del complemento sin depender de cuándo corran los tests.
    /// </para>
    /// </summary>
    public static void Recalcular(string baseDatos, DateTime? hoy = null)
    {
        // The time is stripped so the overdue check compares whole days.
        var hoyDia = (hoy ?? DateTime.Today).Date;

        using var db = EmpresaDbContext.Crear(baseDatos);
        // Sólo se lee: nada se trackea (AsNoTracking en donde se leen entidades).
        db.Database.SetCommandTimeout(600);

        var facturas = db.Comprobantes
                         .AsNoTracking()
                         .Where(c => c.Tipo == "I")
                         .Select(c => new { c.Uuid, c.Emitido, c.MetodoPago, c.FormaPago, c.Moneda, c.Total, c.IvaTrasladado, c.Fecha, c.CondicionesDePago, c.RfcEmisor, c.RfcReceptor, c.NombreEmisor, c.NombreReceptor })
                         .ToList();

        // ToDictionary throws if a UUID appears twice. The same holds for FechasPago by Uuid and
        // for the client and supplier keys below.
        var tipos = db.Comprobantes
                      .AsNoTracking()
                      .Select(c => new { c.Uuid, c.Tipo, c.Total })
                      .ToDictionary(c => c.Uuid);

        var cancelados = db.EstatusSat
                           .AsNoTracking()
                           .Where(e => e.Estado == "Cancelado")
                           .Select(e => e.Uuid)
                           .ToHashSet();

        var documentos = db.DocumentosRelacionados
                           .AsNoTracking()
                           .Join(db.Pagos.AsNoTracking(), d => d.PagoId, p => p.Id, (d, p) => new
                           {
                               d.UuidComplemento,
                               d.UuidFactura,
                               d.NumParcialidad,
                               d.ImpSaldoAnt,
                               d.ImpPagado,
                               d.ImpSaldoInsoluto,
                               p.FechaPago
                           })
                           .ToList()
                           .Where(d => !cancelados.Contains(d.UuidComplemento))
                           .ToLookup(d => d.UuidFactura);

        var relaciones = db.Relaciones.AsNoTracking().ToList();

        // 04: sustitución, 01: notas de crédito.
        // Se usa el primero por UUID: no debería haber dos relaciones al mismo CFDI,
        // pero si las hay no se puede dejar que el diccionario truene.
        var sustituidaPor = relaciones
                            .Where(r => r.TipoRelacion == "04" && !cancelados.Contains(r.Uuid))
                            .GroupBy(r => r.UuidRelacionado)
                            .ToDictionary(g => g.Key, g => g.First().Uuid);

        var notasCredito = relaciones
                           .Where(r => r.TipoRelacion == "01" &&
                                       !cancelados.Contains(r.Uuid) &&
                                       tipos.TryGetValue(r.Uuid, out var nc) && nc.Tipo == "E")
                           .GroupBy(r => r.UuidRelacionado)
                           .ToDictionary(g => g.Key, g => (Notas: g.Count(), Importe: g.Sum(r => tipos[r.Uuid].Total)));

        var fechasManuales = db.FechasPago
                               .AsNoTracking()
                               .ToDictionary(f => f.Uuid, f => f.FechaPago);

        // Días de crédito capturados por tercero, por su clave.
        var diasProveedorPorClave = db.Proveedores.AsNoTracking().Where(p => p.DiasCredito != null)
                                    .ToDictionary(p => p.Clave, p => p.DiasCredito!.Value);
        var diasClientePorClave = db.Clientes.AsNoTracking().Where(c => c.DiasCredito != null)
                                  .ToDictionary(c => c.Clave, c => c.DiasCredito!.Value);

        var estados = new List<EstadoFactura>(facturas.Count);
        var hallazgos = new List<Hallazgo>();
        // A single timestamp is used for every row of this run.
        var ahora = DateTime.Now;

        foreach (var factura in facturas)
        {
            // An ILookup returns an empty sequence for an invoice without complements, not an
            // exception.
            var pagos = documentos[factura.Uuid]
                        .OrderBy(d => d.NumParcialidad)
                        .ThenBy(d => d.FechaPago)
                        .ToList();
            // The last complement is the highest installment, with ties going to the later payment
            // date. The balance is taken from it.
            var ultimo = pagos.LastOrDefault();

            var estado = new EstadoFactura
            {
                Uuid = factura.Uuid,
                Emitido = factura.Emitido,
                Moneda = factura.Moneda,
                Total = factura.Total,
                Pagado = pagos.Sum(p => p.ImpPagado),
                // Sin complementos no se sabe el saldo real: se toma el total.
                Saldo = ultimo?.ImpSaldoInsoluto ?? factura.Total,
                Parcialidades = pagos.Count,
                UltimoPago = ultimo?.FechaPago,
                OrigenFecha = "SinFecha",
                Calculado = ahora,
            };

            if (notasCredito.TryGetValue(factura.Uuid, out var nc))
            {
                estado.NotasCredito = nc.Notas;
                estado.ImporteNotasCredito = nc.Importe;
            }

            if (sustituidaPor.TryGetValue(factura.Uuid, out var sustituta))
            {
                estado.SustituidaPor = sustituta;
            }

            // Una factura sustituida o cancelada no se le pide nada al cliente.
            if (cancelados.Contains(factura.Uuid) || estado.SustituidaPor is not null)
            {
                estado.Estado = "Cancelada";
                estado.Saldo = 0m;
            }
            else if (factura.MetodoPago != "PPD" || (factura.FormaPago != "99" && pagos.Count == 0))
            {
                // Aquí caen las que no son PPD y las PPD sin forma de pago 99 que no traen
                // complementos: a ninguna se le pide complemento.
                if (factura.MetodoPago == "PPD")
                {
                    hallazgos.Add(Hallazgo(factura.Uuid, "PpdFormaPago", "Advertencia",
                                           $"Factura PPD con forma de pago {factura.FormaPago ?? "vacía"}: una PPD debe llevar 99 \"Por definir\". No se le pide complemento."));
                }
                else if (factura.FormaPago == "99")
                {
                    hallazgos.Add(Hallazgo(factura.Uuid, "PueForma99", "Advertencia",
                                           "Factura PUE con forma de pago 99 \"Por definir\": si se pagó en una sola exhibición debe decir cómo (efectivo, transferencia…)."));
                }

                estado.Estado = "NoAplica";
                estado.Saldo = 0m;

                // Trae complementos aunque no se le piden: la factura no queda conciliada
                // como pagada en ningún lado, así que el hallazgo es la única señal.
                if (pagos.Count > 0)
                {
                    hallazgos.Add(Hallazgo(factura.Uuid, "PueConComplemento", "Advertencia",
                                           $"Factura {factura.MetodoPago ?? "sin método de pago"} con {pagos.Count} complemento(s) de pago: si se pagó en una sola exhibición no debía llevar complemento."));
                }
            }
            else
            {
                // Una PPD debe llevar 99 "Por definir" y trae complemento(s): está bien que
                // el complemento diga cómo se pagó, pero el SAT pide 99 del lado de la factura.
                if (factura.FormaPago != "99")
                {
                    hallazgos.Add(Hallazgo(factura.Uuid, "PpdFormaPago", "Advertencia",
                                           $"Factura PPD con forma de pago {factura.FormaPago ?? "vacía"}: una PPD debe llevar 99 \"Por definir\". Tiene complementos, así que se concilia."));
                }

                // A balance of 0.01 or less counts as paid. A negative balance is also "Pagada".
                estado.Estado = ultimo is null ? "SinComplemento"
                              : ultimo.ImpSaldoInsoluto <= Centavo ? "Pagada"
                              : "PagoParcial";

                // Saldo negativo: el último complemento paga de más.
                if (estado.Saldo < 0m)
                {
                    hallazgos.Add(Hallazgo(factura.Uuid, "SaldoNegativo", "Advertencia",
                                           $"El último complemento deja un saldo negativo ({estado.Saldo:N2})."));
                }

                RevisarCadena(factura.Uuid, pagos.Select(p => (p.NumParcialidad, p.ImpSaldoAnt, p.ImpSaldoInsoluto)).ToList(),
                              factura.Total, estado.NotasCredito > 0, hallazgos);
            }

            // Fecha de referencia: la capturada gana a días de crédito, que ganan a
            // días de las condiciones. Sin ninguna de las tres no se fecha.
            if (estado.Estado is "SinComplemento" or "PagoParcial")
            {
                // For issued invoices the counterparty is the receiver, looked up among clients;
                // for received invoices it is the issuer, looked up among suppliers. Keys in both
                // dictionaries must match what ClaveTercero returns.
                var contraparte = Cargas.ServicioCargas.ClaveTercero(factura.Emitido ? factura.RfcReceptor : factura.RfcEmisor,
                                                                     factura.Emitido ? factura.NombreReceptor : factura.NombreEmisor);
                var diasPropios = factura.Emitido ? diasClientePorClave : diasProveedorPorClave;

                if (fechasManuales.TryGetValue(factura.Uuid, out var manual))
                {
                    estado.FechaPagoReferencia = manual;
                    estado.OrigenFecha = "Confirmada";
                }
                else if (diasPropios.TryGetValue(contraparte, out var diasPropio))
                {
                    // Days are counted from the invoice date with the time dropped.
                    estado.FechaPagoReferencia = factura.Fecha.Date.AddDays(diasPropio);
                    estado.OrigenFecha = "DiasCredito";
                }
                else if (DiasDeCondiciones(factura.CondicionesDePago) is { } dias)
                {
                    estado.FechaPagoReferencia = factura.Fecha.Date.AddDays(dias);
                    estado.OrigenFecha = "Condiciones";
                }

                if (estado.FechaPagoReferencia is { } referencia)
                {
                    estado.LimiteComplemento = LimiteComplemento(referencia);
                    // The deadline day itself is not overdue. Only the days after it are.
                    estado.ComplementoVencido = hoyDia > estado.LimiteComplemento.Value;
                }
            }

            // IVA pendiente a la tasa de la factura. Sólo cuando hay saldo y total, y
            // con dos decimales.
            if (estado.Saldo > 0m && factura.Total > 0m)
            {
                // The pending VAT is proportional to the remaining balance. With saldo 580, IVA
                // 160 and total 1160, the result is 580 × 160 / 1160 = 80.00. Math.Round(decimal,
                // int) rounds halves to even.
                estado.IvaPendiente = Math.Round(estado.Saldo * factura.IvaTrasladado / factura.Total, 2);
            }

            estados.Add(estado);
        }

        // Complementos que pagan algo que no es una factura de ingreso: la plata que
        // entró se pierde de vista.
        foreach (var grupo in documentos.Where(g => tipos.TryGetValue(g.Key, out var t) && t.Tipo != "I"))
        {
            foreach (var complemento in grupo.Select(d => d.UuidComplemento).Distinct())
            {
                hallazgos.Add(Hallazgo(complemento, "PagoDeCfdiNoIngreso", "Advertencia",
                                       $"El complemento paga el CFDI {grupo.Key}, que no es una factura de Ingreso."));
            }
        }

        // Todo se escribe en una transacción: si algo falla a medias no queda el estado
        // escrito a la mitad.
        using var transaccion = db.Database.BeginTransaction();
        try
        {
            // Si dos computadoras recalculan la misma base a la vez, el applock hace que
            // la segunda espere a la primera.
            db.Database.ExecuteSqlRaw("""
                DECLARE @r int;
                EXEC @r = sp_getapplock @Resource = 'XMLAuditorPro.Conciliacion', @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 120000;
                IF @r < 0 THROW 50001, 'Otra computadora está recalculando la conciliación de esta empresa; intenta en un momento.', 1;
                """);

            var actuales = db.EstadoFacturas
                             .AsNoTracking()
                             .ToDictionary(e => e.Uuid);
            var nuevos = estados.Select(e => e.Uuid).ToHashSet();

            var quitar = actuales.Keys.Where(u => !nuevos.Contains(u)).ToList();
            // Calculado is not compared by Igual, so a row whose values did not change keeps its
            // old timestamp.
            var escribir = estados.Where(e => !actuales.TryGetValue(e.Uuid, out var anterior) || !Igual(anterior, e)).ToList();

            // Hasta quinientas diferencias se escriben fila por fila. Más, y se borra
            // la tabla entera y se mete en bloque.
            if (escribir.Count + quitar.Count > MaximoParaEscribirUnoPorUno)
            {
                db.Database.ExecuteSqlRaw("DELETE FROM Conciliacion.EstadoFacturas");
                InsertarEnBloque(db, estados);
            }
            else if (escribir.Count + quitar.Count > 0)
            {
                // Se borra por lotes con un parámetro por UUID; las filas que cambiaron se
                // borran también y se vuelven a insertar.
                foreach (var lote in quitar.Concat(escribir.Where(e => actuales.ContainsKey(e.Uuid)).Select(e => e.Uuid)).Chunk(MaximoParaEscribirUnoPorUno))
                {
                    var marcas = lote.Select((_, i) => $"@u{i}").ToList();

                    db.Database.ExecuteSqlRaw(
                        $"DELETE FROM [Conciliacion].[EstadoFacturas] WHERE [Uuid] IN ({string.Join(", ", marcas)})",
                        lote.Select((u, i) => new SqlParameter($"@u{i}", u)).ToArray());
                }

                // The rows are all new, so AddRange marks them Added without change detection.
                // Clearing the tracker keeps them out of the later SaveChanges for findings.
                db.ChangeTracker.AutoDetectChangesEnabled = false;
                db.EstadoFacturas.AddRange(escribir);
                db.SaveChanges();
                db.ChangeTracker.Clear();
            }

            // Las reglas propias se rehacen enteras: no depende de qué CFDI cambió.
            db.Database.ExecuteSqlRaw(
                $"DELETE FROM [Revision].[Hallazgos] WHERE [Regla] IN ({string.Join(",", ReglasPropias.Select(r => $"'{r}'"))})");

            db.Hallazgos.AddRange(hallazgos);
            db.SaveChanges();
            transaccion.Commit();
        }
        catch
        {
            // Rolling back also releases the applock.
            transaccion.Rollback();
            throw;
        }
    }

    /// <summary>
    /// ¿La fila recién calculada es la que ya estaba guardada? Los importes se comparan
    /// redondeados a seis decimales.
    /// </summary>
    private static bool Igual(EstadoFactura a, EstadoFactura b) =>
        a.Emitido == b.Emitido &&
        a.Estado == b.Estado &&
        a.Moneda == b.Moneda &&
        Math.Round(a.Total, 6) == Math.Round(b.Total, 6) &&
        Math.Round(a.Pagado, 6) == Math.Round(b.Pagado, 6) &&
        Math.Round(a.Saldo, 6) == Math.Round(b.Saldo, 6) &&
        a.Parcialidades == b.Parcialidades &&
        a.UltimoPago == b.UltimoPago &&
        a.FechaPagoReferencia == b.FechaPagoReferencia &&
        a.OrigenFecha == b.OrigenFecha &&
        a.LimiteComplemento == b.LimiteComplemento &&
        a.ComplementoVencido == b.ComplementoVencido &&
        a.SustituidaPor == b.SustituidaPor &&
        a.NotasCredito == b.NotasCredito &&
        Math.Round(a.ImporteNotasCredito, 6) == Math.Round(b.ImporteNotasCredito, 6) &&
        Math.Round(a.IvaPendiente, 6) == Math.Round(b.IvaPendiente, 6);

    /// <summary>
    /// Carga de un bloque cuando se reescriben muchas cuentas: SqlBulkCopy dentro de la
    /// transacción abierta, en lugar de un INSERT por fila.
    /// </summary>
    private static void InsertarEnBloque(EmpresaDbContext db, List<EstadoFactura> estados)
    {
        // Columns come from every public property of EstadoFactura, mapped by name. Property names
        // must match the table's columns. Nullable types are unwrapped because DataTable columns
        // cannot be Nullable<T>, and nulls are sent as DBNull.
        var tabla = new DataTable();
        var columnas = typeof(EstadoFactura).GetProperties();
        foreach (var c in columnas) tabla.Columns.Add(c.Name, Nullable.GetUnderlyingType(c.PropertyType) ?? c.PropertyType);
        foreach (var e in estados) tabla.Rows.Add(columnas.Select(c => c.GetValue(e) ?? DBNull.Value).ToArray());

        // This must use the context's own connection and open transaction, so it can only be
        // called inside Recalcular's transaction.
        using var copia = new SqlBulkCopy((SqlConnection)db.Database.GetDbConnection(),
                                          SqlBulkCopyOptions.Default,
                                          (SqlTransaction)db.Database.CurrentTransaction!.GetDbTransaction())
        {
            DestinationTableName = "[Conciliacion].[EstadoFacturas]",
            BulkCopyTimeout = 600,
        };
        foreach (var c in columnas) copia.ColumnMappings.Add(c.Name, c.Name);
        copia.WriteToServer(tabla);
    }

    /// <summary>Complemento a más tardar el día 5 del mes siguiente a la fecha de pago.</summary>
    public static DateTime LimiteComplemento(DateTime fechaPago)
    {
        // Building the date on day 5 first and then adding a month always gives a valid date,
        // whatever day the payment was on. A reference date of the 31st gives the 5th of the
        // following month, and a December date rolls over to the 5th of January of the next year.
        // The time of day is dropped.
        return new DateTime(fechaPago.Year, fechaPago.Month, 5).AddMonths(1);
    }

    /// <summary>Días de crédito en el texto de condiciones: "Crédito a 15 días", "30 dias". Null si no se reconoce nada.</summary>
    public static int? DiasDeCondiciones(string? condiciones)
    {
        if (string.IsNullOrWhiteSpace(condiciones))
        {
            return null;
        }

        var match = DiasEnCondiciones.Match(condiciones);
        // The group holds at most three digits, so int.Parse cannot overflow.
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    /// <summary>
    /// Revisa que las parcialidades, ya ordenadas, vayan seguidas y que el saldo anterior
    /// de cada una sea el saldo insoluto de la previa.
    /// </summary>
    private static void RevisarCadena(Guid factura,
                                      List<(int NumParcialidad, decimal ImpSaldoAnt, decimal ImpSaldoInsoluto)> pagos,
                                      decimal total, bool conNotas, List<Hallazgo> hallazgos)
    {
        for (var i = 0; i < pagos.Count; i++)
        {
            // The check stops at the first duplicated installment or broken chain, so each invoice
            // gets at most one of those findings. ParcialidadFaltante can appear several times.
            if (i > 0 && pagos[i].NumParcialidad == pagos[i - 1].NumParcialidad)
            {
                hallazgos.Add(Hallazgo(factura, "ParcialidadRepetida", "Advertencia",
                                       $"Hay dos complementos con la parcialidad {pagos[i].NumParcialidad}. Si uno se canceló, consulta el estatus en el SAT."));
                return;
            }

            if (i > 0 && pagos[i].NumParcialidad != pagos[i - 1].NumParcialidad + 1)
            {
                hallazgos.Add(Hallazgo(factura, "ParcialidadFaltante", "Info",
                                       $"Falta cargar la parcialidad {pagos[i - 1].NumParcialidad + 1} (hay la {pagos[i - 1].NumParcialidad} y la {pagos[i].NumParcialidad})."));
                // El saldo anterior de ésta queda en duda; se sigue revisando desde la siguiente.
                continue;
            }

            // The first expected balance is the invoice total only when the first complement is
            // installment 1 and there are no credit notes, since credit notes lower the balance by
            // an unknown split. After that, each SaldoAnt must equal the previous SaldoInsoluto.
            var esperado = i == 0
                ? (pagos[i].NumParcialidad == 1 && !conNotas ? (decimal?)total : null)
                : pagos[i - 1].ImpSaldoInsoluto;

            if (i == 0 && pagos[i].NumParcialidad > 1)
            {
                hallazgos.Add(Hallazgo(factura, "ParcialidadFaltante", "Info",
                                       $"El primer complemento cargado es la parcialidad {pagos[i].NumParcialidad}: faltan las anteriores."));
            }

            // The tolerance is one cent. A difference of exactly 0.01 still passes.
            if (esperado is { } saldo && Math.Abs(pagos[i].ImpSaldoAnt - saldo) > Centavo)
            {
                hallazgos.Add(Hallazgo(factura, "ParcialidadesMalEncadenadas", "Advertencia",
                                       $"La parcialidad {pagos[i].NumParcialidad} dice saldo anterior {pagos[i].ImpSaldoAnt:N2} y debía ser {saldo:N2}."));
                return;
            }
        }
    }

    /// <summary>
    /// Each finding gets its own timestamp, separate from the run's Calculado.
    /// </summary>
    private static Hallazgo Hallazgo(Guid uuid, string regla, string gravedad, string mensaje) =>
        new()
        {
            Uuid = uuid,
            Regla = regla,
            Gravedad = gravedad,
            Mensaje = mensaje,
            Fecha = DateTime.Now,
        };

}
