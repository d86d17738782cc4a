// Parte del sustituto de SQL Server: LIKE de T-SQL. Con la intercalación de SQL Server no distingue
// mayúsculas, y su patrón tiene clases entre corchetes ([%] es un % tal cual, [a-z], [^0-9]), que el
// LIKE de PostgreSQL no conoce: el patrón pasa a una expresión regular (public._like) que se compara
// sin distinguir mayúsculas.
namespace Microsoft.Data.SqlClient;

internal static partial class TraductorTSql
{
    /// <summary>a [NOT] LIKE patrón pasa a a ~* public._like(patrón) (o !~*).</summary>
    private static void Like(List<Token> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].Es("LIKE")) continue;
            var fin = FinOperando(t, Sig(t, i));
            if (fin < 0) continue;
            var no = Ant(t, i);
            bool niega = Es(t, no, "NOT");
            if (niega) t[no] = new Token(TipoToken.Espacio, "");
            t[i] = new Token(TipoToken.Simbolo, niega ? "!~* public._like(" : "~* public._like(");
            t.Insert(fin + 1, new Token(TipoToken.Simbolo, ")"));
        }
    }

    /// <summary>
    /// El último token del operando que empieza en <paramref name="i"/>: términos (texto, variable, número,
    /// nombre con sus partes, llamada o paréntesis) unidos por + o ||. -1 si no hay operando.
    /// </summary>
    private static int FinOperando(List<Token> t, int i)
    {
        while (i >= 0)
        {
            int fin;
            if (EsSimbolo(t, i, "(")) fin = Cierre(t, i);
            else if (t[i].Tipo is TipoToken.Cadena or TipoToken.Variable or TipoToken.Numero) fin = i;
            else if (t[i].Tipo is TipoToken.Palabra or TipoToken.Identificador)
            {
                fin = i;
                while (EsSimbolo(t, Sig(t, fin), ".") && Sig(t, Sig(t, fin)) is var parte && parte >= 0
                       && t[parte].Tipo is TipoToken.Palabra or TipoToken.Identificador)
                    fin = parte;
                if (EsSimbolo(t, Sig(t, fin), "(")) fin = Cierre(t, Sig(t, fin));
            }
            else return -1;
            var op = Sig(t, fin);
            if (!EsSimbolo(t, op, "+") && !EsSimbolo(t, op, "||")) return fin;
            i = Sig(t, op);
        }
        return -1;
    }
}
