/*
 * Creates the company database tables that hold parsed CFDI detail, CONTPAQi send tracking,
 * payroll receipts, withholding vouchers, SAT download requests and key/value parameters, each in
 * its own schema, and then adds the secondary indexes. Up first makes sure every schema exists,
 * then creates the tables, then builds indexes on columns those tables already have. Down drops
 * the same thirteen tables in reverse order of creation. No foreign keys are declared, so detail
 * rows point to their voucher only through the value in their Uuid column.
 */
using System;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Core.Migrations.Empresa
{
    /// <summary>Las tablas de la empresa que no trae <see cref="Inicial"/>: detalle del CFDI,
    /// parámetros, nómina, retenciones, CONTPAQi y solicitudes al SAT.</summary>
    [DbContext(typeof(EmpresaDbContext))]
    [Migration("20240301000000_DetalleYSistemas")]
    public partial class DetalleYSistemas : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The schemas have to exist before any CreateTable that names them. EnsureSchema only
            // creates a schema when it is missing, so running Up against a database that already
            // has one of them does not fail.
            migrationBuilder.EnsureSchema(
                name: "Cfdi");

            migrationBuilder.EnsureSchema(
                name: "Contpaqi");

            migrationBuilder.EnsureSchema(
                name: "Nomina");

            migrationBuilder.EnsureSchema(
                name: "Retenciones");

            migrationBuilder.EnsureSchema(
                name: "Sat");

            migrationBuilder.EnsureSchema(
                name: "Sistema");

            // Keyed on a fixed-length 32-byte value, so the column is binary rather than
            // varbinary, and a given Huella can be stored only once. Inserting the same
            // certificate twice fails on the key.
            migrationBuilder.CreateTable(
                name: "Certificados",
                schema: "Cfdi",
                columns: table => new
                {
                    Huella = table.Column<byte[]>(fixedLength: true, maxLength: 32, nullable: false),
                    Contenido = table.Column<byte[]>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Certificados", x => x.Huella);
                });

            // Holds several rows per voucher: Id is the identity key, Uuid groups the rows and
            // Indice keeps each concept's position. Every decimal(19,6) column allows 13 integer
            // digits and 6 decimals, so the largest Importe that fits is 9999999999999.999999.
            migrationBuilder.CreateTable(
                name: "Conceptos",
                schema: "Cfdi",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Uuid = table.Column<Guid>(nullable: false),
                    Indice = table.Column<int>(nullable: false),
                    ClaveProdServ = table.Column<string>(maxLength: 10, nullable: true),
                    NoIdentificacion = table.Column<string>(maxLength: 100, nullable: true),
                    Cantidad = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    ClaveUnidad = table.Column<string>(maxLength: 5, nullable: true),
                    Unidad = table.Column<string>(maxLength: 50, nullable: true),
                    Descripcion = table.Column<string>(maxLength: 1000, nullable: false),
                    ValorUnitario = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Importe = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Descuento = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    ObjetoImp = table.Column<string>(maxLength: 2, nullable: true),
                    Iva = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Ieps = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    IvaRetenido = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    IsrRetenido = table.Column<decimal>(type: "decimal(19,6)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Conceptos", x => x.Id);
                });

            // Holds one row per voucher because the key is Uuid alone, so a second header for the
            // same Uuid fails. Catalog codes such as UsoCfdi (4), RegimenFiscal (3) and
            // LugarExpedicion (5) are sized to their exact lengths.
            migrationBuilder.CreateTable(
                name: "Encabezados",
                schema: "Cfdi",
                columns: table => new
                {
                    Uuid = table.Column<Guid>(nullable: false),
                    UsoCfdi = table.Column<string>(maxLength: 4, nullable: true),
                    RegimenFiscalEmisor = table.Column<string>(maxLength: 3, nullable: true),
                    RegimenFiscalReceptor = table.Column<string>(maxLength: 3, nullable: true),
                    DomicilioFiscalReceptor = table.Column<string>(maxLength: 5, nullable: true),
                    LugarExpedicion = table.Column<string>(maxLength: 5, nullable: true),
                    Exportacion = table.Column<string>(maxLength: 2, nullable: true),
                    NoCertificado = table.Column<string>(maxLength: 20, nullable: true),
                    NoCertificadoSat = table.Column<string>(maxLength: 20, nullable: true),
                    RfcProvCertif = table.Column<string>(maxLength: 13, nullable: true),
                    TotalTraslados = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    TotalRetenciones = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    IvaRetenido = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    IsrRetenido = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Ieps = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    LocalesTrasladados = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    LocalesRetenidos = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    NumConceptos = table.Column<int>(nullable: false),
                    Complementos = table.Column<string>(maxLength: 300, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Encabezados", x => x.Uuid);
                });

            // Holds tax lines per voucher, with no cap on their number. Tipo and Impuesto are
            // required, while TipoFactor, TasaOCuota and Base may be null, so code that reads
            // these rows must handle null rates and bases.
            migrationBuilder.CreateTable(
                name: "Impuestos",
                schema: "Cfdi",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Uuid = table.Column<Guid>(nullable: false),
                    Tipo = table.Column<string>(maxLength: 10, nullable: false),
                    Impuesto = table.Column<string>(maxLength: 3, nullable: false),
                    TipoFactor = table.Column<string>(maxLength: 10, nullable: true),
                    TasaOCuota = table.Column<decimal>(type: "decimal(19,6)", nullable: true),
                    Base = table.Column<decimal>(type: "decimal(19,6)", nullable: true),
                    Importe = table.Column<decimal>(type: "decimal(19,6)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Impuestos", x => x.Id);
                });

            // The composite key (Uuid, GuidAdd) gives a voucher at most one row per ADD.
            // AnotarVistos fills Visto and MandarDeTodosModos fills Autorizado on that same row,
            // so each of them has to leave the other column alone.
            migrationBuilder.CreateTable(
                name: "ControlAdd",
                schema: "Contpaqi",
                columns: table => new
                {
                    Uuid = table.Column<Guid>(nullable: false),
                    GuidAdd = table.Column<Guid>(nullable: false),
                    Visto = table.Column<DateTime>(nullable: true),
                    Autorizado = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    // Uuid is the leading key column, which is why a separate index on GuidAdd is
                    // created further down.
                    table.PrimaryKey("PK_ControlAdd", x => new { x.Uuid, x.GuidAdd });
                });

            // Holds the last recorded outcome of sending a UUID to an ADD, again one row per
            // (Uuid, GuidAdd). Resultado stores the result's name as text and must fit in 20
            // characters. Detalle allows 500, which matches the truncation to 500 that Anotar
            // applies before saving.
            migrationBuilder.CreateTable(
                name: "Envios",
                schema: "Contpaqi",
                columns: table => new
                {
                    Uuid = table.Column<Guid>(nullable: false),
                    GuidAdd = table.Column<Guid>(nullable: false),
                    Resultado = table.Column<string>(maxLength: 20, nullable: false),
                    Detalle = table.Column<string>(maxLength: 500, nullable: true),
                    Fecha = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Envios", x => new { x.Uuid, x.GuidAdd });
                });

            // The three-part key allows one row per voucher for each pair of system and role. So
            // the same Uuid seen in two systems, or under two roles in one system, gives separate
            // rows. Base is sized to 128, the SQL Server limit for a database name.
            migrationBuilder.CreateTable(
                name: "EstatusSistemas",
                schema: "Contpaqi",
                columns: table => new
                {
                    Uuid = table.Column<Guid>(nullable: false),
                    Sistema = table.Column<string>(maxLength: 12, nullable: false),
                    Rol = table.Column<string>(maxLength: 10, nullable: false),
                    Base = table.Column<string>(maxLength: 128, nullable: true),
                    Cancelado = table.Column<bool>(nullable: false),
                    Documento = table.Column<string>(maxLength: 120, nullable: true),
                    Fecha = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EstatusSistemas", x => new { x.Uuid, x.Sistema, x.Rol });
                });

            // An identity key lets any number of rows share a Uuid, so one voucher can be linked
            // to several entries that differ in Ejercicio, Periodo, TipoPol or Folio.
            migrationBuilder.CreateTable(
                name: "Polizas",
                schema: "Contpaqi",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Uuid = table.Column<Guid>(nullable: false),
                    Texto = table.Column<string>(maxLength: 120, nullable: false),
                    Ejercicio = table.Column<int>(nullable: false),
                    Periodo = table.Column<int>(nullable: false),
                    TipoPol = table.Column<int>(nullable: false),
                    Folio = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Polizas", x => x.Id);
                });

            // Holds one payroll row per Uuid. The Fecha*Pago columns use the SQL date type, so any
            // time of day is dropped when they are stored.
            migrationBuilder.CreateTable(
                name: "Recibos",
                schema: "Nomina",
                columns: table => new
                {
                    Uuid = table.Column<Guid>(nullable: false),
                    RfcEmpleado = table.Column<string>(maxLength: 13, nullable: false),
                    NombreEmpleado = table.Column<string>(maxLength: 300, nullable: false),
                    Curp = table.Column<string>(maxLength: 18, nullable: true),
                    NumSeguridadSocial = table.Column<string>(maxLength: 15, nullable: true),
                    NumEmpleado = table.Column<string>(maxLength: 15, nullable: true),
                    Departamento = table.Column<string>(maxLength: 100, nullable: true),
                    Puesto = table.Column<string>(maxLength: 100, nullable: true),
                    TipoRegimen = table.Column<string>(maxLength: 2, nullable: true),
                    PeriodicidadPago = table.Column<string>(maxLength: 2, nullable: true),
                    TipoNomina = table.Column<string>(maxLength: 1, nullable: false),
                    FechaPago = table.Column<DateTime>(type: "date", nullable: true),
                    FechaInicialPago = table.Column<DateTime>(type: "date", nullable: true),
                    FechaFinalPago = table.Column<DateTime>(type: "date", nullable: true),
                    NumDiasPagados = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    SalarioDiarioIntegrado = table.Column<decimal>(type: "decimal(19,6)", nullable: true),
                    TotalPercepciones = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    TotalGravado = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    TotalExento = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    TotalSeparacionIndemnizacion = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    TotalDeducciones = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    IsrRetenido = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    TotalOtrosPagos = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    SubsidioEntregado = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    SubsidioCausado = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Neto = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Nodos = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Recibos", x => x.Uuid);
                });

            // Holds one withholding voucher per Uuid. Unlike the Cfdi tables, this table keeps its
            // own Contenido and Huella bytes and a LoteId, and all three are required.
            migrationBuilder.CreateTable(
                name: "Comprobantes",
                schema: "Retenciones",
                columns: table => new
                {
                    Uuid = table.Column<Guid>(nullable: false),
                    Version = table.Column<string>(maxLength: 5, nullable: false),
                    Emitido = table.Column<bool>(nullable: false),
                    RfcEmisor = table.Column<string>(maxLength: 13, nullable: false),
                    NombreEmisor = table.Column<string>(maxLength: 300, nullable: false),
                    Nacionalidad = table.Column<string>(maxLength: 10, nullable: false),
                    RfcReceptor = table.Column<string>(maxLength: 13, nullable: true),
                    NumRegIdTrib = table.Column<string>(maxLength: 40, nullable: true),
                    NombreReceptor = table.Column<string>(maxLength: 300, nullable: false),
                    FechaExp = table.Column<DateTime>(nullable: false),
                    FechaTimbrado = table.Column<DateTime>(nullable: false),
                    CveRetenc = table.Column<string>(maxLength: 2, nullable: false),
                    DescRetenc = table.Column<string>(maxLength: 100, nullable: true),
                    Ejercicio = table.Column<int>(nullable: false),
                    MesIni = table.Column<int>(nullable: false),
                    MesFin = table.Column<int>(nullable: false),
                    MontoTotOperacion = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    MontoTotGrav = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    MontoTotExent = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    MontoTotRet = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    IsrRetenido = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    IvaRetenido = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    IepsRetenido = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    FolioInt = table.Column<string>(maxLength: 20, nullable: true),
                    Complementos = table.Column<string>(maxLength: 300, nullable: true),
                    Contenido = table.Column<byte[]>(nullable: false),
                    Huella = table.Column<byte[]>(nullable: false),
                    LoteId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Comprobantes", x => x.Uuid);
                });

            // Uses the same table name and the same key name as Cfdi.Impuestos. SQL Server accepts
            // this because each one lives in a different schema.
            migrationBuilder.CreateTable(
                name: "Impuestos",
                schema: "Retenciones",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Uuid = table.Column<Guid>(nullable: false),
                    Impuesto = table.Column<string>(maxLength: 4, nullable: false),
                    Base = table.Column<decimal>(type: "decimal(19,6)", nullable: true),
                    Monto = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    TipoPago = table.Column<string>(maxLength: 30, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Impuestos", x => x.Id);
                });

            // Proposito has a database default, so a row inserted without that column gets
            // "Descarga" even though the column also accepts null. Paquetes and PaquetesListos are
            // capped at 4000 characters, and whatever is stored in them has to stay within that
            // limit.
            migrationBuilder.CreateTable(
                name: "Solicitudes",
                schema: "Sat",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Tipo = table.Column<string>(maxLength: 20, nullable: false),
                    Contenido = table.Column<string>(maxLength: 20, nullable: false),
                    Proposito = table.Column<string>(maxLength: 20, nullable: true, defaultValue: "Descarga"),
                    Desde = table.Column<DateTime>(nullable: false),
                    Hasta = table.Column<DateTime>(nullable: false),
                    Folio = table.Column<Guid>(nullable: true),
                    IdSolicitud = table.Column<string>(maxLength: 60, nullable: true),
                    Estado = table.Column<string>(maxLength: 20, nullable: false),
                    Codigo = table.Column<int>(nullable: true),
                    Mensaje = table.Column<string>(maxLength: 500, nullable: true),
                    NumeroCfdis = table.Column<int>(nullable: true),
                    Paquetes = table.Column<string>(maxLength: 4000, nullable: true),
                    PaquetesListos = table.Column<string>(maxLength: 4000, nullable: true),
                    Nuevos = table.Column<int>(nullable: false),
                    FechaSolicitud = table.Column<DateTime>(nullable: false),
                    FechaRevision = table.Column<DateTime>(nullable: true),
                    Usuario = table.Column<string>(maxLength: 50, nullable: true),
                    Equipo = table.Column<string>(maxLength: 100, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Solicitudes", x => x.Id);
                });

            // Acts as a key/value store. The Leer and Guardar calls used by SincronizacionAdd read
            // and write it through keys built by ClaveDelEnlace. Clave is limited to 100
            // characters, so any enlace key longer than that cannot be saved. Valor has no length
            // limit, which lets it hold the serialized VueltaAdd JSON as well as short texts such
            // as the "fecha|cuántos" pair.
            migrationBuilder.CreateTable(
                name: "Parametros",
                schema: "Sistema",
                columns: table => new
                {
                    Clave = table.Column<string>(maxLength: 100, nullable: false),
                    Valor = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Parametros", x => x.Clave);
                });

            // Supports queries that filter or group concepts by product or service code. The
            // column is nullable, so concepts without a code share the null entry.
            migrationBuilder.CreateIndex(
                name: "IX_Conceptos_ClaveProdServ",
                schema: "Cfdi",
                table: "Conceptos",
                column: "ClaveProdServ");

            // Lets the concepts of one voucher be found without scanning the whole table, because
            // Id is the clustered key rather than Uuid.
            migrationBuilder.CreateIndex(
                name: "IX_Conceptos_Uuid",
                schema: "Cfdi",
                table: "Conceptos",
                column: "Uuid");

            migrationBuilder.CreateIndex(
                name: "IX_Impuestos_Uuid",
                schema: "Cfdi",
                table: "Impuestos",
                column: "Uuid");

            // The ControlAdd key starts with Uuid, so filters on GuidAdd alone, such as the one in
            // AnotarVistos that loads every row of an ADD, would otherwise scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_ControlAdd_GuidAdd",
                schema: "Contpaqi",
                table: "ControlAdd",
                column: "GuidAdd");

            // Supports the Resultado filters that NoEnviados, ReintentarRechazados and the trash
            // handling run over every Envios row.
            migrationBuilder.CreateIndex(
                name: "IX_Envios_Resultado",
                schema: "Contpaqi",
                table: "Envios",
                column: "Resultado");

            migrationBuilder.CreateIndex(
                name: "IX_Polizas_Uuid",
                schema: "Contpaqi",
                table: "Polizas",
                column: "Uuid");

            // Supports date-range searches on payment date. Rows with a null FechaPago are still
            // kept in the index.
            migrationBuilder.CreateIndex(
                name: "IX_Recibos_FechaPago",
                schema: "Nomina",
                table: "Recibos",
                column: "FechaPago");

            migrationBuilder.CreateIndex(
                name: "IX_Recibos_RfcEmpleado",
                schema: "Nomina",
                table: "Recibos",
                column: "RfcEmpleado");

            // Emitido is the leading column, so this index helps queries that filter by side alone
            // or by side and year. It does not help queries that filter by year alone.
            migrationBuilder.CreateIndex(
                name: "IX_Comprobantes_Emitido_Ejercicio",
                schema: "Retenciones",
                table: "Comprobantes",
                columns: new[] { "Emitido", "Ejercicio" });

            // The suffix 1 keeps this index name distinct from IX_Impuestos_Uuid, which is created
            // on Cfdi.Impuestos.
            migrationBuilder.CreateIndex(
                name: "IX_Impuestos_Uuid1",
                schema: "Retenciones",
                table: "Impuestos",
                column: "Uuid");

            // The column order lets a lookup by Tipo and Contenido read the Hasta values in order,
            // for example to find the latest requested period of one kind.
            migrationBuilder.CreateIndex(
                name: "IX_Solicitudes_Tipo_Contenido_Hasta",
                schema: "Sat",
                table: "Solicitudes",
                columns: new[] { "Tipo", "Contenido", "Hasta" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Since no foreign keys tie these tables together, the drop order is not forced. They
            // are dropped in reverse order of creation, and the data in each is lost.
            migrationBuilder.DropTable(
                name: "Parametros",
                schema: "Sistema");

            migrationBuilder.DropTable(
                name: "Solicitudes",
                schema: "Sat");

            migrationBuilder.DropTable(
                name: "Impuestos",
                schema: "Retenciones");

            migrationBuilder.DropTable(
                name: "Comprobantes",
                schema: "Retenciones");

            migrationBuilder.DropTable(
                name: "Recibos",
                schema: "Nomina");

            migrationBuilder.DropTable(
                name: "Polizas",
                schema: "Contpaqi");

            migrationBuilder.DropTable(
                name: "EstatusSistemas",
                schema: "Contpaqi");

            migrationBuilder.DropTable(
                name: "Envios",
                schema: "Contpaqi");

            migrationBuilder.DropTable(
                name: "ControlAdd",
                schema: "Contpaqi");

            migrationBuilder.DropTable(
                name: "Impuestos",
                schema: "Cfdi");

            migrationBuilder.DropTable(
                name: "Encabezados",
                schema: "Cfdi");

            migrationBuilder.DropTable(
                name: "Conceptos",
                schema: "Cfdi");

            // The schemas made in Up are not dropped here, so after Down they remain in place,
            // empty, unless other tables use them.
            migrationBuilder.DropTable(
                name: "Certificados",
                schema: "Cfdi");
        }
    }
}
