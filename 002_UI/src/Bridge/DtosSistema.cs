using Core.Empresas;
using System.Collections.Generic;
using System.Text.Json;

namespace UI.Bridge;

/// <summary>Estado del programa devuelto al arrancar: información del programa, conexión, usuarios, empresa activa, bloqueo y versión requerida.</summary>
public sealed record EstadoArranqueDto(InfoProgramaDto Programa, bool ConexionLista, string? MensajeConexion,
    bool HayUsuarios, UsuarioSesionDto? Usuario, EmpresaDto? Empresa,
    bool Bloqueada = false, string? UltimoUsuario = null, string? VersionRequerida = null, string? MensajeVersion = null);

/// <summary>Información de la licencia activa: serie, si es perpetua, días restantes y un diagnóstico opcional.</summary>
public sealed record InfoLicenciaDto(string Serie, bool Perpetua, int? DiasRestantes, string? Diagnostico);

/// <summary>Una columna de exportación: encabezado, tipo y si se suma.</summary>
public sealed record ColumnaExportacionDto(string Encabezado, string Tipo, bool Sumar);

/// <summary>Una hoja de un libro Excel multi-hoja: nombre de la pestaña, título (de estar presente), columnas y filas.</summary>
public sealed record HojaExportacionDto(string Nombre, string? Titulo, List<ColumnaExportacionDto> Columnas, List<List<JsonElement>> Filas);

/// <summary>Conjunto completo de hojas para un Excel: nombre del archivo y sus hojas.</summary>
public sealed record ExportacionDto(string NombreArchivo, List<HojaExportacionDto> Hojas);
