namespace Core.Empresas;

/// <summary>Un respaldo que hizo el programa.</summary>
public sealed record RespaldoHecho(string BaseDatos, string Archivo);

/// <summary>Un respaldo listo para restaurar, con lo necesario para elegirlo en el menú.</summary>
public sealed record RespaldoDisponible(DateTime Fecha, string Archivo, long Bytes, string Usuario, bool DelPrograma, bool Existe);
