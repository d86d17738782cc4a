using System;
using Core.Empresas;
using Core.Seguridad;

namespace UI.Bridge;

/// <summary>
/// La sesión y la empresa de la ventana principal.
///
/// El puente es UNO para todas las ventanas; la empresa en la que se esté trabajando no viene
/// del JS, así que se guarda aquí.
/// </summary>
public static class ContextoUI
{
    /// <summary>Quién entró. Null mientras no haya sesión.</summary>
    public static UsuarioSesion? Usuario { get; set; }

    /// <summary>La empresa (periodo) en la que se está trabajando. Null mientras no se haya elegido una.</summary>
    public static EmpresaDto? Empresa { get; set; }

    /// <summary>True mientras la sesión esté bloqueada.</summary>
    public static bool Bloqueada { get; set; }

    /// <summary>La sesión, o avisa si no hay.</summary>
    public static UsuarioSesion RequerirUsuario() =>
        Usuario ?? throw new UnauthorizedAccessException("La sesión terminó. Vuelve a entrar.");

    /// <summary>La empresa (periodo) elegida, o avisa si no se ha elegido ninguna.</summary>
    public static EmpresaDto RequerirEmpresa() =>
        Empresa ?? throw new InvalidOperationException("Primero elige con qué empresa vas a trabajar.");

    /// <summary>La empresa elegida, o avisa si su periodo está cerrado: entonces solo se puede consultar.</summary>
    public static EmpresaDto RequerirEmpresaAbiertaParaEscribir()
    {
        // The company is checked first, so with none chosen the user is told to choose one rather
        // than being told the period is closed.
        EmpresaDto empresa = RequerirEmpresa();
        // A closed period only blocks writes; reads use RequerirEmpresa and still work.
        if (empresa.Cerrada)
            throw new InvalidOperationException($"El periodo {empresa.Periodo} de {empresa.Rfc} está cerrado: solo se puede consultar.");
        return empresa;
    }
}
