// Parte del sustituto de SQL Server: traduce el texto T-SQL que el programa escribe al dialecto de
// PostgreSQL en su camino al servidor. El texto que EF Core genera para PostgreSQL pasa sin cambio
// (sus identificadores ya van entre comillas dobles).
using System.Text;

namespace Microsoft.Data.SqlClient;

internal enum TipoToken { Espacio, Comentario, Cadena, Identificador, Palabra, Numero, Variable, Simbolo }

internal sealed class Token(TipoToken tipo, string texto)
{
    public TipoToken Tipo { get; set; } = tipo;
    public string Texto { get; set; } = texto;
    /// <summary>No se toca al traducir nombres (un tipo de dato).</summary>
    public bool Fijo { get; set; }
    public bool Es(string palabra) => Tipo == TipoToken.Palabra && Texto.Equals(palabra, StringComparison.OrdinalIgnoreCase);
    public bool EsSimbolo(string s) => Tipo == TipoToken.Simbolo && Texto == s;
    public override string ToString() => Texto;
}

/// <summary>Lo que el traductor necesita saber de la base a la que va el texto.</summary>
internal interface IBase
{
    /// <summary>El nombre exacto de un esquema, tabla o columna de la base, o null.</summary>
    string? NombreReal(string nombre);

    /// <summary>El esquema local (ya listo, con <paramref name="tabla"/> si la hay allá) por el que se llega a
    /// <paramref name="esquema"/> de otra base; "" si la base es esta misma; null si no hay una base con ese nombre.</summary>
    string? Remoto(string baseDatos, string esquema, string tabla);
}

internal static partial class TraductorTSql
{
    /// <summary>Palabras reservadas que nunca son nombres de tabla ni de columna.</summary>
    private static readonly HashSet<string> Reservadas = new(StringComparer.OrdinalIgnoreCase)
    {
        "ADD", "ALL", "ALTER", "AND", "ANY", "AS", "ASC", "BEGIN", "BETWEEN", "BY", "CASE", "CAST", "CHECK",
        "COLUMN", "COMMIT", "CONSTRAINT", "CREATE", "CROSS", "CURRENT", "DECLARE", "DEFAULT", "DELETE",
        "DESC", "DISTINCT", "DROP", "ELSE", "END", "ESCAPE", "EXCEPT", "EXEC", "EXECUTE", "EXISTS", "FETCH",
        "FOR", "FOREIGN", "FROM", "FULL", "GROUP", "HAVING", "IF", "IN", "INDEX", "INNER", "INSERT",
        "INTERSECT", "INTO", "IS", "JOIN", "KEY", "LEFT", "LIKE", "ILIKE", "LIMIT", "MERGE", "NOT", "NULL",
        "OF", "OFFSET", "ON", "OR", "ORDER", "OUTER", "OVER", "PARTITION", "PRIMARY", "REFERENCES",
        "RETURNING", "RIGHT", "ROLLBACK", "ROWS", "ROW", "SELECT", "SET", "TABLE", "THEN", "TOP", "TRAN",
        "TRANSACTION", "UNION", "UNIQUE", "UPDATE", "USING", "VALUES", "WHEN", "WHERE", "WHILE", "WITH",
        "TRUE", "FALSE", "ONLY", "NEXT", "FIRST", "APPLY", "OUTPUT", "THROW", "RETURN", "PRINT", "GO",
        "NOCOUNT", "OFF", "COLLATE", "LATERAL", "CONFLICT", "DO", "NOTHING", "IDENTITY", "INTERVAL",
    };

