/*
 * Creates the general database in one migration. Up makes sure three schemas exist, creates ten
 * tables in them and then adds seven indexes. Down drops the ten tables in exactly the reverse
 * order of creation. Configuracion holds companies, link entries, parameters and saved views; Sat
 * holds certificates and the 69-B list; Seguridad holds the log, active sessions, users and
 * user-company links. No foreign keys are declared, so the schema itself does not enforce
 * relations such as UsuariosEmpresas to Usuarios. The uniqueness rules come from the unique
 * indexes at the end of Up, which run only after every table exists.
 */
using System;
using Core.Storage.General;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Core.Migrations.General
{
    /// <summary>La base general: empresas, usuarios, bitácora, lista 69-B y vistas.</summary>
    [DbContext(typeof(GeneralDbContext))]
    [Migration("20240115000000_Inicial")]
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each schema must exist before any CreateTable that names it. EnsureSchema creates a
            // schema only when it is missing, so a database that already has one of them does not
            // fail at this step.
            migrationBuilder.EnsureSchema(
                name: "Sat");

            migrationBuilder.EnsureSchema(
                name: "Configuracion");

            migrationBuilder.EnsureSchema(
                name: "Seguridad");

            // Each row is one company for one Periodo, with BaseDatos naming its database. The
            // identity Id starts at 1 and grows by 1. Cerrada is required while FechaCierre may be
            // null, and nothing here makes a closing date required when Cerrada is true.
            migrationBuilder.CreateTable(
                name: "Empresas",
                schema: "Configuracion",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Rfc = table.Column<string>(maxLength: 13, nullable: false),
                    RazonSocial = table.Column<string>(maxLength: 300, nullable: false),
                    Periodo = table.Column<int>(nullable: false),
                    BaseDatos = table.Column<string>(maxLength: 128, nullable: false),
                    BaseAnterior = table.Column<string>(maxLength: 128, nullable: true),
                    BaseContabilidad = table.Column<string>(maxLength: 128, nullable: true),
                    PeriodoDesde = table.Column<DateTime>(nullable: true),
                    PeriodoHasta = table.Column<DateTime>(nullable: true),
                    Cerrada = table.Column<bool>(nullable: false),
                    FechaAlta = table.Column<DateTime>(nullable: false),
                    FechaCierre = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Empresas", x => x.Id);
                });

            // Holds several Enlace names per RFC, ordered by Orden. The index below makes only the
            // pair Rfc plus Enlace unique, so two links of one RFC may share the same Orden value.
            migrationBuilder.CreateTable(
                name: "EnlacesContpaqi",
                schema: "Configuracion",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Rfc = table.Column<string>(maxLength: 13, nullable: false),
                    Enlace = table.Column<string>(maxLength: 128, nullable: false),
                    Orden = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EnlacesContpaqi", x => x.Id);
                });

            // A key-value table keyed directly by Clave (up to 100 characters), so each key exists
            // at most once and inserting an existing key fails. Valor has no length limit and may
            // be null.
            migrationBuilder.CreateTable(
                name: "Parametros",
                schema: "Configuracion",
                columns: table => new
                {
                    Clave = table.Column<string>(maxLength: 100, nullable: false),
                    Valor = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Parametros", x => x.Clave);
                });

            // Saved views per user. ColumnasJson is text of unlimited length and cannot be null,
            // and Compartida is a required flag. A user may keep several named entries for the
            // same Vista, but the unique index below rejects two with the same Nombre.
            migrationBuilder.CreateTable(
                name: "Vistas",
                schema: "Configuracion",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Usuario = table.Column<string>(maxLength: 50, nullable: false),
                    Nombre = table.Column<string>(maxLength: 100, nullable: false),
                    Vista = table.Column<string>(maxLength: 30, nullable: false),
                    ColumnasJson = table.Column<string>(nullable: false),
                    Compartida = table.Column<bool>(nullable: false),
                    Fecha = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Vistas", x => x.Id);
                });

            // Keyed by NoCertificado instead of an identity, so storing the same certificate
            // number twice fails on the primary key. Contenido is a byte column with no size
            // limit.
            migrationBuilder.CreateTable(
                name: "CertificadosTimbrado",
                schema: "Sat",
                columns: table => new
                {
                    NoCertificado = table.Column<string>(maxLength: 20, nullable: false),
                    FechaAlta = table.Column<DateTime>(nullable: false),
                    Contenido = table.Column<byte[]>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CertificadosTimbrado", x => x.NoCertificado);
                });

            // The RFC itself is the key, so the table holds one row per RFC. A load that contains
            // the same RFC twice fails on the primary key unless the duplicates are merged before
            // inserting.
            migrationBuilder.CreateTable(
                name: "Lista69B",
                schema: "Sat",
                columns: table => new
                {
                    Rfc = table.Column<string>(maxLength: 13, nullable: false),
                    Nombre = table.Column<string>(maxLength: 500, nullable: false),
                    Situacion = table.Column<string>(maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Lista69B", x => x.Rfc);
                });

            // The log uses a bigint identity, leaving room for far more rows than an int key
            // would, and Detalle is its only optional column. Fecha gets a non-unique index below,
            // so filtering or ordering by date can use an index.
            migrationBuilder.CreateTable(
                name: "Bitacora",
                schema: "Seguridad",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Fecha = table.Column<DateTime>(nullable: false),
                    Usuario = table.Column<string>(maxLength: 50, nullable: false),
                    UsuarioWindows = table.Column<string>(maxLength: 150, nullable: false),
                    Equipo = table.Column<string>(maxLength: 100, nullable: false),
                    Accion = table.Column<string>(maxLength: 100, nullable: false),
                    Detalle = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Bitacora", x => x.Id);
                });

            // Id is a Guid with no identity annotation, so each insert must supply the value
            // instead of the database generating it. Serie is indexed but not unique, so several
            // sessions may share one Serie. Inicio and UltimoLatido are both required.
            migrationBuilder.CreateTable(
                name: "SesionesActivas",
                schema: "Seguridad",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    Serie = table.Column<string>(maxLength: 64, nullable: false),
                    Usuario = table.Column<string>(maxLength: 50, nullable: false),
                    Equipo = table.Column<string>(maxLength: 100, nullable: false),
                    UsuarioWindows = table.Column<string>(maxLength: 150, nullable: false),
                    Inicio = table.Column<DateTime>(nullable: false),
                    UltimoLatido = table.Column<DateTime>(nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SesionesActivas", x => x.Id);
                });

            // Hash (up to 64 bytes), Sal (up to 32 bytes) and Iteraciones are stored on each row,
            // so rows made with different iteration counts can coexist. VenceEl is a date-only
            // column. The three Ver flags default to true, so an insert that omits them grants all
            // three.
            migrationBuilder.CreateTable(
                name: "Usuarios",
                schema: "Seguridad",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Clave = table.Column<string>(maxLength: 50, nullable: false),
                    Nombre = table.Column<string>(maxLength: 150, nullable: false),
                    Rol = table.Column<string>(maxLength: 20, nullable: false),
                    Hash = table.Column<byte[]>(maxLength: 64, nullable: false),
                    Sal = table.Column<byte[]>(maxLength: 32, nullable: false),
                    Iteraciones = table.Column<int>(nullable: false),
                    Activo = table.Column<bool>(nullable: false),
                    DebeCambiarContrasena = table.Column<bool>(nullable: false),
                    FechaAlta = table.Column<DateTime>(nullable: false),
                    UltimoAcceso = table.Column<DateTime>(nullable: true),
                    VenceEl = table.Column<DateTime>(type: "date", nullable: true),
                    VerIngresos = table.Column<bool>(nullable: false, defaultValue: true),
                    VerPagos = table.Column<bool>(nullable: false, defaultValue: true),
                    VerEgresos = table.Column<bool>(nullable: false, defaultValue: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Usuarios", x => x.Id);
                });

            // Refers to a company by RFC rather than by Empresas.Id, and Empresas can hold several
            // rows for one RFC, one per Periodo. The composite key, led by UsuarioId, blocks a
            // duplicate user-RFC pair. With no foreign keys, deleting a user or a company leaves
            // these rows in place.
            migrationBuilder.CreateTable(
                name: "UsuariosEmpresas",
                schema: "Seguridad",
                columns: table => new
                {
                    UsuarioId = table.Column<int>(nullable: false),
                    Rfc = table.Column<string>(maxLength: 13, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsuariosEmpresas", x => new { x.UsuarioId, x.Rfc });
                });

            // No two company rows may point at the same database name.
            migrationBuilder.CreateIndex(
                name: "IX_Empresas_BaseDatos",
                schema: "Configuracion",
                table: "Empresas",
                column: "BaseDatos",
                unique: true);

            // Allows one company row per RFC and Periodo; a second row for the same pair fails.
            migrationBuilder.CreateIndex(
                name: "IX_Empresas_Rfc_Periodo",
                schema: "Configuracion",
                table: "Empresas",
                columns: new[] { "Rfc", "Periodo" },
                unique: true);

            // The same Enlace cannot be listed twice for one RFC.
            migrationBuilder.CreateIndex(
                name: "IX_EnlacesContpaqi_Rfc_Enlace",
                schema: "Configuracion",
                table: "EnlacesContpaqi",
                columns: new[] { "Rfc", "Enlace" },
                unique: true);

            // A user cannot have two views with the same Nombre for the same Vista, whether or not
            // they are shared.
            migrationBuilder.CreateIndex(
                name: "IX_Vistas_Usuario_Vista_Nombre",
                schema: "Configuracion",
                table: "Vistas",
                columns: new[] { "Usuario", "Vista", "Nombre" },
                unique: true);

            // Not unique, since many log entries can share a timestamp.
            migrationBuilder.CreateIndex(
                name: "IX_Bitacora_Fecha",
                schema: "Seguridad",
                table: "Bitacora",
                column: "Fecha");

            // Not unique, matching the rule that several sessions may share a Serie.
            migrationBuilder.CreateIndex(
                name: "IX_SesionesActivas_Serie",
                schema: "Seguridad",
                table: "SesionesActivas",
                column: "Serie");

            // Id is the key, but this index also keeps Clave unique, so no two users share a
            // Clave.
            migrationBuilder.CreateIndex(
                name: "IX_Usuarios_Clave",
                schema: "Seguridad",
                table: "Usuarios",
                column: "Clave",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // With no foreign keys, constraints do not force this order. Each index goes away with
            // its table. The three schemas created by EnsureSchema are left in place.
            migrationBuilder.DropTable(
                name: "UsuariosEmpresas",
                schema: "Seguridad");

            migrationBuilder.DropTable(
                name: "Usuarios",
                schema: "Seguridad");

            migrationBuilder.DropTable(
                name: "SesionesActivas",
                schema: "Seguridad");

            migrationBuilder.DropTable(
                name: "Bitacora",
                schema: "Seguridad");

            migrationBuilder.DropTable(
                name: "Lista69B",
                schema: "Sat");

            migrationBuilder.DropTable(
                name: "CertificadosTimbrado",
                schema: "Sat");

            migrationBuilder.DropTable(
                name: "Vistas",
                schema: "Configuracion");

            migrationBuilder.DropTable(
                name: "Parametros",
                schema: "Configuracion");

            migrationBuilder.DropTable(
                name: "EnlacesContpaqi",
                schema: "Configuracion");

            migrationBuilder.DropTable(
                name: "Empresas",
                schema: "Configuracion");
        }
    }
}
