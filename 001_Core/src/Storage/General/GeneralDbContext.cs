using Microsoft.EntityFrameworkCore;

namespace Core.Storage.General;

/// <summary>
/// Usuario autorizado para entrar a la aplicación (tabla Seguridad.Usuarios).
/// La contraseña se guarda como hash PBKDF2: nunca en texto plano.
/// </summary>
public class Usuario
  {
  public int Id { get; set; }
  public string Clave { get; set; } = "";
  /// <summary>Nombre visible del usuario.</summary>
  public string Nombre { get; set; } = "";
  /// <summary><see cref="Roles"/>: Administrador, Contador, Compras, Ventas,
  /// Nomina, Auditor o Usuario.</summary>
  public string Rol { get; set; } = "Usuario";
  public byte[] Hash { get; set; } = Array.Empty<byte>();
  public byte[] Sal { get; set; } = Array.Empty<byte>();
  /// <summary>
  /// Stored per user so each hash is checked with the count it was made with; raising the count for
  /// new passwords leaves existing ones valid.
  /// </summary>
  public int Iteraciones { get; set; }
  /// <summary>Si es false no puede entrar aunque tenga contraseña.</summary>
  public bool Activo { get; set; } = true;
  /// <summary>Si es true la próxima vez que entre se le pedirá cambiar su
  /// contraseña (útil tras restablecérsela).</summary>
  public bool DebeCambiarContrasena { get; set; }
  public DateTime FechaAlta { get; set; }
  /// <summary>Última vez que inició sesión; null si nunca.</summary>
  public DateTime? UltimoAcceso { get; set; }
  /// <summary>Vigencia: después de esta fecha no puede entrar. Null = no
  /// vence nunca.</summary>
  public DateTime? VenceEl { get; set; }
  /// <summary>Si puede ver la pantalla Ingresos.</summary>
  public bool VerIngresos { get; set; } = true;
  /// <summary>Si puede ver la pantalla Pagos.</summary>
  public bool VerPagos { get; set; } = true;
  /// <summary>Si puede ver la pantalla Egresos.</summary>
  public bool VerEgresos { get; set; } = true;
  }

/// <summary>
/// Una pareja (usuario, RFC) autorizada para abrir una empresa.
/// </summary>
public class UsuarioEmpresa
  {
  public int UsuarioId { get; set; }
  public string Rfc { get; set; } = "";
  }

/// <summary>
/// Roles con permiso sobre la aplicación.
/// </summary>
public static class Roles
  {
  public const string Administrador = "Administrador";
  public const string Contador = "Contador";
  public const string Compras = "Compras";
  public const string Ventas = "Ventas";
  public const string Nomina = "Nomina";
  public const string Auditor = "Auditor";
  public const string Usuario = "Usuario";

  /// <summary>Roles asignables desde Seguridad, en el orden en que se elige.</summary>
  public static readonly string[] Todos =
    {
    Administrador,
    Contador,
    Compras,
    Ventas,
    Nomina,
    Auditor
    };
  }

/// <summary>
/// Evento de la bitácora de seguridad (tabla Seguridad.Bitacora).
/// </summary>
public class EventoBitacora
  {
  public long Id { get; set; }
  public DateTime Fecha { get; set; }
  public string Usuario { get; set; } = "";
  public string UsuarioWindows { get; set; } = "";
  public string Equipo { get; set; } = "";
  public string Accion { get; set; } = "";
  public string? Detalle { get; set; }
  }

/// <summary>
/// Contribuyente de la lista 69-B del SAT.
/// </summary>
public class Contribuyente69B
  {
  public string Rfc { get; set; } = "";
  public string Nombre { get; set; } = "";
  public string Situacion { get; set; } = "";
  }

/// <summary>
/// Una sesión abierta de la aplicación (tabla Seguridad.SesionesActivas).
/// </summary>
public class SesionActiva
  {
  public Guid Id { get; set; }
  public string Serie { get; set; } = "";
  public string Usuario { get; set; } = "";
  public string Equipo { get; set; } = "";
  public string UsuarioWindows { get; set; } = "";
  public DateTime Inicio { get; set; }
  public DateTime UltimoLatido { get; set; }
  }

