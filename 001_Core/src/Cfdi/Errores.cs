namespace Core.Cfdi;

/// <summary>
/// Excepción cuando un XML no es un CFDI válido.
/// </summary>
public sealed class CfdiInvalidoException(string mensaje) : Exception(mensaje)
{
}

/// <summary>
/// Ignorar por no aplicar al csv: tipo de relación distinto de 04 Sustitución
/// </summary>
public sealed class CfdiIgnoradoException(string mensaje) : Exception(mensaje)
{
}
