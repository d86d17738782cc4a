using System.Collections.Concurrent;
using System.Text.Json;
using Core.Storage;
using Microsoft.Data.SqlClient;

namespace Core.Sat;

/// <summary>Avance de una verificación en curso, para enseñarlo mientras se mide.</summary>
public sealed record AvanceEnProceso(int Revisados, int Total, int EnProceso);
