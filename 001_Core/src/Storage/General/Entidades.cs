namespace Core.Storage.General;

/// <summary>Una empresa en un periodo: su base de datos (tabla Configuracion.Empresas).</summary>
public class Empresa
{
    public int Id { get; set; }
    public string Rfc { get; set; } = "";
    public string RazonSocial { get; set; } = "";
    public int Periodo { get; set; }
    public string BaseDatos { get; set; } = "";
    /// <summary>La base del periodo del que salió este.</summary>
    public string? BaseAnterior { get; set; }
    /// <summary>La base de CONTPAQi Contabilidad enlazada.</summary>
    public string? BaseContabilidad { get; set; }
    public DateTime? PeriodoDesde { get; set; }
    public DateTime? PeriodoHasta { get; set; }
    public bool Cerrada { get; set; }
    public DateTime FechaAlta { get; set; }
    public DateTime? FechaCierre { get; set; }
}

/// <summary>Una base de CONTPAQi enlazada a un RFC, en su orden (tabla Configuracion.EnlacesContpaqi).</summary>
public class EnlaceContpaqi
{
    public int Id { get; set; }
    public string Rfc { get; set; } = "";
    public string Enlace { get; set; } = "";
    public int Orden { get; set; }
}
