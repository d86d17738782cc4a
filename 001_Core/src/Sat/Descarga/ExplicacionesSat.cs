using Core.Storage.Empresa;

namespace Core.Sat.Descarga;

/// <summary>
/// Lo que se le muestra en un aviso a la persona, traducido de lo que el SAT dijo en
/// sus palabras: qué pasó, de quién es la falla y si se tiene que hacer algo.
/// </summary>
/// <param name="Titulo">Corto y en español llano.</param>
/// <param name="QuePaso">Lo mismo que dijo el SAT, ya traducido de códigos a palabras.</param>
/// <param name="DelSat">true cuando la falla es del SAT y no hay nada que ella pueda arreglar.</param>
/// <param name="QueSigue">Qué va a pasar sola, o qué tiene que hacer la persona.</param>
/// <param name="Reintento">Cuándo se vuelve a intentar, si se sabe.</param>
/// <param name="SirveElBoton">Si ahorita sirve "Descargar ahora" (true) o no tiene caso (false).</param>
public sealed record ExplicacionSat(
    string Titulo,
    string QuePaso,
    bool DelSat,
    string QueSigue,
    DateTime? Reintento,
    bool SirveElBoton);

/// <summary>
/// Traduce cada falla del SAT a un aviso con dirección. Se calcula al mostrar, a partir de lo
/// que ya se guarda (código, mensaje, fechas): si el SAT cambia de redacción seguirá
/// funcionando y solo caerá en el aviso genérico.
/// </summary>
public static class ExplicacionesSat
{
    // La frase que sigue a cada aviso cuando de verdad es del SAT y no hay nada que la
    // persona pueda hacer.
    public const string NoTeAlarmes = "No te alarmes: esta falla es del SAT, no tuya ni de tus datos.";

    private static string CuandoCorre(DateTime desde) =>
        $"a partir del {desde:dd/MM/yyyy} a las {desde:HH:mm}, en la siguiente descarga automática (corre al abrir el programa y cada 12 horas mientras está abierto)";

