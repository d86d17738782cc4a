namespace Core.Contpaqi;

public sealed record ResumenEnvioAdd(int Pendientes, int Enviados, int YaEstaban, int NoEntraron, int Cancelaciones,
    string Respaldo, TimeSpan Duracion, int NoRegresados = 0, int RelacionadosCorregidos = 0, string Motivo = null, int Reintentar = 0, int Retenidos = 0);

public sealed record ConfiguracionEnvioAdd(bool Decidido, bool Activo, DateTime Desde,
    bool AddDeContabilidad, string Sistemas,
    bool Todo = false, bool SePuedeEscribir = false,
    bool SoloComercial = false);

public sealed record UsoAdd(bool Contabilidad, bool Comercial, bool Nominas)
{
    /// <summary>
    /// Payroll alone does not allow writing. It only matters when deciding whether an entry is
    /// marked cancelled.
    /// </summary>
    public bool SePuedeEscribir => Contabilidad || Comercial;

    public bool SoloComercial => Comercial && !Contabilidad;

    // Si el add está solo con Comercial, las pólizas de Nóminas no se mandan
    public bool SeManda(string tipo) => SePuedeEscribir && !(SoloComercial && tipo == "N");

    public bool EsDeComercial(bool emitido, bool timbradoPorComercial) => Comercial && emitido && timbradoPorComercial;

    // Solo se marca como cancelada una póliza que ninguno de los usos impartidos timbró: si por lo menos uno sigue timbrado, la póliza sigue vigente.
    public bool SeMarcaCancelado(bool emitido, bool timbradoPorComercial, bool timbradoPorNominas) =>
        !emitido || !(Comercial && timbradoPorComercial) && !(Nominas && timbradoPorNominas);
}

public sealed record TimbradosAdd(Dictionary<Guid, string> Comercial, HashSet<Guid> Nominas)
{
    public static readonly TimbradosAdd Ninguno = new(new Dictionary<Guid, string>(), []);

    /// <summary>
    /// A null set counts every UUID as stamped, so that usage never lets an entry be marked
    /// cancelled. An empty set, as in Ninguno, counts none as stamped.
    /// </summary>
    public bool PorComercial(Guid uuid) => Comercial == null || Comercial.ContainsKey(uuid);
    public bool PorNominas(Guid uuid) => Nominas == null || Nominas.Contains(uuid);
}

public sealed record ConfiguracionLecturaAdd(bool Decidido, bool Todo, DateTime Desde);
