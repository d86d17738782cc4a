using System.Globalization;
using System.IO.Compression;
using System.Text;
using Core.Cargas;
using Core.Logging;
using Core.Storage.Empresa;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace Core.Contpaqi;

/// <summary>
/// Sincronización con CONTPAQi Contabilidad: LEER los XML que CONTPAQi guardó en el ADD y
/// ENVIAR los CFDI del sistema a las bases del ADD. Las dos direcciones son opcionales e
/// independientes — cada empresa y cada base se configuran por separado.
/// </summary>
public static partial class SincronizacionAdd
{
	public static bool LecturaInicialPendiente(string baseDatos, string enlace)
	{
		// An empty link never has a pending read.
		if (string.IsNullOrWhiteSpace(enlace)) return false;
		using var db = EmpresaDbContext.Crear(baseDatos);
		var kLectura = ClaveDelEnlace(ClaveLecturaInicial, enlace);
		var kGuid = ClaveDelEnlace(ClaveGuid, enlace);
		var parametros = db.Parametros.AsNoTracking()
			.Where(x => x.Clave == kLectura || x.Clave == kGuid)
			.ToDictionary(x => x.Clave, x => x.Valor);
		if (!parametros.ContainsKey(kLectura)) return true;
		var add = Resolver(enlace);
		// A stored guid that differs from the ADD's current one means the saved marks belong to
		// another base, so the initial read counts as pending again.
		return !Guid.TryParse(parametros.GetValueOrDefault(kGuid), out var g) || g != add.GuidAdd;
	}

	/// <summary>Si el guid guardado no coincide con el de la base, borra toda la clave al
	/// instante. Así nadie alcanza a leer cifras que ya no corresponden.</summary>
	private static void AsegurarEstado(string baseDatos, string enlace, EmpresaAdd add)
	{
		using var db = EmpresaDbContext.Crear(baseDatos);
		var kGuid = ClaveDelEnlace(ClaveGuid, enlace);
		var guardado = db.Parametros.Find(kGuid);
		if (guardado != null && Guid.TryParse(guardado.Valor, out var g) && g == add.GuidAdd) return;

		var sufijo = "@" + Sufijo(enlace);
		// This wipes every "Contpaqi." key of this link, including the send and read settings,
		// before the new guid is written. No counter from the old base survives next to it.
		db.Parametros.Where(x => x.Clave.StartsWith("Contpaqi.") && x.Clave.EndsWith(sufijo)).ExecuteDelete(db);
		db.Parametros.Add(new ParametroEmpresa { Clave = kGuid, Valor = add.GuidAdd.ToString() });
		db.SaveChanges();
	}

	private static void Guardar(string baseDatos, string clave, string valor)
	{
		using var db = EmpresaDbContext.Crear(baseDatos);
		var p = db.Parametros.Find(clave);
		if (p == null) db.Parametros.Add(new ParametroEmpresa { Clave = clave, Valor = valor });
		else p.Valor = valor;
		db.SaveChanges();
	}

	private static string? Leer(string baseDatos, string clave)
	{
		using var db = EmpresaDbContext.Crear(baseDatos);
		return db.Parametros.AsNoTracking().FirstOrDefault(x => x.Clave == clave)?.Valor;
	}