    /// <summary>
    /// The notice is picked by the first branch that matches, so the order below is the priority.
    /// </summary>
    public static ExplicacionSat DeSolicitud(SolicitudSat s, DateTime ahora, bool resuelta = false,
        ServicioDescargaSat.FallaPendiente? falla = null)
    {
        // A folio takes priority over the period. Any Tipo other than "Emitidos" reads as
        // recibidos, and any Contenido other than "CFDI" reads as the status list.
        var tipo = s.Folio is { } folio
            ? $"el XML del CFDI {folio}"
            : $"{(s.Proposito == "Retenciones" ? "las retenciones" : s.Contenido == "CFDI" ? "los XML" : "la lista de estatus")} {(s.Tipo == "Emitidos" ? "emitidos" : "recibidos")} del {s.Desde:dd/MM/yyyy} al {s.Hasta:dd/MM/yyyy}";

        // A resolved request gets this notice whatever its state or code.
        if (resuelta)
        {
            return new(
                "Ya quedó resuelto",
                $"Se pidió {tipo} y en su momento el SAT falló, pero un reintento automático ya lo trajo.",
                DelSat: true,
                QueSigue: "No hay nada pendiente.",
                Reintento: null,
                SirveElBoton: false);
        }

        // Una solicitud de periodo que el SAT rechazó y que se sigue reintentando: el aviso
        // cuenta cuántas veces seguidas ha fallado y cuándo se vuelve a pedir, o que ya se
        // dejó de pedir.
        if (s.Estado == "Fallida" && s.Folio is null && s.Proposito is "Descarga" or "Periodo"
            && !ServicioDescargaSat.NoSeReintenta(s.Codigo))
        {
            // This branch only sees Fallida period requests whose code NoSeReintenta lets through.
            if (falla is null)
            {
                // Este periodo alcanzó a traerse por otra solicitud: ahí no hay nada que
                // contarle a nadie.
                return new(
                    "Ya quedó resuelto",
                    $"Se pidió {tipo} y el SAT la rechazó, pero otra solicitud ya trajo ese periodo.",
                    DelSat: true,
                    QueSigue: "No hay nada pendiente.",
                    Reintento: null,
                    SirveElBoton: false);
            }

            // A non-null Detenido means the retries stopped. Its text becomes what the person
            // reads.
            if (falla.Detenido is not null)
            {
                return new(
                    "Se dejó de pedir " + tipo,
                    falla.Detenido + ".",
                    DelSat: true,
                    QueSigue:
                        "No te alarmes: esta falla es del SAT, no tuya ni de tus datos. Para no gastar las " +
                        "solicitudes que permite el SAT ya no se pide solo. Cuando quieras intentarlo otra vez, " +
                        "usa \"Volver a pedir\" en el cuadro de meses de \"Descargar del SAT\". Si sigue igual " +
                        "varios días, avísanos.",
                    Reintento: null,
                    SirveElBoton: false);
            }

            // This assumes Reintento is set whenever Detenido is null. The ! throws otherwise.
            var cuando = falla.Reintento!.Value;
            // If the retry time has already passed, the text promises the next 5-minute check
            // instead of a past date.
            return new(
                "El SAT rechazó una solicitud",
                $"Se pidió {tipo} y el SAT respondió: \"{s.Mensaje}\" " +
                $"({(falla.Seguidas == 1 ? "primera vez" : $"{falla.Seguidas} veces seguidas")}).",
                DelSat: true,
                QueSigue:
                    "No te alarmes: esta falla es del SAT, no tuya ni de tus datos. No tienes que hacer nada: " +
                    $"se vuelve a pedir sola {(cuando <= ahora ? "en la siguiente revisión (cada 5 minutos con el programa abierto)." : $"el {cuando:dd/MM/yyyy} a las {cuando:HH:mm}, si el programa está abierto.")}" +
                    $" A la falla número {ServicioDescargaSat.MaximoFallasSeguidas} se deja de insistir.",
                Reintento: cuando,
                SirveElBoton: false);
        }

        // "Repetir" significa que se vuelve a pedir sola en la siguiente revisión; el aviso
        // explica por qué no se pudo.
        if (s.Estado == "Repetir")
        {
            // Codes are checked before the message, so a 5007 whose message mentions "4 días"
            // still reads as 5007.
            var porque = s.Codigo switch
            {
                5007 => "el SAT preparó el paquete pero ya no estaba cuando se fue a bajar (lo guarda solo 72 horas)",
                5008 => "el SAT solo deja bajar cada paquete 2 veces y ya se había bajado",
                404 => "el servidor del SAT tuvo una falla (error 404) al revisarla",
                _ when s.Mensaje?.Contains("4 días") == true => "el SAT no la terminó de preparar en 4 días",
                _ => "el SAT la dio por vencida",
            };

            // Reintento = ahora marks the request as due now, matching the enabled button.
            return new(
                "Se va a volver a pedir " + tipo,
                $"Pediste {tipo} y {porque}.",
                DelSat: true,
                QueSigue:
                    "No te alarmes: esta falla es del SAT, no tuya ni de tus datos. No tienes que hacer nada: " +
                    "se vuelve a pedir sola en la siguiente revisión (cada 5 minutos con el programa abierto). Si " +
                    "quieres que sea ya, dale \"Descargar ahora\".",
                Reintento: ahora,
                SirveElBoton: true);
        }

        // Cuando el SAT contestó con un código de falla: la e.firma (300-305), el límite diario
        // de pedidos por folio (5011) y la falla del servidor (404) tienen su aviso propio.
        if (s.Codigo is { } porCodigo && porCodigo >= 300)
        {
            // Only codes of 300 and above reach here, 404 included. 300-305 is the one group that
            // blames the person (DelSat false).
            if (porCodigo <= 305)
            {
                return new(
                    "El SAT no aceptó la e.firma",
                    $"Al pedir {tipo} el SAT dijo que la e.firma no es válida para esta empresa ({s.Mensaje}).",
                    DelSat: false,
                    QueSigue:
                        "Esto sí lo tienes que revisar: que la e.firma sea de esta empresa y esté vigente (no la de " +
                        "otro RFC ni una revocada). Captura la correcta en \"Descargar del SAT\" y luego dale " +
                        "\"Descargar ahora\".",
                    Reintento: null,
                    SirveElBoton: false);
            }

            // The retry waits until midnight after the request day. A request at 23:50 on day D is
            // retried from 00:00 on D+1.
            if (porCodigo == 5011)
            {
                // El SAT pone un límite diario a los pedidos por folio: se vuelve a pedir a
                // partir del día siguiente.
                var mañana = s.FechaSolicitud.Date.AddDays(1);
                return new(
                    "El SAT ya no deja pedir más XML por folio hoy",
                    $"Algunos XML no venían en el paquete del SAT y se piden uno por uno por su folio. " +
                    $"El SAT pone un límite diario a esos pedidos y ya se llegó: {tipo} quedó para después.",
                    DelSat: true,
                    QueSigue:
                        "No te alarmes: esta falla es del SAT, no tuya ni de tus datos. Es una regla del SAT. " +
                        $"No tienes que hacer nada: se pide sola {CuandoCorre(mañana)}." +
                        (ahora >= mañana ? "" : " El botón no sirve hasta mañana."),
                    Reintento: mañana,
                    SirveElBoton: ahora >= mañana);
            }

            // Unlike 5011, this waits a full 24 hours from the request time. A 15:30 request is
            // retried at 15:30 the next day, and the button only turns on once that time is
            // reached.
            if (porCodigo == 404 && s.Folio is { } folioSolicitado)
            {
                var mañana = s.FechaSolicitud.AddDays(1);
                return new(
                    "El SAT no entregó un XML que le pedimos aparte",
                    $"La lista del SAT trae ese CFDI, pero su XML no venía en el paquete de descarga " +
                    $"(al SAT le pasa a veces). Por eso se pidió {tipo} por su folio, y el servidor del SAT " +
                    "respondió con una falla (error 404).",
                    DelSat: true,
                    QueSigue:
                        "No te alarmes: esta falla es del SAT, no tuya ni de tus datos. No tienes que hacer nada: " +
                        $"se vuelve a pedir sola {CuandoCorre(mañana)}. Se espera un día para no gastar el " +
                        "límite diario de pedidos por folio que pone el SAT; después de esa hora también puedes " +
                        "darle \"Descargar ahora\".",
                    Reintento: mañana,
                    SirveElBoton: ahora >= mañana);
            }

            // A 404 without a folio sets no wait and enables the button right away.
            if (porCodigo == 404)
            {
                return new(
                    "El servidor del SAT falló al recibir una solicitud",
                    $"Se pidió {tipo} y el servidor del SAT respondió con una falla (error 404). " +
                    "Pasa cuando el SAT está saturado o en mantenimiento.",
                    DelSat: true,
                    QueSigue:
                        "No te alarmes: esta falla es del SAT, no tuya ni de tus datos. No tienes que hacer nada: " +
                        "se vuelve a pedir en la siguiente descarga automática (al abrir el programa y cada 12 " +
                        "horas). Si quieres intentarlo ya, dale \"Descargar ahora\".",
                    Reintento: null,
                    SirveElBoton: true);
            }

            return new(
                "El SAT rechazó una solicitud",
                $"Se pidió {tipo} y el SAT respondió: \"{s.Mensaje}\".",
                DelSat: true,
                QueSigue:
                    "No te alarmes: esta falla es del SAT, no tuya ni de tus datos. Se vuelve a pedir en la siguiente " +
                    "descarga automática (al abrir el programa y cada 12 horas). Si se repite varios días, avísanos " +
                    "para revisarlo.",
                Reintento: null,
                SirveElBoton: true);
        }
        // A null code or one below 300 lands here.
        return new(
            "El SAT rechazó una solicitud",
            $"Se pidió {tipo} y el SAT respondió: \"{s.Mensaje}\".",
            DelSat: true,
            QueSigue:
                "No te alarmes: esta falla es del SAT, no tuya ni de tus datos. Se vuelve a pedir en la siguiente " +
                "descarga automática (al abrir el programa y cada 12 horas). Si se repite varios días, avísanos " +
                "para revisarlo.",
            Reintento: null,
            SirveElBoton: true);
    }

