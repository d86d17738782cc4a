namespace Core.Reportes;

/// <summary>
/// Tipo de columna de las plantillas Excel.
/// <para><see cref="Texto"/>: solo escribe y formatea — para valores que parecen fecha o numero
/// o que llevan ceros a la izquierda (RFC, codigos, referencias), donde numero o moneda los
/// reinterpretarian y alterarian el dato.</para>
/// </summary>
public enum TipoColumnaExcel { Texto, Numero, Moneda, Fecha }
