using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Core.Migrations.Empresa
{
    /// <inheritdoc />
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run in this order, and SQL Server refuses to drop a table while a foreign key
            // in another remaining table still references it, so any referenced table must stay
            // below its dependents. Only tables are dropped; the schemas stay.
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

            // Schema and table share the name, so this drops [Pagos].[Pagos].
            migrationBuilder.DropTable(
                name: "Pagos",
                schema: "Pagos");

            migrationBuilder.DropTable(
                name: "Proveedores",
                schema: "Terceros");

            migrationBuilder.DropTable(
                name: "Relaciones",
                schema: "Cfdi");

            migrationBuilder.DropTable(
                name: "Xml",
                schema: "Cfdi");
        }
    }
}
