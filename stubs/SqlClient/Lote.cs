// Parte del sustituto de SQL Server: un lote de T-SQL con variables y control de flujo (DECLARE,
// SET, IF ... ELSE, EXEC, THROW, USE, @@ROWCOUNT) y las órdenes de administración se
// corren sentencia por sentencia: las variables viven aquí y llegan a cada sentencia como
// parámetros; lo demás lo traduce TraductorTSql.
using System.Data;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Data.SqlClient;

internal sealed class Lote
{
    /// <summary>Palabras que empiezan una sentencia de lote.</summary>
    private static readonly HashSet<string> Inicios = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "INSERT", "UPDATE", "DECLARE", "SET", "IF", "EXEC", "THROW",
        "BACKUP", "RESTORE", "DBCC", "CHECKPOINT", "USE", "ALTER",
    };

    private sealed class Variable(object? valor, NpgsqlDbType? tipo)
    {
        public object? Valor { get; set; } = valor;
        public NpgsqlDbType? Tipo { get; } = tipo;
    }

    private readonly SqlConnection _cn;
    private readonly SqlTransaction? _tx;
    private readonly int _espera;
    private readonly Dictionary<string, Variable> _variables = new(StringComparer.OrdinalIgnoreCase);
    private int _filas;

    public List<DataTable> Resultados { get; } = [];
    public int Afectadas { get; private set; } = -1;

    public Lote(SqlConnection cn, SqlTransaction? tx, int espera, IEnumerable<SqlParameter> parametros)
    {
        _cn = cn;
        _tx = tx;
        _espera = espera;
        foreach (var p in parametros)
            _variables["@" + SqlParameterCollection.Nombre(p.ParameterName)] = new Variable(p.Value, p.TipoFijado ? p.NpgsqlDbType : null);
    }

    /// <summary>Sugerencias de tabla con las que SQL Server retiene lo leído hasta el fin de la transacción.</summary>
    private static readonly HashSet<string> Retienen = new(StringComparer.OrdinalIgnoreCase) { "UPDLOCK", "HOLDLOCK" };

    /// <summary>
    /// Las tablas que se leen con WITH (UPDLOCK, HOLDLOCK...): "esquema.tabla" en minúsculas. PostgreSQL no
    /// bloquea un rango de llaves que aún no existen; su equivalente es un candado de la transacción por tabla.
    /// </summary>
    private static List<string> Retenidas(List<Token> t)
    {
        var tablas = new List<string>();
        for (int i = 0; i < t.Count; i++)
        {
            var a = TraductorTSql.Sig(t, i);
            if (!t[i].Es("WITH") || a < 0 || !t[a].EsSimbolo("(")
                || !t.GetRange(a, TraductorTSql.Cierre(t, a) - a).Any(x => x.Tipo == TipoToken.Palabra && Retienen.Contains(x.Texto))) continue;
            // Un alias suelto tras el nombre (FROM t x WITH ...) se salta.
            var j = TraductorTSql.Ant(t, i);
            if (j >= 0 && TraductorTSql.Ant(t, j) is var k && k >= 0 && t[k].Tipo is TipoToken.Palabra or TipoToken.Identificador
                && !t[k].Es("FROM") && !t[k].Es("JOIN") && !t[k].Es("UPDATE") && !t[k].Es("INTO")) j = t[k].Es("AS") ? TraductorTSql.Ant(t, k) : k;
            var partes = new List<string>();
            while (j >= 0 && t[j].Tipo is TipoToken.Palabra or TipoToken.Identificador)
            {
                partes.Insert(0, t[j].Texto.Trim('[', ']', '"').ToLowerInvariant());
                var punto = TraductorTSql.Ant(t, j);
                if (punto < 0 || !t[punto].EsSimbolo(".")) break;
                j = TraductorTSql.Ant(t, punto);
            }
            if (partes.Count > 0) tablas.Add(string.Join(".", partes));
        }
        return tablas;
    }

    /// <summary>Toma, dentro de la transacción, el candado de cada tabla que la sentencia lee reteniéndola.</summary>
    private void Retener(List<Token> sentencia)
    {
        if (_tx is null) return;
        foreach (var tabla in Retenidas(sentencia))
        {
            using var candado = new NpgsqlCommand("SELECT pg_advisory_xact_lock(hashtextextended('tabla:' || @t, 0))", _cn.Interna, _tx.Interna) { CommandTimeout = _espera };
            candado.Parameters.AddWithValue("t", tabla);
            Correr(candado.ExecuteNonQuery);
        }
    }

    /// <summary>Si el texto necesita correr sentencia por sentencia.</summary>
    public static bool Necesita(List<Token> t)
    {
        if (Retenidas(t).Count > 0) return true;
        int nivel = 0;
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x.EsSimbolo("(")) nivel++;
            else if (x.EsSimbolo(")")) nivel--;
            else if (x.Tipo == TipoToken.Variable && x.Texto.StartsWith("@@", StringComparison.Ordinal)) return true;
            else if (nivel == 0 && x.Tipo == TipoToken.Palabra)
            {
                var antes = TraductorTSql.Ant(t, i);
                var alInicio = antes < 0 || t[antes].EsSimbolo(";");
                if (x.Es("DECLARE") || x.Es("EXEC") || x.Es("THROW") || x.Es("USE") || x.Es("BACKUP")
                    || x.Es("RESTORE") || x.Es("DBCC") || x.Es("CHECKPOINT")) return true;
                if (x.Es("IF") && alInicio) return true;
                if (x.Es("ALTER") && TraductorTSql.Sig(t, i) is var d && d >= 0 && (t[d].Es("DATABASE") || t.Any(y => y.Es("REBUILD")))) return true;
                if (x.Es("SET") && alInicio) return true;
            }
        }
        return false;
    }

    public void Ejecutar(List<Token> t)
    {
        int i = 0;
        while ((i = Saltar(t, i)) < t.Count) i = Sentencia(t, i, ejecutar: true);
    }

    /// <summary>Salta espacios, comentarios y ';'.</summary>
    private static int Saltar(List<Token> t, int i)
    {
        while (i < t.Count && (t[i].Tipo is TipoToken.Espacio or TipoToken.Comentario || t[i].EsSimbolo(";"))) i++;
        return i;
    }

    /// <summary>Corre (o solo recorre) la sentencia que empieza en <paramref name="i"/>; da dónde sigue.</summary>
    private int Sentencia(List<Token> t, int i, bool ejecutar)
    {
        var x = t[i];
        if (x.Es("IF"))
        {
            var inicio = i + 1;
            var fin = FinCondicion(t, inicio);
            if (ejecutar) Retener(t.GetRange(inicio, fin - inicio));
            var cumple = ejecutar && Verdad(t.GetRange(inicio, fin - inicio));
            var sigue = Sentencia(t, Saltar(t, fin), ejecutar && cumple);
            var otra = Saltar(t, sigue);
            if (otra < t.Count && t[otra].Es("ELSE"))
                sigue = Sentencia(t, Saltar(t, otra + 1), ejecutar && !cumple);
            return sigue;
        }
        var f = FinSentencia(t, i);
        if (ejecutar) Simple(t.GetRange(i, f - i));
        return f;
    }

    /// <summary>La condición de un IF termina donde empieza, a nivel cero, su sentencia.</summary>
    private static int FinCondicion(List<Token> t, int i)
    {
        int nivel = 0;
        for (int j = i; j < t.Count; j++)
        {
            if (t[j].EsSimbolo("(")) nivel++;
            else if (t[j].EsSimbolo(")")) nivel--;
            else if (nivel == 0 && t[j].Tipo == TipoToken.Palabra && Inicios.Contains(t[j].Texto)) return j;
        }
        return t.Count;
    }

    /// <summary>Fin de una sentencia simple: su ';', el ELSE del IF, o la palabra que abre la siguiente.</summary>
    private static int FinSentencia(List<Token> t, int s)
    {
        var clase = t[s].Texto.Split(' ')[0].ToUpperInvariant();
        int nivel = 0;
        bool conSet = false;
        for (int j = s + 1; j < t.Count; j++)
        {
            var x = t[j];
            if (x.EsSimbolo("(")) { nivel++; continue; }
            if (x.EsSimbolo(")")) { nivel--; continue; }
            if (nivel != 0 || x.Tipo is TipoToken.Espacio or TipoToken.Comentario) continue;
            if (x.EsSimbolo(";")) return j;
            if (x.Tipo != TipoToken.Palabra) continue;
            if (x.Es("ELSE")) return j;
            if (x.Es("SET"))
            {
                if ((clase == "UPDATE" && !conSet) || clase == "ALTER") { conSet = true; continue; }
                return j;
            }
            if (Inicios.Contains(x.Texto)) return j;
        }
        return t.Count;
    }

    /// <summary>Evalúa una condición de T-SQL en el servidor.</summary>
    private bool Verdad(List<Token> condicion)
    {
        var texto = "SELECT CASE WHEN " + TraductorTSql.Texto(condicion) + " THEN 1 ELSE 0 END";
        return Convert.ToInt32(Escalar(texto)) == 1;
    }

    private object? Escalar(string tsql)
    {
        var tabla = Consultar(tsql);
        return tabla.Rows.Count > 0 && tabla.Columns.Count > 0 ? tabla.Rows[0][0] : null;
    }

    /// <summary>Una sentencia sin control de flujo.</summary>
    private void Simple(List<Token> s)
    {
        var primero = s.First(x => x.Tipo is not (TipoToken.Espacio or TipoToken.Comentario));
        var texto = TraductorTSql.Texto(s).Trim();
        Retener(s);
        switch (primero.Texto.ToUpperInvariant())
        {
            case "DECLARE":
                Declarar(s);
                return;
            case "SET":
                Asignar(s);
                return;
            case "EXEC":
                Exec(s);
                return;
            case "THROW":
                Lanzar(s);
                return;
            case "USE":
                var nombre = texto.Substring(3).Trim().Trim('[', ']', '"');
                _cn.Interna.ChangeDatabase(nombre.Equals("master", StringComparison.OrdinalIgnoreCase) ? "postgres" : nombre);
                Catalogo.Preparar(_cn);
                return;
            case "BACKUP" or "RESTORE" or "DBCC" or "CHECKPOINT":
            case "ALTER" when texto.StartsWith("ALTER DATABASE", StringComparison.OrdinalIgnoreCase) || Administracion.EsReconstruccion(texto):
                var tabla = Administracion.Ejecutar(_cn, texto, Valor, _espera);
                if (tabla is not null) Resultados.Add(tabla);
                else _filas = 0;
                return;
        }
        if (primero.Es("SELECT") && Asignaciones(s) is { Count: > 0 } destinos)
        {
            var fila = Consultar(TraductorTSql.Texto(s)).Rows.Cast<DataRow>().LastOrDefault();
            if (fila is not null)
                for (int k = 0; k < destinos.Count; k++) _variables[destinos[k]].Valor = fila[k];
            // After SELECT @a = ..., @@ROWCOUNT here is only 0 or 1 even when several rows come
            // back, unlike SQL Server, which counts every row while also leaving the last row's
            // values in the variables.
            _filas = fila is null ? 0 : 1;
            return;
        }
        if (primero.Es("SELECT"))
        {
            var r = Consultar(texto);
            _filas = r.Rows.Count;
            Resultados.Add(r);
            return;
        }
        _filas = NoConsulta(texto);
        Afectadas = (Afectadas < 0 ? 0 : Afectadas) + Math.Max(_filas, 0);
    }

    /// <summary>SELECT @a = x, @b = y ...: quita los destinos y los devuelve en orden.</summary>
    private static List<string> Asignaciones(List<Token> s)
    {
        var destinos = new List<string>();
        int nivel = 0;
        for (int i = 0; i < s.Count; i++)
        {
            if (s[i].EsSimbolo("(")) nivel++;
            else if (s[i].EsSimbolo(")")) nivel--;
            else if (nivel == 0 && s[i].Es("FROM")) break;
            else if (nivel == 0 && s[i].Tipo == TipoToken.Variable && TraductorTSql.Sig(s, i) is var igual && igual >= 0 && s[igual].EsSimbolo("=")
                     && TraductorTSql.Ant(s, i) is var antes && antes >= 0 && (s[antes].Es("SELECT") || s[antes].EsSimbolo(",")))
            {
                destinos.Add(s[i].Texto);
                TraductorTSql.Quitar(s, i, igual);
            }
        }
        return destinos;
    }

    private void Declarar(List<Token> s)
    {
        // DECLARE @a tipo [= valor] [, @b tipo [= valor]]
        int i = 1;
        while (i < s.Count)
        {
            i = s.FindIndex(i, x => x.Tipo == TipoToken.Variable);
            if (i < 0) break;
            var nombre = s[i].Texto;
            var tipoIni = TraductorTSql.Sig(s, i);
            var fin = tipoIni;
            int nivel = 0;
            while (fin < s.Count && fin >= 0)
            {
                if (s[fin].EsSimbolo("(")) nivel++;
                else if (s[fin].EsSimbolo(")")) nivel--;
                else if (nivel == 0 && (s[fin].EsSimbolo("=") || s[fin].EsSimbolo(","))) break;
                fin++;
            }
            var tipo = TipoDe(s[tipoIni].Texto);
            object? valor = null;
            if (fin < s.Count && s[fin].EsSimbolo("="))
            {
                var desde = fin + 1;
                var hasta = desde;
                nivel = 0;
                while (hasta < s.Count && !(nivel == 0 && s[hasta].EsSimbolo(",")))
                {
                    if (s[hasta].EsSimbolo("(")) nivel++;
                    else if (s[hasta].EsSimbolo(")")) nivel--;
                    hasta++;
                }
                valor = Escalar("SELECT " + TraductorTSql.Texto(s.GetRange(desde, hasta - desde)));
                fin = hasta;
            }
            _variables[nombre] = new Variable(valor, tipo);
            i = fin + 1;
        }
    }

    /// <summary>
    /// Every declared type other than int is kept as text, unlike SQL Server, where a variable
    /// keeps its declared type such as bigint, decimal or datetime.
    /// </summary>
    private static NpgsqlDbType? TipoDe(string tipo) => tipo.ToLowerInvariant() switch
    {
        "int" => NpgsqlDbType.Integer,
        _ => NpgsqlDbType.Text,
    };

    private void Asignar(List<Token> s)
    {
        var v = TraductorTSql.Sig(s, 0);
        // Opciones de la sesión: solo LOCK_TIMEOUT tiene efecto en PostgreSQL.
        var opcion = v >= 0 ? s[v].Texto.ToUpperInvariant() : "";
        if (opcion == "LOCK_TIMEOUT" && TraductorTSql.Sig(s, v) is var n && n >= 0)
            NoConsulta($"SET lock_timeout = {int.Parse(s[n].Texto, CultureInfo.InvariantCulture)}");
    }

    /// <summary>
    /// The number and message are read from the first and third tokens after THROW; the state
    /// argument is ignored and the number is not checked against the 50000 minimum that SQL Server
    /// requires, and THROW with no arguments, which SQL Server uses to rethrow inside CATCH, has no
    /// case here.
    /// </summary>
    private void Lanzar(List<Token> s)
    {
        var partes = s.Where(x => x.Tipo is not (TipoToken.Espacio or TipoToken.Comentario)).ToList();
        var numero = Convert.ToInt32(Valor(partes[1]), CultureInfo.InvariantCulture);
        var mensaje = Convert.ToString(Valor(partes[3]), CultureInfo.InvariantCulture) ?? "";
        throw new SqlException(mensaje, numero);
    }

    /// <summary>El valor de un literal o de una variable.</summary>
    private object? Valor(Token x) => x.Tipo switch
    {
        TipoToken.Variable => _variables.TryGetValue(x.Texto, out var v) ? v.Valor : null,
        TipoToken.Cadena => x.Texto.Substring(1, x.Texto.Length - 2).Replace("''", "'"),
        TipoToken.Numero => decimal.Parse(x.Texto, CultureInfo.InvariantCulture) is var d && d == Math.Truncate(d) && Math.Abs(d) <= int.MaxValue ? (object)(int)d : d,
        _ => x.Es("NULL") ? null : x.Texto,
    };

    /// <summary>EXEC [@r =] procedimiento argumentos: los del sistema se hacen aquí, los demás en el servidor.</summary>
    private void Exec(List<Token> s)
    {
        var p = s.Where(x => x.Tipo is not (TipoToken.Espacio or TipoToken.Comentario)).ToList();
        int i = 1;
        string? retorno = null;
        if (p[i].Tipo == TipoToken.Variable && p.Count > i + 1 && p[i + 1].EsSimbolo("="))
        {
            retorno = p[i].Texto;
            i += 2;
        }
        var nombre = "";
        while (i < p.Count && (p[i].Tipo is TipoToken.Palabra or TipoToken.Identificador || p[i].EsSimbolo(".")))
            nombre = p[i++].Texto.Trim('[', ']', '"');
        var argumentos = new List<(string? Nombre, Token Valor, bool Salida)>();
        while (i < p.Count)
        {
            string? etiqueta = null;
            if (p[i].Tipo == TipoToken.Variable && i + 1 < p.Count && p[i + 1].EsSimbolo("="))
            {
                etiqueta = p[i].Texto.TrimStart('@');
                i += 2;
            }
            var valor = p[i++];
            var salida = i < p.Count && p[i].Es("OUTPUT");
            if (salida) i++;
            argumentos.Add((etiqueta, valor, salida));
            if (i < p.Count && p[i].EsSimbolo(",")) i++;
        }

        object? resultado;
        switch (nombre.ToLowerInvariant())
        {
            case "xp_fileexist":
                resultado = 0;
                var existe = File.Exists(Administracion.Ruta(Convert.ToString(Valor(argumentos[0].Valor)) ?? "")) ? 1 : 0;
                if (argumentos.Count > 1 && argumentos[1].Salida) _variables[argumentos[1].Valor.Texto].Valor = existe;
                break;
            case "xp_instance_regread":
                resultado = 0;
                var leido = Convert.ToString(Valor(argumentos[2].Valor)) is { } valorRegistro
                    && valorRegistro.Equals("BackupDirectory", StringComparison.OrdinalIgnoreCase)
                    ? Administracion.CarpetaRespaldos(_cn.Interna) : null;
                if (argumentos.Count > 3 && argumentos[3].Salida) _variables[argumentos[3].Valor.Texto].Valor = leido;
                break;
            default:
                var lista = argumentos.Select((a, k) => (a.Nombre is null ? "" : TraductorTSql.Comillas(a.Nombre) + " => ") + $"@_a{k}").ToList();
                var orden = new NpgsqlCommand($"SELECT {nombre}({string.Join(", ", lista)})", _cn.Interna, _tx?.Interna) { CommandTimeout = _espera };
                for (int k = 0; k < argumentos.Count; k++)
                {
                    var v = Valor(argumentos[k].Valor);
                    orden.Parameters.Add(new NpgsqlParameter("_a" + k, v ?? DBNull.Value) { NpgsqlDbType = v is string ? NpgsqlDbType.Unknown : Tipo(v) });
                }
                resultado = Correr(() => orden.ExecuteScalar());
                break;
        }
        if (retorno is not null) _variables[retorno].Valor = resultado is null or DBNull ? 0 : Convert.ToInt32(resultado, CultureInfo.InvariantCulture);
    }

    private static NpgsqlDbType Tipo(object? v) => v switch
    {
        int => NpgsqlDbType.Integer,
        _ => NpgsqlDbType.Unknown,
    };

    /// <summary>La orden traducida, con las variables que nombra como parámetros.</summary>
    private NpgsqlCommand Orden(string tsql)
    {
        var tokens = TraductorTSql.Tokens(tsql);
        var texto = TraductorTSql.Traducir(tsql, new BaseDe(_cn.Interna));
        texto = texto.Replace("@@ROWCOUNT", _filas.ToString(CultureInfo.InvariantCulture));
        var orden = new NpgsqlCommand(texto, _cn.Interna, _tx?.Interna) { CommandTimeout = _espera };
        foreach (var nombre in tokens.Where(x => x.Tipo == TipoToken.Variable && !x.Texto.StartsWith("@@", StringComparison.Ordinal))
                     .Select(x => x.Texto).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!_variables.TryGetValue(nombre, out var v)) throw new SqlException($"Must declare the scalar variable \"{nombre}\".", 137);
            var p = new NpgsqlParameter(nombre.Substring(1), v.Valor ?? DBNull.Value);
            if (v.Tipo is { } tipo && !(v.Valor is string && tipo == NpgsqlDbType.Text)) p.NpgsqlDbType = tipo;
            else if (v.Valor is string) p.NpgsqlDbType = NpgsqlDbType.Unknown;
            orden.Parameters.Add(p);
        }
        return orden;
    }

    private DataTable Consultar(string tsql)
    {
        using var orden = Orden(tsql);
        return Correr(() =>
        {
            using var lector = orden.ExecuteReader();
            var tabla = new DataTable();
            tabla.Load(lector);
            return tabla;
        });
    }

    private int NoConsulta(string tsql)
    {
        using var orden = Orden(tsql);
        var r = Correr(orden.ExecuteNonQuery);
        if (SqlCommand.CambiaEstructura(orden.CommandText)) Catalogo.Invalidar(_cn.Interna);
        return r;
    }

    private static T Correr<T>(Func<T> hacer)
    {
        try { return hacer(); }
        catch (PostgresException ex) { throw SqlException.Desde(ex); }
    }
}