/// <summary>
/// Certificado de timbrado guardado (tabla Sat.CertificadosTimbrado).
/// </summary>
public class CertificadoTimbrado
  {
  /// <summary>Los veinte dígitos decimales, y no el noSerie hexadecimal de los
  /// .cer.</summary>
  public string NoCertificado { get; set; } = "";
  public DateTime FechaAlta { get; set; }
  public byte[] Contenido { get; set; } = Array.Empty<byte>();
  }

/// <summary>
/// Configuración guardada en la base, accesible desde cualquier equipo.
/// </summary>
public class Parametro
  {
  public string Clave { get; set; } = "";
  public string? Valor { get; set; }
  }

/// <summary>
/// Vista con nombre guardada por un usuario o compartida por todos: las
/// columnas elegidas y el orden con que salieron.
/// </summary>
public class VistaGuardada
  {
  public int Id { get; set; }
  public string Usuario { get; set; } = "";
  public string Nombre { get; set; } = "";
  public string Vista { get; set; } = "";
  /// <summary>Array de nombres de columna, ya en orden.</summary>
  public string ColumnasJson { get; set; } = "[]";
  public bool Compartida { get; set; }
  public DateTime Fecha { get; set; }
  }

/// <summary>Contexto de la base general.</summary>
public class GeneralDbContext: DbContext
  {
  public GeneralDbContext(DbContextOptions<GeneralDbContext> opciones): base(opciones) { }

  public DbSet<Empresa> Empresas => Set<Empresa>();
  public DbSet<EnlaceContpaqi> EnlacesContpaqi => Set<EnlaceContpaqi>();
  public DbSet<Usuario> Usuarios => Set<Usuario>();
  public DbSet<UsuarioEmpresa> UsuariosEmpresas => Set<UsuarioEmpresa>();
  public DbSet<EventoBitacora> Bitacora => Set<EventoBitacora>();
  public DbSet<Contribuyente69B> Lista69B => Set<Contribuyente69B>();
  public DbSet<Parametro> Parametros => Set<Parametro>();
  public DbSet<VistaGuardada> Vistas => Set<VistaGuardada>();
  public DbSet<SesionActiva> SesionesActivas => Set<SesionActiva>();
  public DbSet<CertificadoTimbrado> CertificadosTimbrado => Set<CertificadoTimbrado>();

  protected override void OnModelCreating(ModelBuilder m)
    {
    m.Entity<Empresa>(e =>
      {
      e.ToTable("Empresas", "Configuracion");
      // Thirteen characters fits the longest RFC, that of a natural person.
      e.Property(x => x.Rfc).HasMaxLength(13).IsRequired();
      e.Property(x => x.RazonSocial).HasMaxLength(300).IsRequired();
      e.Property(x => x.BaseDatos).HasMaxLength(128).IsRequired();
      e.Property(x => x.BaseAnterior).HasMaxLength(128);
      e.Property(x => x.BaseContabilidad).HasMaxLength(128);
      e.HasIndex(x => x.BaseDatos).IsUnique();
      // Only one row per RFC and period; every row must also name a different database.
      e.HasIndex(x => new { x.Rfc, x.Periodo }).IsUnique();
      });

    m.Entity<Usuario>(e =>
      {
      e.ToTable("Usuarios", "Seguridad");
      e.Property(x => x.Clave).HasMaxLength(50).IsRequired();
      e.Property(x => x.Nombre).HasMaxLength(150).IsRequired();
      e.Property(x => x.Rol).HasMaxLength(20).IsRequired();
      // Holds at most 64 bytes, and Sal at most 32; a longer derived key or salt won't fit these
      // columns.
      e.Property(x => x.Hash).HasMaxLength(64).IsRequired();
      e.Property(x => x.Sal).HasMaxLength(32).IsRequired();
      e.HasIndex(x => x.Clave).IsUnique();
      // The database fills in true for rows inserted without these columns.
      e.Property(x => x.VerIngresos).HasDefaultValue(true).ValueGeneratedNever();
      e.Property(x => x.VerPagos).HasDefaultValue(true).ValueGeneratedNever();
      e.Property(x => x.VerEgresos).HasDefaultValue(true).ValueGeneratedNever();
      // Stored as a date only, so any time of day is lost on save.
      e.Property(x => x.VenceEl).HasColumnType("date");
      });

    m.Entity<UsuarioEmpresa>(e =>
      {
      e.ToTable("UsuariosEmpresas", "Seguridad");
      // The key is the pair itself, so granting the same RFC to the same user twice fails on save
      // instead of adding a second row.
      e.HasKey(x => new { x.UsuarioId, x.Rfc });
      e.Property(x => x.Rfc).HasMaxLength(13);
      });

    m.Entity<EventoBitacora>(e =>
      {
      e.ToTable("Bitacora", "Seguridad");
      e.Property(x => x.Usuario).HasMaxLength(50);
      e.Property(x => x.UsuarioWindows).HasMaxLength(150);
      e.Property(x => x.Equipo).HasMaxLength(100);
      e.Property(x => x.Accion).HasMaxLength(100).IsRequired();
      e.HasIndex(x => x.Fecha);
      });

    m.Entity<CertificadoTimbrado>(e =>
      {
      e.ToTable("CertificadosTimbrado", "Sat");
      // The twenty-digit number is the key, so saving a certificate with the same number again is
      // rejected as a duplicate.
      e.HasKey(x => x.NoCertificado);
      e.Property(x => x.NoCertificado).HasMaxLength(20);
      });

    m.Entity<SesionActiva>(e =>
      {
      e.ToTable("SesionesActivas", "Seguridad");
      e.Property(x => x.Serie).HasMaxLength(64).IsRequired();
      e.Property(x => x.Usuario).HasMaxLength(50).IsRequired();
      e.Property(x => x.Equipo).HasMaxLength(100).IsRequired();
      e.Property(x => x.UsuarioWindows).HasMaxLength(150).IsRequired();
      // The index isn't unique, so several open sessions may share a Serie.
      e.HasIndex(x => x.Serie);
      });

    m.Entity<Contribuyente69B>(e =>
      {
      e.ToTable("Lista69B", "Sat");
      // One row per RFC; a load that repeats an RFC fails on save.
      e.HasKey(x => x.Rfc);
      e.Property(x => x.Rfc).HasMaxLength(13);
      e.Property(x => x.Nombre).HasMaxLength(500);
      e.Property(x => x.Situacion).HasMaxLength(50);
      });

    m.Entity<VistaGuardada>(e =>
      {
      e.ToTable("Vistas", "Configuracion");
      e.Property(x => x.Usuario).HasMaxLength(50);
      e.Property(x => x.Nombre).HasMaxLength(100);
      e.Property(x => x.Vista).HasMaxLength(30);
      // A view name must be unique per user and screen; the same name may repeat on another screen
      // or for another user.
      e.HasIndex(x => new { x.Usuario, x.Vista, x.Nombre }).IsUnique();
      });

    m.Entity<EnlaceContpaqi>(e =>
      {
      e.ToTable("EnlacesContpaqi", "Configuracion");
      e.Property(x => x.Rfc).HasMaxLength(13).IsRequired();
      e.Property(x => x.Enlace).HasMaxLength(128).IsRequired();
      e.HasIndex(x => new { x.Rfc, x.Enlace }).IsUnique();
      });

    m.Entity<Parametro>(e =>
      {
      e.ToTable("Parametros", "Configuracion");
      e.HasKey(x => x.Clave);
      e.Property(x => x.Clave).HasMaxLength(100);
      });
    }

  public static GeneralDbContext Crear(string? cadena = null)
    {
    var opciones = new DbContextOptionsBuilder<GeneralDbContext>()
      .UseSqlServer(
        cadena ?? ConfiguracionSql.CadenaGeneral(),
        sql => sql.MigrationsHistoryTable("__EFMigrationsHistory", "Sistema"))
      .Options;
    return new GeneralDbContext(opciones);
    }
  }

/// <summary>
/// Fábrica de contexto en tiempo de diseño para los comandos de migración.
/// </summary>
public class FabricaGeneral: Microsoft.EntityFrameworkCore.Design.IDesignTimeDbContextFactory<GeneralDbContext>
  {
  /// <summary>
  /// The args are ignored: migration commands always connect through the default string that Crear
  /// uses when given null.
  /// </summary>
  public GeneralDbContext CreateDbContext(string[] args)
    => GeneralDbContext.Crear();
  }
