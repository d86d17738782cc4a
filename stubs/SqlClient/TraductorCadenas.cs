// Parte del sustituto de SQL Server: las cadenas de T-SQL que PostgreSQL escribe de otro modo: '+' con
// un texto literal, STUFF y la concatenación de renglones con FOR XML PATH('').
namespace Microsoft.Data.SqlClient;

internal static partial class TraductorTSql
{
    /// <summary>
    /// Un '+' junto a un texto literal concatena (||); STUFF(a, i, n, b) es overlay(a placing b from i for n);
    /// (SELECT lista FROM ... ORDER BY o FOR XML PATH(''), TYPE).value(...) junta los renglones con
    /// string_agg(lista, '' ORDER BY o).
    /// </summary>
    private static void Cadenas(List<Token> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            var x = t[i];
            if (x.EsSimbolo("+") && (t.ElementAtOrDefault(Ant(t, i))?.Tipo == TipoToken.Cadena || t.ElementAtOrDefault(Sig(t, i))?.Tipo == TipoToken.Cadena))
                x.Texto = "||";
            else if (x.Es("STUFF") && EsSimbolo(t, Sig(t, i), "(") && !EsSimbolo(t, Ant(t, i), "."))
                Stuff(t, i, Sig(t, i));
            else if (x.EsSimbolo("(") && Es(t, Sig(t, i), "SELECT"))
                XmlPath(t, i);
        }
    }

    private static void Stuff(List<Token> t, int i, int a)
    {
        var cierre = Cierre(t, a);
        var comas = new List<int>();
        for (int j = a + 1, nivel = 0; j < cierre; j++)
        {
            if (t[j].EsSimbolo("(")) nivel++;
            else if (t[j].EsSimbolo(")")) nivel--;
            else if (nivel == 0 && t[j].EsSimbolo(",")) comas.Add(j);
        }
        if (comas.Count != 3) return;
        var reemplazo = t.GetRange(comas[2] + 1, cierre - comas[2] - 1);
        t.RemoveRange(comas[2], cierre - comas[2]);
        t[comas[1]] = new Token(TipoToken.Simbolo, " FOR ");
        t[comas[0]] = new Token(TipoToken.Simbolo, " FROM ");
        t.InsertRange(comas[0], reemplazo.Prepend(new Token(TipoToken.Simbolo, " PLACING ")));
        t[i] = new Token(TipoToken.Simbolo, "overlay");
    }

    private static void XmlPath(List<Token> t, int abre)
    {
        var cierre = Cierre(t, abre);
        int desde = -1, orden = -1, para = -1;
        for (int j = abre + 1, nivel = 0; j < cierre; j++)
        {
            if (t[j].EsSimbolo("(")) nivel++;
            else if (t[j].EsSimbolo(")")) nivel--;
            else if (nivel != 0) continue;
            else if (t[j].Es("FROM") && desde < 0) desde = j;
            else if (t[j].Es("ORDER") && Es(t, Sig(t, j), "BY")) orden = j;
            else if (t[j].Es("FOR") && Es(t, Sig(t, j), "XML")) para = j;
        }
        if (para < 0 || desde < 0 || orden < 0) return;

        // Lo que sigue al paréntesis: .value('.', 'tipo') ya es el texto.
        var punto = Sig(t, cierre);
        if (EsSimbolo(t, punto, ".") && Es(t, Sig(t, punto), "value") && EsSimbolo(t, Sig(t, Sig(t, punto)), "("))
            Quitar(t, punto, Cierre(t, Sig(t, Sig(t, punto))));
        var ordenar = t.GetRange(Sig(t, Sig(t, orden)), para - Sig(t, Sig(t, orden)));
        Quitar(t, orden, cierre - 1);
        var lista = Sig(t, Sig(t, abre));
        t.Insert(desde, new Token(TipoToken.Simbolo, ")::text, '' ORDER BY "));
        t.InsertRange(desde + 1, ordenar.Append(new Token(TipoToken.Simbolo, ") ")));
        t.Insert(lista, new Token(TipoToken.Simbolo, "string_agg(("));
    }
}