	/// <summary>Lo que se manda a CONTPAQi. Si no se ha elegido fecha, se manda desde el
	/// inicio del año.</summary>
	public static ConfiguracionEnvioAdd ConfiguracionEnvio(string baseDatos, string enlace, DateTime? hoy = null)
	{
		var comienzoDelAnio = new DateTime((hoy ?? DateTime.Today).Year, 1, 1);
		if (string.IsNullOrWhiteSpace(enlace))
			return new ConfiguracionEnvioAdd(false, false, comienzoDelAnio, false, "", false, false, false);

		var activo = Leer(baseDatos, ClaveDelEnlace(ClaveEnvioActivo, enlace));
		var desde = Leer(baseDatos, ClaveDelEnlace(ClaveEnvioDesde, enlace));
		var soloDesde = DateTime.TryParse(desde, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.Date : comienzoDelAnio;
		var (uso, sistemas) = UsoDelEnlace(enlace);
		return new ConfiguracionEnvioAdd(
			activo != null,
			activo == "1",
			soloDesde,
			uso.Contabilidad,
			sistemas,
			desde == "todo",
			uso.SePuedeEscribir,
			uso.SoloComercial);
	}

	/// <param name="todo">Manda todo lo que hay en el sistema, sin fecha de inicio.</param>
	public static void ConfigurarEnvio(string baseDatos, string enlace, bool activo, DateTime desde, bool todo = false)
	{
		if (!todo && (desde.Year < 2000 || desde.Year > 2100))
			throw new InvalidOperationException("Revisa la fecha desde la que se manda a CONTPAQi.");
		Guardar(baseDatos, ClaveDelEnlace(ClaveEnvioActivo, enlace), activo ? "1" : "0");
		Guardar(baseDatos, ClaveDelEnlace(ClaveEnvioDesde, enlace), todo ? "todo" : desde.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
	}

	public static void OlvidarEnvio(string baseDatos, string enlace)
	{
		using var db = EmpresaDbContext.Crear(baseDatos);
		// The guid and the read marks stay, so forgetting sending doesn't force a new read.
		string[] claves = [ClaveDelEnlace(ClaveEnvioActivo, enlace), ClaveDelEnlace(ClaveEnvioDesde, enlace), ClaveDelEnlace(ClaveLeerDesde, enlace)];
		db.Parametros.Where(x => claves.Contains(x.Clave)).ExecuteDelete(db);
	}

	/// <summary>Lo que se trae del ADD. Mientras no se decide, propone desde el inicio del año
	/// anterior; a partir de ahí el sistema recuerda la fecha que se eligió.</summary>
	public static ConfiguracionLecturaAdd ConfiguracionLectura(string baseDatos, string enlace, DateTime? hoy = null)
	{
		var v = Leer(baseDatos, ClaveDelEnlace(ClaveLeerDesde, enlace));
		if (v == "todo") return new ConfiguracionLecturaAdd(true, true, DateTime.MinValue);
		if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
			return new ConfiguracionLecturaAdd(true, false, d.Date);
		// Any day in year N proposes January 1 of year N−1.
		return new ConfiguracionLecturaAdd(false, false, new DateTime((hoy ?? DateTime.Today).Year - 1, 1, 1));
	}

	/// <summary>Cambiar la fecha desde la que se leen es un cambio de fondo: lo ya leído deja de
	/// contar, así que el siguiente "Sincronizar" vuelve a revisar todo.</summary>
	public static void ConfigurarLectura(string baseDatos, string enlace, bool todo, DateTime desde)
	{
		if (!todo && (desde.Year < 2000 || desde.Year > 2100))
			throw new InvalidOperationException("Revisa la fecha desde la que se traen los XML de CONTPAQi.");

		// The previous setting must be read before Guardar overwrites it.
		var anterior = ConfiguracionLectura(baseDatos, enlace);
		Guardar(baseDatos, ClaveDelEnlace(ClaveLeerDesde, enlace), todo ? "todo" : desde.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
		if (anterior.Decidido && !anterior.Todo && (todo || desde.Date < anterior.Desde))
			using (var db = EmpresaDbContext.Crear(baseDatos))
			{
				var k = ClaveDelEnlace(ClaveLeidoHasta, enlace);
				db.Parametros.Where(x => x.Clave == k).ExecuteDelete(db);
			}
	}

	public static (UsoAdd Uso, string Sistemas) UsoDelEnlace(string enlace)
	{
		try
		{
			var info = Resolver(enlace);
			var empresas = EmpresasDe(info.GuidAdd);
			return (UsoDe(info.GuidAdd), NombresDeSistemas(empresas.Select(e => e.Sistema)));
		}
		catch (Exception ex) when (ex is SqlException or InvalidOperationException or FormatException)
		{
			// No poder preguntar en este momento no debe bloquear operar: se asume lo de siempre.
			return (new UsoAdd(false, false, false), "");
		}
	}

	// -----------------------------------------------------------------------------------------
	// Lectura: del ADD al sistema
	// -----------------------------------------------------------------------------------------

	public static ResumenLecturaAdd LeerDelAdd(
		string baseDatos, string rfcEmpresa, string usuario, string baseContabilidad,
		DateTime? desde = null, IProgress<AvanceSincronizacion>? avance = null, CancellationToken cancelar = default)
	{
		var inicio = DateTime.Now;
		var add = Validar(baseContabilidad, rfcEmpresa);
		AsegurarEstado(baseDatos, baseContabilidad, add);

		// Lo que se decide en el "Sincronizar" manda sobre el calendario de abajo.
		var configuracion = ConfiguracionLectura(baseDatos, baseContabilidad);
		if (!configuracion.Todo && (!desde.HasValue || configuracion.Desde > desde.Value)) desde = configuracion.Desde;

		avance?.Report(new AvanceSincronizacion("Leer", 0, 0, "Revisando qué tiene CONTPAQi…"));

		// GuidDocument es la misma llave en el ADD, en el comprobante y en el XML.
		var enAdd = new List<(Guid guid, Guid uuid)>();
		using (var sql = Conectar())
		{
			var metadata = add.DocumentosMetadata?.Replace("]", "]]");
			// Receipts with no Fecha are always included, even with a start date, because a date
			// filter can't place them.
			using var cmd = new SqlCommand($"""
				SELECT d.GuidDocument, c.UUID FROM [{metadata}].dbo.Documento d
				JOIN [{metadata}].dbo.Comprobante c ON c.GuidDocument = d.GuidDocument
				WHERE d.Type = 'CFDI' AND c.UUID IS NOT NULL AND (@desde IS NULL OR c.Fecha >= @desde OR c.Fecha IS NULL)
				""", sql)
			{ CommandTimeout = 600 };
			cmd.Parameters.Add("@desde", System.Data.SqlDbType.DateTime).Value = (object?)desde ?? DBNull.Value;
			using var r = cmd.ExecuteReader();
			while (r.Read()) enAdd.Add((r.GetGuid(0), r.GetGuid(1)));
		}

		// The date is compared as yyyy-MM-dd text, so rejects are retried at most once per
		// calendar day.
		var reintentar = Leer(baseDatos, ClaveDelEnlace(ClaveReintentoLectura, baseContabilidad)) != DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

		// El UUID es la llave pública y la única que, por reglamento, no cambia.
		HashSet<Guid> aqui;
		using (var db = EmpresaDbContext.Crear(baseDatos))
		{
			aqui = db.Comprobantes.AsNoTracking().Select(x => x.Uuid)
				.Concat(db.RecibosNomina.AsNoTracking().Select(x => x.Uuid))
				.Concat(db.Retenciones.AsNoTracking().Select(x => x.Uuid))
				.ToHashSet();

			// Lo que ya pasó por una carga desde este ADD también cuenta como leído; una vez al día
			// los rechazados se vuelven a intentar.
			aqui.UnionWith(db.ArchivosLote.AsNoTracking()
				.Join(db.Lotes.AsNoTracking(),
					a => a.LoteId, l => l.Id, (a, l) => new { a, l })
				.Where(h => h.l.Origen == "Contpaqi" && (h.l.GuidAdd == null || h.l.GuidAdd == add.GuidAdd))
				.Select(h => new { h.a.Nombre, h.a.Resultado })
				.ToList()
				.Where(h => Guid.TryParse(Path.GetFileNameWithoutExtension(h.Nombre.Split('›').Last().Trim()), out _) && (!reintentar || h.Resultado is "Nuevo" or "Duplicado"))
				.Select(h => Guid.Parse(Path.GetFileNameWithoutExtension(h.Nombre.Split('›').Last().Trim()))));
		}
		// The retry day is saved before the batches load. If this round fails midway, the rejects
		// wait until the next day.
		if (reintentar) Guardar(baseDatos, ClaveDelEnlace(ClaveReintentoLectura, baseContabilidad), DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

		// Grouping by UUID keeps one document per UUID. Each zip entry is named after the UUID, so
		// two equal names can't land in the same zip.
		var porLeer = enAdd.Where(x => !aqui.Contains(x.uuid)).GroupBy(x => x.uuid).Select(g => g.First()).ToList();
		var nuevos = 0; var omitidos = 0; var hechos = 0;
		var cancelado = false;
		var codificacion1252 = Codificacion1252();
		foreach (var lote in porLeer.Chunk(Lote))
		{
			cancelar.ThrowIfCancellationRequested();
			avance?.Report(new AvanceSincronizacion("Leer", hechos, porLeer.Count, $"Leyendo los XML de CONTPAQi: {hechos:N0} de {porLeer.Count:N0}"));

			// Se junta en un zip, con el mismo formato que "Cargar XML".
			var zip = Path.Combine(CarpetaTemporal(), $"add_{Guid.NewGuid():N}.zip");
			try
			{
				using (var sql = Conectar())
				{
					using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
					{
						// The IN list uses one parameter per document, so the batch size bounds
						// how many parameters a query carries.
						var en = string.Join(",", lote.Select((_, i) => "@g" + i));
						var contenido = add.DocumentosContenido?.Replace("]", "]]");
						using var cmd = new SqlCommand($"""
							SELECT GuidDocument, Content FROM [{contenido}].dbo.DocumentContent WHERE GuidDocument IN ({en})
							""", sql)
						{ CommandTimeout = 600 };
						for (var i = 0; i < lote.Length; i++) cmd.Parameters.AddWithValue("@g" + i, lote[i].guid);
						using var r = cmd.ExecuteReader();
						var nombrePorGuid = lote.ToDictionary(x => x.guid, x => x.uuid);
						while (r.Read())
						{
							// A row with no content is skipped without counting as omitted, but
							// its batch still advances hechos.
							if (r.IsDBNull(1)) continue;
							var texto = TextoDelAdd(r.GetString(1), codificacion1252);
							if (texto == null)
							{
								// Unreadable documents count here. The rejected and ignored ones
								// from the load are added below.
								omitidos++;
								// Una vez por sesión: este es el camino que entra por decenas de miles de filas,
								// y registrar cada una trabaría la app escribiendo la bitácora.
								if (Ilegibles.TryAdd(r.GetGuid(0), 0))
									Bitacora.Log.Warning("Documento del ADD que no se pudo leer (UUID {Uuid}): ni gzip en Base-64 ni XML", nombrePorGuid[r.GetGuid(0)]);
								continue;
							}
							var entrada = z.CreateEntry(nombrePorGuid[r.GetGuid(0)] + ".xml", CompressionLevel.Fastest);
							using var os = entrada.Open();
							// Only a leading BOM character is removed. GetBytes adds no preamble,
							// so the entry is plain UTF-8.
							var utf8 = Encoding.UTF8.GetBytes(texto.TrimStart('\uFEFF'));
							os.Write(utf8);
						}
					}
				}

				// Se cuenta por el resumen de la carga, no por cuántos devolvía el SELECT.
				ResumenCarga resultado;
				try
				{
					resultado = ServicioCargas.Cargar(baseDatos, rfcEmpresa, usuario, new[] { zip }, null, cancelar,
						"Contpaqi", $"Leídos del ADD de CONTPAQi ({add.BaseContabilidad})", add.GuidAdd);
				}
				catch (ServicioCargas.CargaOcupadaException)
				{
					// Ya hay otra carga corriendo: se deja aquí, con lo que se alcanzó a guardar,
					// y queda lista para la siguiente vuelta.
					cancelado = true;
					// The finally block still deletes the zip. hechos is not advanced for this
					// batch.
					break;
				}
				nuevos += resultado.Nuevos;
				omitidos += resultado.Rechazados + resultado.Ignorados;
			}
			finally
			{
				// Only IOException is swallowed, and a temp zip may then be left behind.
				try { File.Delete(zip); } catch (IOException) { }
			}
			hechos += lote.Length;
		}

		// The initial-read mark is written once, with the time of the first full pass. It is
		// skipped when another load was running, and skipped when cancellation throws.
		if (!cancelado && Leer(baseDatos, ClaveDelEnlace(ClaveLecturaInicial, baseContabilidad)) is null)
			Guardar(baseDatos, ClaveDelEnlace(ClaveLecturaInicial, baseContabilidad), DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
		avance?.Report(new AvanceSincronizacion("Leer", porLeer.Count, porLeer.Count, "Listo."));
		// The second figure counts documents already here plus UUIDs repeated in the ADD.
		return new ResumenLecturaAdd(enAdd.Count, enAdd.Count - porLeer.Count, nuevos, omitidos, DateTime.Now - inicio);
	}

	// -----------------------------------------------------------------------------------------
	// Envío: del sistema al ADD
	// -----------------------------------------------------------------------------------------

	public static ResumenEnvioAdd EnviarAlAdd(
		string baseDatos, string rfcEmpresa, string baseContabilidad,
		IProgress<AvanceSincronizacion>? avance = null, CancellationToken cancelar = default, bool consultarSat = false)
	{
		ResumenEnvioAdd resultado;
		try
		{
			resultado = Enviar(baseDatos, rfcEmpresa, baseContabilidad, avance, cancelar, consultarSat);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// Una caída a media vuelta no debe dejar el último intento como si todo hubiera salido.
			RegistrarVuelta(baseDatos, baseContabilidad, new VueltaAdd(DateTime.Now, ex.Message, 0, 0, 0, 0, 0));
			throw;
		}

		RegistrarVuelta(baseDatos, baseContabilidad,
			new VueltaAdd(DateTime.Now, resultado.Motivo, resultado.Pendientes, resultado.Enviados, resultado.YaEstaban, resultado.NoEntraron, resultado.Retenidos));
		if (resultado.Motivo != null)
			Bitacora.Log.Information("Envío a CONTPAQi de {Base} detenido: {Motivo}", baseDatos, resultado.Motivo);
		else if (resultado.Pendientes > 0 || resultado.Cancelaciones > 0 || resultado.Retenidos > 0)
			Bitacora.Log.Information(
				"Envío a CONTPAQi de {Base}: {Pendientes} pendientes, {Enviados} enviados, {YaEstaban} ya estaban, {NoEntraron} no entraron, {Reintentar} por reintentar, {Retenidos} en espera, {Cancelaciones} cancelaciones",
				baseDatos, resultado.Pendientes, resultado.Enviados, resultado.YaEstaban, resultado.NoEntraron, resultado.Reintentar, resultado.Retenidos, resultado.Cancelaciones);
		return resultado;
	}
}
