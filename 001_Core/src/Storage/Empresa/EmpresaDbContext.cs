/*
 * Maps the company database for Entity Framework Core on SQL Server, placing each entity in a
 * named table under a schema such as Cargas, Cfdi, Pagos, Retenciones, Contpaqi, Nomina, Terceros,
 * Conciliacion, Revision, Sat or Sistema. OnModelCreating sets keys, string lengths, decimal
 * column types and indexes, and relies on two helpers: Montos gives money and quantity columns one
 * shared decimal type, and Terceros gives suppliers and customers the same layout. Crear turns a
 * database name into a connection string and hands it to CrearConCadena, which builds the options
 * and returns a new context. Each context instance is bound to one company database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Data.SqlClient;

namespace Core.Storage.Empresa;

/// <summary>Contexto de la base de empresa — esquemas Sistema/Cfdi/Revision.</summary>
public class EmpresaDbContext(DbContextOptions<EmpresaDbContext> opciones) : DbContext(opciones)
{
    /// <summary>
    /// Each set property is expression-bodied, so every access calls Set&lt;T&gt;() on this context
    /// and no set is stored in a field.
    /// </summary>
    public DbSet<Lote> Lotes => Set<Lote>();
    public DbSet<ArchivoLote> ArchivosLote => Set<ArchivoLote>();
    public DbSet<Comprobante> Comprobantes => Set<Comprobante>();
    public DbSet<XmlComprobante> Xmls => Set<XmlComprobante>();
    public DbSet<CertificadoXml> CertificadosXml => Set<CertificadoXml>();
    public DbSet<EncabezadoCfdi> Encabezados => Set<EncabezadoCfdi>();
    public DbSet<Concepto> Conceptos => Set<Concepto>();
    public DbSet<ImpuestoCfdi> Impuestos => Set<ImpuestoCfdi>();
    public DbSet<ParametroEmpresa> Parametros => Set<ParametroEmpresa>();
    public DbSet<Relacion> Relaciones => Set<Relacion>();
    public DbSet<Pago> Pagos => Set<Pago>();
    public DbSet<ReciboNomina> RecibosNomina => Set<ReciboNomina>();
    public DbSet<EnvioAdd> EnviosAdd => Set<EnvioAdd>();
    public DbSet<ControlAdd> ControlesAdd => Set<ControlAdd>();
    public DbSet<PolizaContpaqi> PolizasContpaqi => Set<PolizaContpaqi>();
    public DbSet<EstatusSistema> EstatusSistemas => Set<EstatusSistema>();
    public DbSet<RetencionCfdi> Retenciones => Set<RetencionCfdi>();
    public DbSet<RetencionImpuesto> RetencionImpuestos => Set<RetencionImpuesto>();
    public DbSet<DocumentoRelacionado> DocumentosRelacionados => Set<DocumentoRelacionado>();
    public DbSet<Proveedor> Proveedores => Set<Proveedor>();
    public DbSet<Cliente> Clientes => Set<Cliente>();
    public DbSet<FechaPagoCapturada> FechasPago => Set<FechaPagoCapturada>();
    public DbSet<EstadoFactura> EstadoFacturas => Set<EstadoFactura>();
    public DbSet<Hallazgo> Hallazgos => Set<Hallazgo>();
    public DbSet<EstatusSat> EstatusSat => Set<EstatusSat>();
    public DbSet<SolicitudSat> SolicitudesSat => Set<SolicitudSat>();

    /// <summary>
    /// Mappings are written by hand, one entity block per type, so a new property that needs a
    /// length, a decimal type or an index has to be added to its block here.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder m)
    {
        // Lote declares no HasKey, so its key comes from the EF Core naming convention rather than
        // from this block.
        m.Entity<Lote>(e =>
        {
            e.ToTable("Lotes", "Cargas");
            // On SQL Server a max length turns a string column into nvarchar(n); EF Core does not
            // check the length, so a longer value is rejected by the server when saved.
            e.Property(x => x.Usuario).HasMaxLength(50);
            e.Property(x => x.UsuarioWindows).HasMaxLength(150);
            e.Property(x => x.Equipo).HasMaxLength(100);
            e.Property(x => x.Origen).HasMaxLength(20);
            e.Property(x => x.Descripcion).HasMaxLength(500);
        });
        m.Entity<ArchivoLote>(e =>
        {
            e.ToTable("Archivos", "Cargas");
            e.Property(x => x.Nombre).HasMaxLength(400);
            e.Property(x => x.Resultado).HasMaxLength(20);
            e.Property(x => x.Motivo).HasMaxLength(1000);
            // Indexing LoteId speeds up loading every file of one batch, which is the usual way
            // these rows are read.
            e.HasIndex(x => x.LoteId);
        });
        m.Entity<Comprobante>(e =>
        {
            e.ToTable("Comprobantes", "Cfdi");
            // The UUID is the primary key, so one comprobante can be stored only once and a second
            // insert with the same UUID fails.
            e.HasKey(x => x.Uuid);
            e.Property(x => x.Version).HasMaxLength(5);
            e.Property(x => x.Tipo).HasMaxLength(1);
            e.Property(x => x.RfcEmisor).HasMaxLength(13);
            e.Property(x => x.RfcReceptor).HasMaxLength(13);
            e.Property(x => x.NombreEmisor).HasMaxLength(300);
            e.Property(x => x.NombreReceptor).HasMaxLength(300);
            e.Property(x => x.Serie).HasMaxLength(25);
            e.Property(x => x.Folio).HasMaxLength(40);
            e.Property(x => x.Moneda).HasMaxLength(3);
            e.Property(x => x.MetodoPago).HasMaxLength(3);
            e.Property(x => x.FormaPago).HasMaxLength(2);
            e.Property(x => x.CondicionesDePago).HasMaxLength(1000);
            e.Property(x => x.SelloUltimos8).HasMaxLength(8);
            e.Property(x => x.CopiadoDe).HasMaxLength(128);
            // Montos receives several property builders in one call and gives each the same
            // decimal(19,6) column type.
            Montos(e.Property(x => x.SubTotal), e.Property(x => x.Descuento),
                   e.Property(x => x.Total), e.Property(x => x.IvaTrasladado), e.Property(x => x.TipoCambio));
            // Column order in this composite index matters: it serves filters that start with
            // Tipo, then narrow by Emitido and MetodoPago, but not filters on Emitido alone.
            e.HasIndex(x => new { x.Tipo, x.Emitido, x.MetodoPago });
            e.HasIndex(x => x.RfcEmisor);
            e.HasIndex(x => x.RfcReceptor);
        });
        m.Entity<XmlComprobante>(e =>
        {
            e.ToTable("Xml", "Cfdi");
            e.HasKey(x => x.Uuid);
            // The 32-character Huella matches the key of the Certificados table, but no
            // relationship is declared, so the two are joined by value only.
            e.Property(x => x.Huella).HasMaxLength(32);
        });
        m.Entity<CertificadoXml>(e =>
        {
            e.ToTable("Certificados", "Cfdi");
            e.HasKey(x => x.Huella);
            // IsFixedLength makes the key nchar(32); SQL Server pads a shorter value with spaces
            // up to 32 characters.
            e.Property(x => x.Huella).HasMaxLength(32).IsFixedLength();
        });
        m.Entity<EncabezadoCfdi>(e =>
        {
            e.ToTable("Encabezados", "Cfdi");
            e.HasKey(x => x.Uuid);
            e.Property(x => x.UsoCfdi).HasMaxLength(4);
            e.Property(x => x.RegimenFiscalEmisor).HasMaxLength(3);
            e.Property(x => x.RegimenFiscalReceptor).HasMaxLength(3);
            e.Property(x => x.DomicilioFiscalReceptor).HasMaxLength(5);
            e.Property(x => x.LugarExpedicion).HasMaxLength(5);
            e.Property(x => x.Exportacion).HasMaxLength(2);
            e.Property(x => x.NoCertificado).HasMaxLength(20);
            e.Property(x => x.NoCertificadoSat).HasMaxLength(20);
            e.Property(x => x.RfcProvCertif).HasMaxLength(13);
            e.Property(x => x.Complementos).HasMaxLength(300);
            // Tax totals of the header use the same decimal type as the amounts on Comprobante, so
            // sums across the tables keep the same scale.
            Montos(e.Property(x => x.TotalTraslados), e.Property(x => x.TotalRetenciones),
                   e.Property(x => x.IvaRetenido), e.Property(x => x.IsrRetenido),
                   e.Property(x => x.Ieps), e.Property(x => x.LocalesTrasladados),
                   e.Property(x => x.LocalesRetenidos));
        });
        m.Entity<Concepto>(e =>
        {
            e.ToTable("Conceptos", "Cfdi");
            e.Property(x => x.ClaveProdServ).HasMaxLength(10);
            e.Property(x => x.NoIdentificacion).HasMaxLength(100);
            e.Property(x => x.ClaveUnidad).HasMaxLength(5);
            e.Property(x => x.Unidad).HasMaxLength(50);
            e.Property(x => x.Descripcion).HasMaxLength(1000);
            e.Property(x => x.ObjetoImp).HasMaxLength(2);
            Montos(e.Property(x => x.Cantidad), e.Property(x => x.ValorUnitario),
                   e.Property(x => x.Importe), e.Property(x => x.Descuento),
                   e.Property(x => x.Iva), e.Property(x => x.Ieps),
                   e.Property(x => x.IvaRetenido), e.Property(x => x.IsrRetenido));
            // Lines are found by the UUID of their comprobante; the index on ClaveProdServ
            // supports lookups by product or service code.
            e.HasIndex(x => x.Uuid);
            e.HasIndex(x => x.ClaveProdServ);
        });
        m.Entity<ImpuestoCfdi>(e =>
        {
            e.ToTable("Impuestos", "Cfdi");
            e.Property(x => x.Tipo).HasMaxLength(10);
            e.Property(x => x.Impuesto).HasMaxLength(3);
            e.Property(x => x.TipoFactor).HasMaxLength(10);
            Montos(e.Property(x => x.TasaOCuota), e.Property(x => x.Base), e.Property(x => x.Importe));
            e.HasIndex(x => x.Uuid);
        });
        m.Entity<ParametroEmpresa>(e =>
        {
            e.ToTable("Parametros", "Sistema");
            // Parameters form a key-value table: the text Clave is the key, so each key can hold
            // only one row.
            e.HasKey(x => x.Clave);
            e.Property(x => x.Clave).HasMaxLength(100);
        });
        m.Entity<Relacion>(e =>
        {
            e.ToTable("Relaciones", "Cfdi");
            e.Property(x => x.TipoRelacion).HasMaxLength(2);
            e.HasIndex(x => x.Uuid);
            // Both ends of a relation are indexed, so related documents can be found from either
            // UUID.
            e.HasIndex(x => x.UuidRelacionado);
        });
        m.Entity<Pago>(e =>
        {
            e.ToTable("Pagos", "Pagos");
            e.Property(x => x.FormaPago).HasMaxLength(2);
            e.Property(x => x.Moneda).HasMaxLength(3);
            Montos(e.Property(x => x.Monto), e.Property(x => x.TipoCambio));
            e.HasIndex(x => x.UuidComplemento);
        });
        m.Entity<RetencionCfdi>(e =>
        {
            // This table shares the name Comprobantes with the Cfdi one but lives in the
            // Retenciones schema, so the two do not clash.
            e.ToTable("Comprobantes", "Retenciones");
            e.HasKey(x => x.Uuid);
            // ValueGeneratedNever means EF Core never creates a key value here; the UUID read from
            // the document must be set before saving.
            e.Property(x => x.Uuid).ValueGeneratedNever();
            e.Property(x => x.Version).HasMaxLength(5);
            e.Property(x => x.RfcEmisor).HasMaxLength(13);
            e.Property(x => x.NombreEmisor).HasMaxLength(300);
            e.Property(x => x.Nacionalidad).HasMaxLength(10);
            e.Property(x => x.RfcReceptor).HasMaxLength(13);
            e.Property(x => x.NumRegIdTrib).HasMaxLength(40);
            e.Property(x => x.NombreReceptor).HasMaxLength(300);
            e.Property(x => x.CveRetenc).HasMaxLength(2);
            e.Property(x => x.DescRetenc).HasMaxLength(100);
            e.Property(x => x.FolioInt).HasMaxLength(20);
            e.Property(x => x.Complementos).HasMaxLength(300);
            Montos(e.Property(x => x.MontoTotOperacion), e.Property(x => x.MontoTotGrav),
                   e.Property(x => x.MontoTotExent), e.Property(x => x.MontoTotRet),
                   e.Property(x => x.IsrRetenido), e.Property(x => x.IvaRetenido),
                   e.Property(x => x.IepsRetenido));
            e.HasIndex(x => new { x.Emitido, x.Ejercicio });
        });
        m.Entity<RetencionImpuesto>(e =>
        {
            e.ToTable("Impuestos", "Retenciones");
            e.Property(x => x.Impuesto).HasMaxLength(4);
            e.Property(x => x.TipoPago).HasMaxLength(30);
            Montos(e.Property(x => x.Monto));
            // Base gets decimal(19,6) directly, the same type Montos would give.
            e.Property(x => x.Base).HasColumnType("decimal(19,6)");
            e.HasIndex(x => x.Uuid);
        });
        m.Entity<EstatusSistema>(e =>
        {
            e.ToTable("EstatusSistemas", "Contpaqi");
            // The composite key allows one status row for each UUID, Sistema and Rol combination,
            // so the same document can be tracked in several systems and roles.
            e.HasKey(x => new { x.Uuid, x.Sistema, x.Rol });
            e.Property(x => x.Sistema).HasMaxLength(12);
            e.Property(x => x.Rol).HasMaxLength(10);
            e.Property(x => x.Base).HasMaxLength(128);
            e.Property(x => x.Documento).HasMaxLength(120);
        });
        m.Entity<PolizaContpaqi>(e =>
        {
            e.ToTable("Polizas", "Contpaqi");
            // Polizas uses its own Id as key, so several entries can point at one UUID; the Uuid
            // index serves those lookups.
            e.HasKey(x => x.Id);
            e.Property(x => x.Texto).HasMaxLength(120);
            e.HasIndex(x => x.Uuid);
        });
        m.Entity<EnvioAdd>(e =>
        {
            e.ToTable("Envios", "Contpaqi");
            // Keying on UUID plus GuidAdd keeps one send record for each document and target pair;
            // the Resultado index supports filtering by outcome.
            e.HasKey(x => new { x.Uuid, x.GuidAdd });
            e.Property(x => x.Uuid).ValueGeneratedNever();
            e.Property(x => x.Resultado).HasMaxLength(20);
            e.Property(x => x.Detalle).HasMaxLength(500);
            e.HasIndex(x => x.Resultado);
        });
        m.Entity<ControlAdd>(e =>
        {
            e.ToTable("ControlAdd", "Contpaqi");
            // ControlAdd uses the same composite key as Envios, with an extra index on GuidAdd
            // alone because the composite key cannot serve a lookup by its second column.
            e.HasKey(x => new { x.Uuid, x.GuidAdd });
            e.Property(x => x.Uuid).ValueGeneratedNever();
            e.HasIndex(x => x.GuidAdd);
        });
        m.Entity<ReciboNomina>(e =>
        {
            e.ToTable("Recibos", "Nomina");
            e.HasKey(x => x.Uuid);
            e.Property(x => x.Uuid).ValueGeneratedNever();
            e.Property(x => x.RfcEmpleado).HasMaxLength(13);
            e.Property(x => x.NombreEmpleado).HasMaxLength(300);
            e.Property(x => x.Curp).HasMaxLength(18);
            e.Property(x => x.NumSeguridadSocial).HasMaxLength(15);
            e.Property(x => x.NumEmpleado).HasMaxLength(15);
            e.Property(x => x.Departamento).HasMaxLength(100);
            e.Property(x => x.Puesto).HasMaxLength(100);
            e.Property(x => x.TipoRegimen).HasMaxLength(2);
            e.Property(x => x.PeriodicidadPago).HasMaxLength(2);
            e.Property(x => x.TipoNomina).HasMaxLength(1);
            // The date type stores no time of day, so any time part of these three dates is
            // dropped when saved.
            e.Property(x => x.FechaPago).HasColumnType("date");
            e.Property(x => x.FechaInicialPago).HasColumnType("date");
            e.Property(x => x.FechaFinalPago).HasColumnType("date");
            Montos(e.Property(x => x.NumDiasPagados), e.Property(x => x.SalarioDiarioIntegrado),
                   e.Property(x => x.TotalPercepciones), e.Property(x => x.TotalGravado),
                   e.Property(x => x.TotalExento), e.Property(x => x.TotalSeparacionIndemnizacion),
                   e.Property(x => x.TotalDeducciones), e.Property(x => x.IsrRetenido),
                   e.Property(x => x.TotalOtrosPagos), e.Property(x => x.SubsidioEntregado),
                   e.Property(x => x.SubsidioCausado), e.Property(x => x.Neto));
            // Indexes on RfcEmpleado and FechaPago back queries by employee and by pay date.
            e.HasIndex(x => x.RfcEmpleado);
            e.HasIndex(x => x.FechaPago);
        });
        m.Entity<DocumentoRelacionado>(e =>
        {
            e.ToTable("DocumentosRelacionados", "Pagos");
            e.Property(x => x.Serie).HasMaxLength(25);
            e.Property(x => x.Folio).HasMaxLength(40);
            e.Property(x => x.MonedaDR).HasMaxLength(3);
            Montos(e.Property(x => x.Equivalencia), e.Property(x => x.ImpSaldoAnt),
                   e.Property(x => x.ImpPagado), e.Property(x => x.ImpSaldoInsoluto));
            e.HasIndex(x => x.UuidFactura);
            e.HasIndex(x => x.UuidComplemento);
        });
        // Proveedor and Cliente share one layout through Terceros and differ only in table name.
        m.Entity<Proveedor>(e => Terceros<Proveedor>(e, "Proveedores"));
        m.Entity<Cliente>(e => Terceros<Cliente>(e, "Clientes"));
        m.Entity<FechaPagoCapturada>(e =>
        {
            e.ToTable("FechasPago", "Conciliacion");
            e.HasKey(x => x.Uuid);
            e.Property(x => x.Usuario).HasMaxLength(50);
        });
        m.Entity<EstadoFactura>(e =>
        {
            e.ToTable("EstadoFacturas", "Conciliacion");
            e.HasKey(x => x.Uuid);
            e.Property(x => x.Estado).HasMaxLength(30);
            e.Property(x => x.Moneda).HasMaxLength(3);
            e.Property(x => x.OrigenFecha).HasMaxLength(20);
            // Conciliation amounts use the common decimal type; the index on Emitido and Estado
            // serves listings filtered by direction and state.
            Montos(e.Property(x => x.Total), e.Property(x => x.Pagado), e.Property(x => x.Saldo),
                   e.Property(x => x.ImporteNotasCredito), e.Property(x => x.IvaPendiente));
            e.HasIndex(x => new { x.Emitido, x.Estado });
        });
        m.Entity<Hallazgo>(e =>
        {
            e.ToTable("Hallazgos", "Revision");
            e.Property(x => x.Regla).HasMaxLength(60);
            e.Property(x => x.Gravedad).HasMaxLength(15);
            e.Property(x => x.Mensaje).HasMaxLength(1000);
            e.HasIndex(x => x.Uuid);
        });
        m.Entity<EstatusSat>(e =>
        {
            e.ToTable("Estatus", "Sat");
            e.HasKey(x => x.Uuid);
            e.Property(x => x.Estado).HasMaxLength(30);
            e.Property(x => x.CodigoEstatus).HasMaxLength(200);
            e.Property(x => x.EsCancelable).HasMaxLength(60);
            e.Property(x => x.EstatusCancelacion).HasMaxLength(60);
            e.Property(x => x.ValidacionEfos).HasMaxLength(10);
            // Efecto holds one character, the same width as Tipo on Comprobante.
            e.Property(x => x.Efecto).HasMaxLength(1);
        });
        m.Entity<SolicitudSat>(e =>
        {
            e.ToTable("Solicitudes", "Sat");
            e.Property(x => x.Tipo).HasMaxLength(20);
            e.Property(x => x.Contenido).HasMaxLength(20);
            // HasDefaultValue makes SQL Server fill in "Descarga" when the property is left null
            // on insert, and EF Core reads the stored value back after saving.
            e.Property(x => x.Proposito).HasMaxLength(20).HasDefaultValue("Descarga");
            e.Property(x => x.IdSolicitud).HasMaxLength(60);
            e.Property(x => x.Estado).HasMaxLength(20);
            e.Property(x => x.Mensaje).HasMaxLength(500);
            // Package lists are kept as text of up to 4000 characters rather than in a separate
            // table.
            e.Property(x => x.Paquetes).HasMaxLength(4000);
            e.Property(x => x.PaquetesListos).HasMaxLength(4000);
            e.Property(x => x.Usuario).HasMaxLength(50);
            e.Property(x => x.Equipo).HasMaxLength(100);
            // This index serves lookups of earlier requests by type, content and end date.
            e.HasIndex(x => new { x.Tipo, x.Contenido, x.Hasta });
        });
    }

    /// <summary>
    /// The Tercero constraint lets the lambdas reach Clave, Rfc and Nombre on either entity; each
    /// call puts the given table in the Terceros schema with Clave as key, so a duplicate Clave is
    /// rejected.
    /// </summary>
    private static void Terceros<T>(EntityTypeBuilder<T> e, string tabla) where T : Tercero
    {
        e.ToTable(tabla, "Terceros");
        e.HasKey(x => x.Clave);
        e.Property(x => x.Clave).HasMaxLength(320);
        e.Property(x => x.Rfc).HasMaxLength(13);
        e.HasIndex(x => x.Rfc);
        e.Property(x => x.Nombre).HasMaxLength(300);
    }

    /// <summary>
    /// The params array lets one call cover any number of columns, and an empty call changes
    /// nothing. decimal(19,6) keeps 13 digits before the point and 6 after it, so 1234.5678901
    /// keeps only six decimals when stored, and amounts of 10 trillion or more do not fit.
    /// </summary>
    private static void Montos(params PropertyBuilder[] propiedades)
    {
        foreach (var p in propiedades) p.HasColumnType("decimal(19,6)");
    }

    /// <summary>Crea un contexto apuntando a una empresa (base de datos).</summary>
    public static EmpresaDbContext Crear(string baseDatos) =>
        CrearConCadena(ConfiguracionSql.CadenaEmpresa(baseDatos));

    /// <summary>
    /// New options are built on every call and a fresh context is returned, with nothing shared or
    /// cached; the caller gets the instance and must dispose it.
    /// </summary>
    public static EmpresaDbContext CrearConCadena(string cadena)
    {
        var opt = new DbContextOptionsBuilder<EmpresaDbContext>()
            .UseSqlServer(cadena, sql =>
            {
                // Keeping the migration history table in the Sistema schema means each company
                // database records its own applied migrations there.
                sql.MigrationsHistoryTable("__EFMigrationsHistory", "Sistema");
                // Commands may run up to 300 seconds, five minutes, before SqlClient cancels them,
                // instead of the 30-second default.
                sql.CommandTimeout(300);
            })
            .Options;
        // The context is created straight from the built options, so it never reads configuration
        // from dependency injection.
        return new EmpresaDbContext(opt);
    }
}
