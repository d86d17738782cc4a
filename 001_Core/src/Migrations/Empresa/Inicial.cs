/*
 * Creates the first database layout for EmpresaDbContext as an EF Core migration. Up first makes
 * sure seven schemas exist, then creates thirteen tables inside them, then adds thirteen
 * non-unique indexes on lookup columns. Tables are linked only by matching column values (LoteId,
 * Uuid, UuidComplemento, PagoId), because no foreign keys are declared. Down drops the same
 * thirteen tables. The order inside Up matters: schemas must exist before the tables placed in
 * them, and tables must exist before their indexes.
 */
using System;
using Core.Storage.Empresa;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Core.Migrations.Empresa
{
    /// <inheritdoc />
    [DbContext(typeof(EmpresaDbContext))]
    [Migration("20240115000000_Inicial")]
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // EnsureSchema must run before any CreateTable because each table is created inside a
            // named schema, and SQL Server rejects a table whose schema does not exist. On SQL
            // Server the generated statement creates the schema only when it is missing, so
            // running it against a database that already has "Cargas" does not fail.
            migrationBuilder.EnsureSchema(
                name: "Cargas");

            migrationBuilder.EnsureSchema(
                name: "Cfdi");

            migrationBuilder.EnsureSchema(
                name: "Conciliacion");

            migrationBuilder.EnsureSchema(
                name: "Pagos");

            migrationBuilder.EnsureSchema(
                name: "Revision");

            migrationBuilder.EnsureSchema(
                name: "Sat");

            // Down drops the tables but never drops the schemas, so all seven schemas remain,
            // empty, after a rollback.
            migrationBuilder.EnsureSchema(
                name: "Terceros");

            // Id is a bigint identity with seed 1 and increment 1, so the database assigns keys
            // instead of the caller. LoteId matches a Lotes row only by value. Uuid is nullable,
            // so a row can be stored with no Uuid.
            migrationBuilder.CreateTable(
                name: "Archivos",
                schema: "Cargas",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    LoteId = table.Column<int>(nullable: false),
                    Nombre = table.Column<string>(maxLength: 400, nullable: false),
                    Resultado = table.Column<string>(maxLength: 20, nullable: true),
                    Motivo = table.Column<string>(maxLength: 1000, nullable: true),
                    Uuid = table.Column<Guid>(nullable: true)
                },
                constraints: table =>
                {
                    // The key is the identity column alone, so duplicate Nombre or Uuid values are
                    // accepted; nothing here makes them unique.
                    table.PrimaryKey("PK_Archivos", x => x.Id);
                });

            // Id is an int identity, the same int type used by Archivos.LoteId,
            // Comprobantes.LoteId and Hallazgos.LoteId, so those values compare without
            // conversion. The five counters and Terminado are non-nullable and have no default
            // value, so every insert must supply them.
            migrationBuilder.CreateTable(
                name: "Lotes",
                schema: "Cargas",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Fecha = table.Column<DateTime>(nullable: false),
                    Usuario = table.Column<string>(maxLength: 50, nullable: false),
                    UsuarioWindows = table.Column<string>(maxLength: 150, nullable: true),
                    Equipo = table.Column<string>(maxLength: 100, nullable: true),
                    Origen = table.Column<string>(maxLength: 20, nullable: false),
                    Descripcion = table.Column<string>(maxLength: 500, nullable: true),
                    GuidAdd = table.Column<Guid>(nullable: true),
                    Archivos = table.Column<int>(nullable: false),
                    Nuevos = table.Column<int>(nullable: false),
                    Duplicados = table.Column<int>(nullable: false),
                    Rechazados = table.Column<int>(nullable: false),
                    Ignorados = table.Column<int>(nullable: false),
                    Terminado = table.Column<bool>(nullable: false)
                },
                constraints: table =>
                {
                    // Fecha and Usuario are required but not unique; only the identity Id
                    // identifies a row.
                    table.PrimaryKey("PK_Lotes", x => x.Id);
                });

            // Uuid is the primary key and has no identity annotation, so the caller supplies it,
            // and a second insert with the same Uuid fails on PK_Comprobantes. Each money column
            // is decimal(19,6): 19 digits with 6 after the point, which leaves 13 before it. The
            // largest value that fits is therefore 9999999999999.999999.
            migrationBuilder.CreateTable(
                name: "Comprobantes",
                schema: "Cfdi",
                columns: table => new
                {
                    Uuid = table.Column<Guid>(nullable: false),
                    Version = table.Column<string>(maxLength: 5, nullable: false),
                    Tipo = table.Column<string>(maxLength: 1, nullable: false),
                    Emitido = table.Column<bool>(nullable: false),
                    RfcEmisor = table.Column<string>(maxLength: 13, nullable: false),
                    NombreEmisor = table.Column<string>(maxLength: 300, nullable: false),
                    RfcReceptor = table.Column<string>(maxLength: 13, nullable: false),
                    NombreReceptor = table.Column<string>(maxLength: 300, nullable: false),
                    Serie = table.Column<string>(maxLength: 25, nullable: true),
                    Folio = table.Column<string>(maxLength: 40, nullable: true),
                    Fecha = table.Column<DateTime>(nullable: false),
                    FechaTimbrado = table.Column<DateTime>(nullable: false),
                    SubTotal = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Descuento = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Total = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    IvaTrasladado = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Moneda = table.Column<string>(maxLength: 3, nullable: false),
                    TipoCambio = table.Column<decimal>(type: "decimal(19,6)", nullable: true),
                    MetodoPago = table.Column<string>(maxLength: 3, nullable: true),
                    FormaPago = table.Column<string>(maxLength: 2, nullable: true),
                    CondicionesDePago = table.Column<string>(maxLength: 1000, nullable: true),
                    SelloUltimos8 = table.Column<string>(maxLength: 8, nullable: false),
                    LoteId = table.Column<int>(nullable: false),
                    CopiadoDe = table.Column<string>(maxLength: 128, nullable: true)
                },
                constraints: table =>
                {
                    // TipoCambio is the only nullable decimal in this table, so readers must
                    // handle null there, while SubTotal, Descuento, Total and IvaTrasladado are
                    // NOT NULL and always hold a value.
                    table.PrimaryKey("PK_Comprobantes", x => x.Uuid);
                });

            // Each row is one link from Uuid to UuidRelacionado with a two-character TipoRelacion.
            // The key is the surrogate identity Id, so the same pair of Uuids can be stored more
            // than once.
            migrationBuilder.CreateTable(
                name: "Relaciones",
                schema: "Cfdi",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Uuid = table.Column<Guid>(nullable: false),
                    TipoRelacion = table.Column<string>(maxLength: 2, nullable: false),
                    UuidRelacionado = table.Column<Guid>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Relaciones", x => x.Id);
                });

            // Xml uses the same Uuid key as Comprobantes, so at most one row exists per Uuid.
            // Contenido has no maxLength and maps to varbinary(max) on SQL Server. Huella is
            // capped at varbinary(32), so a 33-byte value does not fit and the insert fails.
            migrationBuilder.CreateTable(
                name: "Xml",
                schema: "Cfdi",
                columns: table => new
                {
                    Uuid = table.Column<Guid>(nullable: false),
                    Contenido = table.Column<byte[]>(nullable: false),
                    Huella = table.Column<byte[]>(maxLength: 32, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Xml", x => x.Uuid);
                });

            // Holds one row per Uuid with Total, Pagado, Saldo and ImporteNotasCredito, all
            // decimal(19,6), plus Calculado as a required timestamp. The database enforces no
            // relation between Saldo, Total and Pagado; for example, Total 100 with Pagado 40 and
            // Saldo 0 is accepted.
            migrationBuilder.CreateTable(
                name: "EstadoFacturas",
                schema: "Conciliacion",
                columns: table => new
                {
                    Uuid = table.Column<Guid>(nullable: false),
                    Emitido = table.Column<bool>(nullable: false),
                    Estado = table.Column<string>(maxLength: 30, nullable: false),
                    Moneda = table.Column<string>(maxLength: 3, nullable: false),
                    Total = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Pagado = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Saldo = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Parcialidades = table.Column<int>(nullable: false),
                    UltimoPago = table.Column<DateTime>(nullable: true),
                    NotasCredito = table.Column<int>(nullable: false),
                    ImporteNotasCredito = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    SustituidaPor = table.Column<Guid>(nullable: true),
                    FechaPagoReferencia = table.Column<DateTime>(nullable: true),
                    OrigenFecha = table.Column<string>(maxLength: 20, nullable: false),
                    LimiteComplemento = table.Column<DateTime>(nullable: true),
                    ComplementoVencido = table.Column<bool>(nullable: false),
                    IvaPendiente = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    Calculado = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EstadoFacturas", x => x.Uuid);
                });

            // Keyed by Uuid, so a second FechaPago for the same Uuid has to update the existing
            // row; an insert would fail on PK_FechasPago. Usuario has the same 50-character limit
            // as Lotes.Usuario.
            migrationBuilder.CreateTable(
                name: "FechasPago",
                schema: "Conciliacion",
                columns: table => new
                {
                    Uuid = table.Column<Guid>(nullable: false),
                    FechaPago = table.Column<DateTime>(nullable: false),
                    Usuario = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FechasPago", x => x.Uuid);
                });

            // Each row ties a UuidFactura to a payment through PagoId, a bigint matching the
            // bigint identity Pagos.Id, and also carries UuidComplemento. NumParcialidad and the
            // three Imp amounts are required, while Equivalencia may be null.
            migrationBuilder.CreateTable(
                name: "DocumentosRelacionados",
                schema: "Pagos",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PagoId = table.Column<long>(nullable: false),
                    UuidComplemento = table.Column<Guid>(nullable: false),
                    UuidFactura = table.Column<Guid>(nullable: false),
                    Serie = table.Column<string>(maxLength: 25, nullable: true),
                    Folio = table.Column<string>(maxLength: 40, nullable: true),
                    MonedaDR = table.Column<string>(maxLength: 3, nullable: false),
                    Equivalencia = table.Column<decimal>(type: "decimal(19,6)", nullable: true),
                    NumParcialidad = table.Column<int>(nullable: false),
                    ImpSaldoAnt = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    ImpPagado = table.Column<decimal>(type: "decimal(19,6)", nullable: false),
                    ImpSaldoInsoluto = table.Column<decimal>(type: "decimal(19,6)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentosRelacionados", x => x.Id);
                });

            // The key is the identity Id, so nothing in the database stops two rows from sharing
            // the same UuidComplemento and Indice.
            migrationBuilder.CreateTable(
                name: "Pagos",
                schema: "Pagos",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    UuidComplemento = table.Column<Guid>(nullable: false),
                    Indice = table.Column<int>(nullable: false),
                    FechaPago = table.Column<DateTime>(nullable: false),
                    FormaPago = table.Column<string>(maxLength: 2, nullable: true),
                    Moneda = table.Column<string>(maxLength: 3, nullable: false),
                    TipoCambio = table.Column<decimal>(type: "decimal(19,6)", nullable: true),
                    Monto = table.Column<decimal>(type: "decimal(19,6)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Pagos", x => x.Id);
                });

            // Uuid and LoteId are both nullable, so a row may carry a Uuid, a LoteId, both or
            // neither. Only Uuid gets an index.
            migrationBuilder.CreateTable(
                name: "Hallazgos",
                schema: "Revision",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Uuid = table.Column<Guid>(nullable: true),
                    LoteId = table.Column<int>(nullable: true),
                    Regla = table.Column<string>(maxLength: 60, nullable: false),
                    Gravedad = table.Column<string>(maxLength: 15, nullable: false),
                    Mensaje = table.Column<string>(maxLength: 1000, nullable: false),
                    Fecha = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Hallazgos", x => x.Id);
                });

            // Keyed by Uuid, giving at most one row per Uuid; FechaConsulta is the only required
            // date. Emitido is a nullable bool here, unlike the required Emitido in Comprobantes
            // and EstadoFacturas, so readers must handle null.
            migrationBuilder.CreateTable(
                name: "Estatus",
                schema: "Sat",
                columns: table => new
                {
                    Uuid = table.Column<Guid>(nullable: false),
                    Estado = table.Column<string>(maxLength: 30, nullable: false),
                    CodigoEstatus = table.Column<string>(maxLength: 200, nullable: true),
                    EsCancelable = table.Column<string>(maxLength: 60, nullable: true),
                    EstatusCancelacion = table.Column<string>(maxLength: 60, nullable: true),
                    ValidacionEfos = table.Column<string>(maxLength: 10, nullable: true),
                    Efecto = table.Column<string>(maxLength: 1, nullable: true),
                    Emitido = table.Column<bool>(nullable: true),
                    FechaEmision = table.Column<DateTime>(nullable: true),
                    FechaCancelacion = table.Column<DateTime>(nullable: true),
                    FechaConsulta = table.Column<DateTime>(nullable: false),
                    EnProcesoDesde = table.Column<DateTime>(nullable: true),
                    RevisadoEnProceso = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Estatus", x => x.Uuid);
                });

            // The key is a string Clave of up to 320 characters rather than Rfc. IX_Clientes_Rfc
            // is not unique, so several Clave rows may share one Rfc.
            migrationBuilder.CreateTable(
                name: "Clientes",
                schema: "Terceros",
                columns: table => new
                {
                    Clave = table.Column<string>(maxLength: 320, nullable: false),
                    Rfc = table.Column<string>(maxLength: 13, nullable: false),
                    Nombre = table.Column<string>(maxLength: 300, nullable: false),
                    DiasCredito = table.Column<int>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Clientes", x => x.Clave);
                });

            // Same columns, key and index rules as Clientes; the two tables are separate, so a
            // change to one is not applied to the other.
            migrationBuilder.CreateTable(
                name: "Proveedores",
                schema: "Terceros",
                columns: table => new
                {
                    Clave = table.Column<string>(maxLength: 320, nullable: false),
                    Rfc = table.Column<string>(maxLength: 13, nullable: false),
                    Nombre = table.Column<string>(maxLength: 300, nullable: false),
                    DiasCredito = table.Column<int>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Proveedores", x => x.Clave);
                });

            // Indexes are created only after all tables exist, because each CreateIndex needs its
            // table. No call passes unique: true, so every index here allows duplicates.
            migrationBuilder.CreateIndex(
                name: "IX_Archivos_LoteId",
                schema: "Cargas",
                table: "Archivos",
                column: "LoteId");

            migrationBuilder.CreateIndex(
                name: "IX_Comprobantes_RfcEmisor",
                schema: "Cfdi",
                table: "Comprobantes",
                column: "RfcEmisor");

            migrationBuilder.CreateIndex(
                name: "IX_Comprobantes_RfcReceptor",
                schema: "Cfdi",
                table: "Comprobantes",
                column: "RfcReceptor");

            // Column order matters. A query filtering on Tipo, on Tipo and Emitido, or on all
            // three can seek this index, but one filtering only on Emitido or only on MetodoPago
            // cannot seek it.
            migrationBuilder.CreateIndex(
                name: "IX_Comprobantes_Tipo_Emitido_MetodoPago",
                schema: "Cfdi",
                table: "Comprobantes",
                columns: new[] { "Tipo", "Emitido", "MetodoPago" });

            // Relaciones is indexed on both columns, so finding links from a Uuid and finding
            // links to a Uuid are each served by an index.
            migrationBuilder.CreateIndex(
                name: "IX_Relaciones_Uuid",
                schema: "Cfdi",
                table: "Relaciones",
                column: "Uuid");

            migrationBuilder.CreateIndex(
                name: "IX_Relaciones_UuidRelacionado",
                schema: "Cfdi",
                table: "Relaciones",
                column: "UuidRelacionado");

            // Emitido comes first, so a filter on Emitido alone, or on Emitido and Estado, can
            // seek this index; a filter on Estado alone cannot.
            migrationBuilder.CreateIndex(
                name: "IX_EstadoFacturas_Emitido_Estado",
                schema: "Conciliacion",
                table: "EstadoFacturas",
                columns: new[] { "Emitido", "Estado" });

            // With this index and the one on UuidFactura, DocumentosRelacionados rows can be found
            // from either UuidComplemento or UuidFactura.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentosRelacionados_UuidComplemento",
                schema: "Pagos",
                table: "DocumentosRelacionados",
                column: "UuidComplemento");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentosRelacionados_UuidFactura",
                schema: "Pagos",
                table: "DocumentosRelacionados",
                column: "UuidFactura");

            // Finds all Pagos rows for one UuidComplemento; rows in DocumentosRelacionados with
            // the same UuidComplemento are found through
            // IX_DocumentosRelacionados_UuidComplemento.
            migrationBuilder.CreateIndex(
                name: "IX_Pagos_UuidComplemento",
                schema: "Pagos",
                table: "Pagos",
                column: "UuidComplemento");

            migrationBuilder.CreateIndex(
                name: "IX_Hallazgos_Uuid",
                schema: "Revision",
                table: "Hallazgos",
                column: "Uuid");

            // Because the index is non-unique, a lookup by Rfc can return several Clientes rows.
            migrationBuilder.CreateIndex(
                name: "IX_Clientes_Rfc",
                schema: "Terceros",
                table: "Clientes",
                column: "Rfc");

            migrationBuilder.CreateIndex(
                name: "IX_Proveedores_Rfc",
                schema: "Terceros",
                table: "Proveedores",
                column: "Rfc");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped in alphabetical order rather than in reverse creation order. This
            // works because Up declared no foreign keys, so no drop depends on another. Each
            // table's indexes are removed with it, so no DropIndex calls are needed.
            migrationBuilder.DropTable(
                name: "Archivos",
                schema: "Cargas");

            migrationBuilder.DropTable(
                name: "Clientes",
                schema: "Terceros");

            migrationBuilder.DropTable(
                name: "Comprobantes",
                schema: "Cfdi");

            migrationBuilder.DropTable(
                name: "DocumentosRelacionados",
                schema: "Pagos");

            migrationBuilder.DropTable(
                name: "EstadoFacturas",
                schema: "Conciliacion");

            migrationBuilder.DropTable(
                name: "Estatus",
                schema: "Sat");

            migrationBuilder.DropTable(
                name: "FechasPago",
                schema: "Conciliacion");

            migrationBuilder.DropTable(
                name: "Hallazgos",
                schema: "Revision");

            migrationBuilder.DropTable(
                name: "Lotes",
                schema: "Cargas");

            migrationBuilder.DropTable(
                name: "Pagos",
                schema: "Pagos");

            migrationBuilder.DropTable(
                name: "Proveedores",
                schema: "Terceros");

            migrationBuilder.DropTable(
                name: "Relaciones",
                schema: "Cfdi");

            // Dropping Xml deletes the stored Contenido bytes for every Uuid. Running Up again
            // restores only the empty structure, not the data.
            migrationBuilder.DropTable(
                name: "Xml",
                schema: "Cfdi");
        }
    }
}