    /// <summary>
    /// El error de la última vez que se intentó la descarga.
    /// </summary>
    public static ExplicacionSat DeError(string mensaje, DateTime fecha)
    {
        // The kind of error is read from lowercase fragments of the exception texts that
        // ClienteDescargaSat and EFirma produce. Rewording those texts must keep the fragments, or
        // the message falls into the generic notice.
        var minusculas = mensaje.ToLowerInvariant();

        if (minusculas.Contains("e.firma"))
        {
            // "venci" matches both "venció" and "vencida". EFirma's "todavía no entra en vigor"
            // has no such fragment and goes to the next branch.
            if (minusculas.Contains("venci") || minusculas.Contains("revocada"))
            {
                return new(
                    "La e.firma ya no sirve",
                    mensaje,
                    DelSat: false,
                    QueSigue:
                        "Esto sí lo tienes que atender: el SAT ya no acepta esta e.firma. Pide al contribuyente la " +
                        "vigente, captúrala en \"Descargar del SAT\" y dale \"Descargar ahora\". Mientras tanto " +
                        "no se descarga nada nuevo.",
                    Reintento: null,
                    SirveElBoton: false);
            }
        }

        // This also catches EFirma's "no trae un RFC" and the clock-skew message, which contains
        // "e.firma".
        if (minusculas.Contains("e.firma") || minusculas.Contains("rfc"))
        {
            return new(
                "El SAT no aceptó la e.firma",
                mensaje,
                DelSat: false,
                QueSigue:
                    "Revisa que la e.firma capturada sea de esta empresa y esté vigente. Captura la correcta en " +
                    "\"Descargar del SAT\" y dale \"Descargar ahora\".",
                Reintento: null,
                SirveElBoton: false);
        }

        // "intenta más tarde" matches every non-success status text from LlamarAsync, whatever the
        // code. The retry is set 5 minutes after the failure.
        if (minusculas.Contains("respondió 5") || minusculas.Contains("respondió con un error") || minusculas.Contains("intenta más tarde"))
        {
            return new(
                "El servicio del SAT no respondió bien",
                $"El servicio de descarga del SAT estaba caído o saturado ({mensaje}).",
                DelSat: true,
                QueSigue:
                    $"{NoTeAlarmes} No tienes que hacer nada: el programa lo vuelve a intentar solo en unos " +
                    "minutos (revisa cada 5 minutos mientras está abierto). También puedes darle " +
                    "\"Descargar ahora\" más tarde.",
                Reintento: fecha.AddMinutes(5),
                SirveElBoton: true);
        }

        // DelSat is false here because the cause may be this computer's network. The fragments
        // cover both Spanish and English wording.
        if (minusculas.Contains("conexión") || minusculas.Contains("conexion") || minusculas.Contains("host") || minusculas.Contains("timed out")
            || minusculas.Contains("tiempo de espera") || minusculas.Contains("ssl"))
        {
            return new(
                "No hubo comunicación con el SAT",
                $"Esta computadora no pudo comunicarse con el SAT ({mensaje}). Puede ser el internet, un firewall " +
                "o que el SAT esté caído.",
                DelSat: false,
                QueSigue:
                    "Revisa que haya internet en esta computadora. Si el internet está bien, es del SAT y el " +
                    "programa lo vuelve a intentar solo en unos minutos; también puedes darle \"Descargar ahora\".",
                Reintento: fecha.AddMinutes(5),
                SirveElBoton: true);
        }

        return new(
            "La última descarga del SAT no terminó",
            mensaje,
            DelSat: false,
            QueSigue:
                "El programa lo vuelve a intentar solo en la siguiente descarga automática. Si se repite, avísanos " +
                "con este mensaje.",
            Reintento: null,
            SirveElBoton: true);
    }
}