    /// <summary>Tipos de T-SQL y su equivalente en PostgreSQL.</summary>
    private static readonly Dictionary<string, string> Tipos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["nvarchar"] = "varchar", ["varchar"] = "varchar", ["uniqueidentifier"] = "uuid", ["date"] = "date",
        ["int"] = "integer", ["bigint"] = "bigint", ["decimal"] = "numeric",
    };

    /// <summary>Sugerencias de tabla de SQL Server que PostgreSQL no necesita.</summary>
    private static readonly HashSet<string> Sugerencias = new(StringComparer.OrdinalIgnoreCase)
    {
        "UPDLOCK", "HOLDLOCK",
    };

    /// <summary>Traduce un lote T-SQL para la base <paramref name="b"/>.</summary>
    public static string Traducir(string sql, IBase b) => Traducir(Tokens(sql), b);

    /// <summary>Traduce los tokens de un lote ya leído (los cambia en su lugar).</summary>
    public static string Traducir(List<Token> t, IBase b)
    {
        Lexico(t);
        Cadenas(t);
        Funciones(t);
        Like(t);
        TresPartes(t, b);
        Nombres(t, b.NombreReal);
        Top(t);
        return Texto(t);
    }

    internal static string Texto(IEnumerable<Token> t)
    {
        var sb = new StringBuilder();
        foreach (var x in t) sb.Append(x.Texto);
        return sb.ToString();
    }

    internal static List<Token> Tokens(string s)
    {
        var r = new List<Token>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int ini = i;
            if (char.IsWhiteSpace(c))
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                r.Add(new Token(TipoToken.Espacio, s.Substring(ini, i - ini)));
            }
            else if (c == '-' && At(s, i + 1) == '-')
            {
                while (i < s.Length && s[i] != '\n') i++;
                r.Add(new Token(TipoToken.Comentario, " "));
            }
            else if (c == '/' && At(s, i + 1) == '*')
            {
                var fin = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = fin < 0 ? s.Length : fin + 2;
                r.Add(new Token(TipoToken.Comentario, " "));
            }
            else if (c == '\'' || ((c == 'N' || c == 'n' || c == 'E' || c == 'e') && At(s, i + 1) == '\'' && !Pegado(s, i)))
            {
                if (c != '\'') i++;
                var sb = new StringBuilder("'");
                i++;
                while (i < s.Length)
                {
                    if (s[i] == '\'' && At(s, i + 1) == '\'') { sb.Append("''"); i += 2; continue; }
                    if (s[i] == '\'') { i++; break; }
                    sb.Append(s[i++]);
                }
                sb.Append('\'');
                // E'..' de PostgreSQL conserva su prefijo; N'..' de T-SQL lo pierde.
                r.Add(new Token(TipoToken.Cadena, (c is 'E' or 'e' ? "E" : "") + sb));
            }
            else if (c == '"')
            {
                var fin = s.IndexOf('"', i + 1);
                while (fin >= 0 && At(s, fin + 1) == '"') fin = s.IndexOf('"', fin + 2);
                i = fin < 0 ? s.Length : fin + 1;
                r.Add(new Token(TipoToken.Identificador, s.Substring(ini, i - ini)));
            }
            else if (c == '[')
            {
                var sb = new StringBuilder();
                i++;
                while (i < s.Length)
                {
                    if (s[i] == ']' && At(s, i + 1) == ']') { sb.Append(']'); i += 2; continue; }
                    if (s[i] == ']') { i++; break; }
                    sb.Append(s[i++]);
                }
                r.Add(new Token(TipoToken.Identificador, "[" + sb + "]"));
            }
            else if (c == '0' && (At(s, i + 1) == 'x' || At(s, i + 1) == 'X'))
            {
                i += 2;
                while (i < s.Length && Uri.IsHexDigit(s[i])) i++;
                r.Add(new Token(TipoToken.Cadena, $"'\\x{s.Substring(ini + 2, i - ini - 2)}'::bytea"));
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(s, i + 1))))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < s.Length && (s[i] == 'e' || s[i] == 'E') && (char.IsDigit(At(s, i + 1)) || At(s, i + 1) is '-' or '+'))
                {
                    i += 2;
                    while (i < s.Length && char.IsDigit(s[i])) i++;
                }
                r.Add(new Token(TipoToken.Numero, s.Substring(ini, i - ini)));
            }
            else if (c == '@')
            {
                i++;
                if (At(s, i) == '@') i++;
                while (i < s.Length && (EsLetra(s[i]) || char.IsDigit(s[i]) || s[i] == '_')) i++;
                r.Add(new Token(TipoToken.Variable, s.Substring(ini, i - ini)));
            }
            else if (EsLetra(c) || c == '_')
            {
                while (i < s.Length && (EsLetra(s[i]) || char.IsDigit(s[i]) || s[i] == '_' || s[i] == '$')) i++;
                r.Add(new Token(TipoToken.Palabra, s.Substring(ini, i - ini)));
            }
            else
            {
                var dos = i + 1 < s.Length ? s.Substring(i, 2) : "";
                if (dos is "::" or "<>" or ">=" or "<=" or "||" or "=>") i += 2;
                else i++;
                r.Add(new Token(TipoToken.Simbolo, s.Substring(ini, i - ini)));
            }
        }
        return r;
    }

    private static char At(string s, int i) => i < s.Length ? s[i] : '\0';
    private static bool Pegado(string s, int i) => i > 0 && (EsLetra(s[i - 1]) || char.IsDigit(s[i - 1]) || s[i - 1] == '_');
    private static bool EsLetra(char c) => char.IsLetter(c);
    internal static string Comillas(string nombre) => "\"" + nombre.Replace("\"", "\"\"") + "\"";

    /// <summary>Índice del siguiente token que no es espacio ni comentario (o -1).</summary>
    internal static int Sig(List<Token> t, int i)
    {
        for (int j = i + 1; j < t.Count; j++)
            if (t[j].Tipo is not (TipoToken.Espacio or TipoToken.Comentario)) return j;
        return -1;
    }

    internal static int Ant(List<Token> t, int i)
    {
        for (int j = i - 1; j >= 0; j--)
            if (t[j].Tipo is not (TipoToken.Espacio or TipoToken.Comentario)) return j;
        return -1;
    }

    /// <summary>Índice del paréntesis que cierra el que abre en <paramref name="i"/>.</summary>
    internal static int Cierre(List<Token> t, int i)
    {
        int nivel = 0;
        for (int j = i; j < t.Count; j++)
        {
            if (t[j].EsSimbolo("(")) nivel++;
            else if (t[j].EsSimbolo(")") && --nivel == 0) return j;
        }
        return t.Count - 1;
    }

    private static bool EsSimbolo(List<Token> t, int i, string s) => i >= 0 && i < t.Count && t[i].EsSimbolo(s);
    private static bool Es(List<Token> t, int i, string p) => i >= 0 && i < t.Count && t[i].Es(p);

    /// <summary>Sugerencias de tabla, INSERT sin INTO.</summary>
    private static void Lexico(List<Token> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x.Es("WITH") && EsSimbolo(t, Sig(t, i), "("))
            {
                var a = Sig(t, i);
                var b = Sig(t, a);
                if (b >= 0 && t[b].Tipo == TipoToken.Palabra && Sugerencias.Contains(t[b].Texto))
                {
                    var fin = Cierre(t, a);
                    for (int j = i; j <= fin; j++) t[j] = new Token(TipoToken.Espacio, j == i ? " " : "");
                }
            }
            else if (x.Es("INSERT") || x.Es("MERGE"))
            {
                // El INSERT de un WHEN NOT MATCHED THEN de MERGE no lleva INTO.
                var s = Sig(t, i);
                if (s >= 0 && !t[s].Es("INTO") && !Es(t, Ant(t, i), "THEN")) x.Texto = x.Texto.ToUpperInvariant() + " INTO";
            }
            else if (x.Es("APPLY") && Es(t, Ant(t, i), "CROSS"))
            {
                // CROSS APPLY (...) alias es un CROSS JOIN LATERAL.
                t[i] = new Token(TipoToken.Simbolo, "JOIN LATERAL");
            }
        }
    }

    /// <summary>Funciones de SQL Server sin gemelo directo.</summary>
    private static void Funciones(List<Token> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x.Tipo != TipoToken.Palabra) continue;
            var a = Sig(t, i);
            bool llamada = EsSimbolo(t, a, "(");
            if (EsSimbolo(t, Ant(t, i), ".")) continue;
            switch (x.Texto.ToUpperInvariant())
            {
                case "ISNULL" when llamada: x.Texto = "COALESCE"; break;
                case "GETDATE" when llamada:
                    x.Texto = "LOCALTIMESTAMP";
                    Quitar(t, a, Cierre(t, a));
                    break;
                case "SYSUTCDATETIME" when llamada:
                    x.Texto = "(now() AT TIME ZONE 'UTC')";
                    Quitar(t, a, Cierre(t, a));
                    break;
                case "COUNT" when llamada:
                    t[Cierre(t, a)].Texto = ")::int";
                    break;
                case "SUM" when llamada:
                    {
                        // SUM de bigint da en T-SQL bigint; PostgreSQL sube un grado (numeric). Se nota
                        // cuando se suma un CAST a bigint.
                        var c = Cierre(t, a);
                        var dentro = Sig(t, a);
                        if (!Es(t, dentro, "CAST") || !EsSimbolo(t, Sig(t, dentro), "(") || Sig(t, Cierre(t, Sig(t, dentro))) != c) break;
                        var tipo = t.GetRange(dentro, c - dentro).LastOrDefault(y => y.Tipo == TipoToken.Palabra)?.Texto.ToLowerInvariant();
                        if (tipo == "bigint") t[c].Texto = ")::bigint";
                        break;
                    }
                case "CAST" when llamada:
                    {
                        // El tipo va después del AS del nivel del paréntesis.
                        var c = Cierre(t, a);
                        int nivel = 0;
                        for (int j = a + 1; j < c; j++)
                        {
                            if (t[j].EsSimbolo("(")) nivel++;
                            else if (t[j].EsSimbolo(")")) nivel--;
                            else if (nivel == 0 && t[j].Es("AS"))
                            {
                                Tipo(t, Sig(t, j));
                                for (int k = j + 1; k < c; k++) t[k].Fijo = true;
                                break;
                            }
                        }
                        break;
                    }
                case "CONVERT" or "TRY_CONVERT" when llamada:
                    Convertir(t, i, a);
                    break;
                case "FORMAT" when llamada:
                    {
                        // FORMAT(fecha, 'patrón de .NET') es to_char con el patrón de PostgreSQL.
                        var comas = Comas(t, a);
                        var patron = comas.Count > 0 ? Sig(t, comas[0]) : -1;
                        if (patron < 0 || t[patron].Tipo != TipoToken.Cadena || !PatronFecha.IsMatch(t[patron].Texto)) break;
                        x.Texto = "to_char";
                        t[patron].Texto = t[patron].Texto.ToUpperInvariant();
                        break;
                    }
                case "DATEADD" when llamada:
                    {
                        // La unidad es una palabra: pasa a texto.
                        var u = Sig(t, a);
                        if (u >= 0 && t[u].Tipo == TipoToken.Palabra) t[u] = new Token(TipoToken.Cadena, "'" + t[u].Texto.ToLowerInvariant() + "'");
                        break;
                    }
            }
        }
    }

    /// <summary>Los estilos de CONVERT de una fecha a texto, como patrón de to_char.</summary>
    private static readonly Dictionary<string, string> Estilos = new()
    {
        ["103"] = "DD/MM/YYYY",
    };

    /// <summary>Un patrón de fecha de .NET con yy, MM y dd: en mayúsculas es el mismo de to_char.</summary>
    private static readonly System.Text.RegularExpressions.Regex PatronFecha = new("^'[-/ :.]*(?:(?:yy|MM|dd)[-/ :.]*)+'$");

    /// <summary>Las comas del nivel de la llamada que abre en <paramref name="a"/>.</summary>
    private static List<int> Comas(List<Token> t, int a)
    {
        var r = new List<int>();
        int nivel = 0;
        for (int j = a; j < t.Count; j++)
        {
            if (t[j].EsSimbolo("(")) nivel++;
            else if (t[j].EsSimbolo(")") && --nivel == 0) break;
            else if (nivel == 1 && t[j].EsSimbolo(",")) r.Add(j);
        }
        return r;
    }

    /// <summary>
    /// CONVERT(tipo, valor[, estilo]) es un CAST: a texto, una fecha con estilo va por to_char y lo demás por
    /// public._texto (un GUID sale en mayúsculas, como en SQL Server); TRY_CONVERT da NULL si no se puede.
    /// El valor se queda en su lugar para que sus nombres se traduzcan.
    /// </summary>
    private static void Convertir(List<Token> t, int i, int a)
    {
        var c = Cierre(t, a);
        var comas = Comas(t, a);
        if (comas.Count == 0) return;
        var ti = Sig(t, a);
        var texto = ti >= 0 && Tipos.TryGetValue(t[ti].Texto, out var pg) && pg == "varchar";
        Tipo(t, ti);
        var tipo = Texto(t.GetRange(a + 1, comas[0] - a - 1)).Trim();
        var estilo = comas.Count > 1 ? Texto(t.GetRange(comas[1] + 1, c - comas[1] - 1)).Trim() : null;
        Quitar(t, a + 1, comas[0]);
        if (comas.Count > 1) Quitar(t, comas[1], c - 1);
        if (t[i].Texto.StartsWith("TRY", StringComparison.OrdinalIgnoreCase))
        {
            t[i] = new Token(TipoToken.Simbolo, "CAST");
            t[a] = new Token(TipoToken.Simbolo, "(public._intentar(CAST((");
            t[c] = new Token(TipoToken.Simbolo, $") AS text), NULL::{tipo}) AS {tipo})");
            return;
        }
        t[i] = new Token(TipoToken.Simbolo, "CAST");
        if (texto && estilo is not null && Estilos.TryGetValue(estilo, out var patron))
        {
            t[a] = new Token(TipoToken.Simbolo, "(to_char(");
            t[c] = new Token(TipoToken.Simbolo, $", '{patron}') AS {tipo})");
        }
        else
        {
            t[a] = new Token(TipoToken.Simbolo, texto ? "(public._texto(" : "((");
            t[c] = new Token(TipoToken.Simbolo, $") AS {tipo})");
        }
    }

    /// <summary>Convierte el tipo T-SQL que empieza en <paramref name="i"/> al de PostgreSQL.</summary>
    internal static void Tipo(List<Token> t, int i)
    {
        if (i < 0 || t[i].Tipo != TipoToken.Palabra || !Tipos.TryGetValue(t[i].Texto, out var pg)) return;
        var a = Sig(t, i);
        if (EsSimbolo(t, a, "("))
        {
            var c = Cierre(t, a);
            if (Es(t, Sig(t, a), "MAX"))
            {
                Quitar(t, a, c);
                pg = "text";
            }
        }
        t[i].Texto = pg;
        t[i].Tipo = TipoToken.Simbolo;
    }

    internal static void Quitar(List<Token> t, int desde, int hasta)
    {
        if (desde < 0) return;
        for (int j = desde; j <= hasta && j < t.Count; j++) t[j] = new Token(TipoToken.Espacio, "");
    }

    /// <summary>base.esquema.tabla: a otra base se llega por su esquema local importado.</summary>
    private static void TresPartes(List<Token> t, IBase b)
    {
        static bool EsNombre(Token x) => x.Tipo is TipoToken.Palabra or TipoToken.Identificador && !Reservadas.Contains(x.Texto);
        static string Limpio(Token x) => x.Tipo == TipoToken.Identificador ? x.Texto.Substring(1, x.Texto.Length - 2) : x.Texto;
        for (int i = 0; i + 3 < t.Count; i++)
        {
            if (!EsNombre(t[i]) || !t[i + 1].EsSimbolo(".") || (i > 0 && t[i - 1].EsSimbolo("."))) continue;
            int tabla;
            string esquema;
            if (EsNombre(t[i + 2]) && i + 4 < t.Count && t[i + 3].EsSimbolo(".") && EsNombre(t[i + 4]))
            {
                esquema = Limpio(t[i + 2]);
                tabla = i + 4;
            }
            else continue;
            if (EsSimbolo(t, tabla + 1, "(")) continue;
            var local = b.Remoto(Limpio(t[i]), esquema, Limpio(t[tabla]));
            if (local is null) continue;
            if (local == "")
            {
                Quitar(t, i, i + 1);
            }
            else
            {
                Quitar(t, i, i + 2);
                t[i] = new Token(TipoToken.Identificador, Comillas(local));
            }
            i = tabla;
        }
    }

    /// <summary>Nombres: [x] y las palabras que son nombres de la base van entre comillas con su
    /// forma exacta; los alias tras AS conservan su forma.</summary>
    private static void Nombres(List<Token> t, Func<string, string?> nombreReal)
    {
        var ddl = t.Any(x => x.Es("CREATE") || x.Es("ALTER"));
        // Un alias puesto con AS queda entre comillas con su forma: donde se le nombra, se escribe igual.
        var alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < t.Count; i++)
            if (Es(t, Ant(t, i), "AS") && (t[i].Tipo == TipoToken.Palabra && !t[i].Fijo && !Reservadas.Contains(t[i].Texto)
                || t[i].Tipo == TipoToken.Identificador && t[i].Texto.StartsWith("[", StringComparison.Ordinal)))
                alias[t[i].Texto.Trim('[', ']')] = t[i].Texto.Trim('[', ']');
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x.Tipo == TipoToken.Identificador && x.Texto.StartsWith("[", StringComparison.Ordinal))
            {
                var n = x.Texto.Substring(1, x.Texto.Length - 2);
                x.Texto = Comillas(nombreReal(n) ?? n);
                continue;
            }
            if (x.Tipo != TipoToken.Palabra || x.Fijo || Reservadas.Contains(x.Texto)) continue;
            var antes = Ant(t, i);
            if (EsSimbolo(t, antes, "::")) continue;
            // Tras un nombre entre comillas dobles (texto de EF Core) viene su tipo, no un alias.
            if (antes >= 0 && t[antes].Tipo == TipoToken.Identificador && t[antes].Texto.StartsWith("\"", StringComparison.Ordinal)
                && !EsSimbolo(t, Ant(t, antes), ".") && ddl) continue;
            var despues = Sig(t, i);
            if (EsSimbolo(t, despues, "(") && !EsSimbolo(t, antes, ".")) continue;
            if (Es(t, antes, "AS"))
            {
                x.Texto = Comillas(x.Texto);
                continue;
            }
            var real = nombreReal(x.Texto) ?? (alias.TryGetValue(x.Texto, out var forma) ? forma : null);
            if (real is not null) x.Texto = Comillas(real);
        }
    }

    /// <summary>SELECT TOP (n) ... pasa a ... LIMIT n al final de esa consulta.</summary>
    private static void Top(List<Token> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].Es("TOP")) continue;
            var a = Sig(t, i);
            if (a < 0) continue;
            int fin;
            string n;
            if (EsSimbolo(t, a, "("))
            {
                fin = Cierre(t, a);
                n = "(" + Texto(t.GetRange(a + 1, fin - a - 1)) + ")";
            }
            else
            {
                fin = a;
                n = t[a].Texto;
            }
            Quitar(t, i, fin);
            var limite = FinConsulta(t, fin + 1);
            t.Insert(limite, new Token(TipoToken.Simbolo, " LIMIT " + n + " "));
        }
    }

    /// <summary>Dónde termina la consulta que sigue en <paramref name="i"/>: el ';' o el ')' de su nivel,
    /// o la palabra que abre otra sentencia.</summary>
    internal static int FinConsulta(List<Token> t, int i)
    {
        int nivel = 0;
        for (int j = i; j < t.Count; j++)
        {
            var x = t[j];
            if (x.EsSimbolo("(")) nivel++;
            else if (x.EsSimbolo(")")) { if (nivel-- == 0) return j; }
            else if (nivel == 0 && (x.EsSimbolo(";") || x.Es("INSERT") || x.Es("UPDATE") || x.Es("DELETE")
                     || x.Es("IF") || x.Es("DECLARE") || x.Es("SET")
                     || x.Es("UNION") || x.Es("EXCEPT") || x.Es("INTERSECT") || x.Es("SELECT") && EsNuevaSentencia(t, j)))
                return j;
        }
        return t.Count;
    }

    /// <summary>Un SELECT que empieza sentencia (no sigue a '(' ni a UNION/INSERT...).</summary>
    private static bool EsNuevaSentencia(List<Token> t, int j)
    {
        var a = Ant(t, j);
        return a >= 0 && t[a].Tipo is not TipoToken.Simbolo && !t[a].Es("UNION") && !t[a].Es("ALL")
               && !t[a].Es("EXCEPT") && !t[a].Es("INTERSECT") && !t[a].Es("AS") && !t[a].Es("EXISTS")
               && !t[a].Es("IN") && !t[a].Es("THEN") && !t[a].Es("ELSE");
    }
}
