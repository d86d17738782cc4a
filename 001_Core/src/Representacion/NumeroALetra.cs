using System.Text;

namespace Core.Representacion;

/// <summary>
/// El importe con letra que se imprime en la factura, con los centavos en fracción y la moneda:
/// <c>1160.50 MXN</c> → <c>"MIL CIENTO SESENTA PESOS 50/100 M.N."</c>.
/// </summary>
public static class NumeroALetra
{
    private static readonly string[] Unidades =
    [
        "", "UN", "DOS", "TRES", "CUATRO", "CINCO", "SEIS", "SIETE", "OCHO", "NUEVE",
        "DIEZ", "ONCE", "DOCE", "TRECE", "CATORCE", "QUINCE", "DIECISÉIS", "DIECISIETE", "DIECIOCHO", "DIECINUEVE",
        "VEINTE", "VEINTIÚN", "VEINTIDÓS", "VEINTITRÉS", "VEINTICUATRO", "VEINTICINCO", "VEINTISÉIS", "VEINTISIETE", "VEINTIOCHO", "VEINTINUEVE"
    ];

    private static readonly string[] Decenas =
        ["", "", "", "TREINTA", "CUARENTA", "CINCUENTA", "SESENTA", "SETENTA", "OCHENTA", "NOVENTA"];

    private static readonly string[] Centenas =
        ["", "CIENTO", "DOSCIENTOS", "TRESCIENTOS", "CUATROCIENTOS", "QUINIENTOS", "SEISCIENTOS", "SETECIENTOS", "OCHOCIENTOS", "NOVECIENTOS"];

    /// <summary>Escalas de millón en millón: 10^6, 10^12, 10^18 y 10^24 (el tope de un decimal).</summary>
    private static readonly (string Singular, string Plural)[] Escalas =
        [("", ""), ("MILLÓN", "MILLONES"), ("BILLÓN", "BILLONES"), ("TRILLÓN", "TRILLONES"), ("CUATRILLÓN", "CUATRILLONES")];

    /// <summary>
    /// <paramref name="importe"/> con letra, redondeado a centavos. La moneda es la clave del
    /// CFDI: <c>MXN</c> (o vacía) da <c>PESOS … /100 M.N.</c>; <c>USD</c> <c>DÓLARES … /100 USD</c>;
    /// <c>EUR</c> <c>EUROS … /100 EUR</c>; <c>XXX</c> (sin moneda) sólo la fracción; cualquier otra deja la clave tras la fracción.
    /// </summary>
    public static string Convertir(decimal importe, string moneda)
    {
        var clave = (moneda ?? "").Trim().ToUpperInvariant();
        var redondeado = Math.Round(Math.Abs(importe), 2, MidpointRounding.AwayFromZero);
        var enteros = decimal.Truncate(redondeado);
        var centavos = (int)((redondeado - enteros) * 100m);

        var letras = Entero(enteros);
        var uno = enteros == 1m;
        // "UN MILLÓN DE PESOS", pero "UN MILLÓN CIEN MIL PESOS".
        var de = enteros >= 1_000_000m && enteros % 1_000_000m == 0m ? " DE" : "";

        string nombre, sufijo;
        switch (clave)
        {
            case "" or "MXN":
                (nombre, sufijo) = (uno ? "PESO" : "PESOS", "M.N.");
                break;
            case "USD":
                (nombre, sufijo) = (uno ? "DÓLAR" : "DÓLARES", "USD");
                break;
            case "EUR":
                (nombre, sufijo) = (uno ? "EURO" : "EUROS", "EUR");
                break;
            case "XXX":     // sin moneda (p. ej. un traslado)
                (nombre, sufijo, de) = ("", "", "");
                break;
            default:
                (nombre, sufijo, de) = ("", clave, "");
                break;
        }

        var texto = new StringBuilder();
        if (importe < 0 && redondeado != 0m) texto.Append("MENOS ");
        texto.Append(letras).Append(de);
        if (nombre.Length > 0) texto.Append(' ').Append(nombre);
        texto.Append(' ').Append(centavos.ToString("00")).Append("/100");
        if (sufijo.Length > 0) texto.Append(' ').Append(sufijo);
        return texto.ToString();
    }

    /// <summary>Parte entera con letra, en apócope (<c>UN</c>, <c>VEINTIÚN</c>) porque va ante la moneda.</summary>
    private static string Entero(decimal n)
    {
        if (n == 0m) return "CERO";
        var partes = new List<string>();
        // Grupos de seis cifras, del más alto al más bajo.
        var grupos = new List<int>();
        while (n > 0m)
        {
            grupos.Add((int)(n % 1_000_000m));
            n = decimal.Truncate(n / 1_000_000m);
        }
        for (int i = grupos.Count - 1; i >= 0; i--)
        {
            var g = grupos[i];
            if (g == 0) continue;
            var letras = Millar(g);
            if (i == 0) partes.Add(letras);
            else partes.Add(g == 1 ? $"UN {Escalas[i].Singular}" : $"{letras} {Escalas[i].Plural}");
        }
        return string.Join(" ", partes);
    }

    /// <summary>Un número de 1 a 999 999.</summary>
    private static string Millar(int n)
    {
        int miles = n / 1000, resto = n % 1000;
        var partes = new List<string>();
        if (miles == 1) partes.Add("MIL");
        else if (miles > 1) partes.Add(Centena(miles) + " MIL");
        if (resto > 0) partes.Add(Centena(resto));
        return string.Join(" ", partes);
    }

    /// <summary>Un número de 1 a 999.</summary>
    private static string Centena(int n)
    {
        if (n == 100) return "CIEN";
        int c = n / 100, r = n % 100;
        var partes = new List<string>();
        if (c > 0) partes.Add(Centenas[c]);
        if (r > 0)
        {
            if (r < 30) partes.Add(Unidades[r]);
            else partes.Add(r % 10 == 0 ? Decenas[r / 10] : $"{Decenas[r / 10]} Y {Unidades[r % 10]}");
        }
        return string.Join(" ", partes);
    }
}
