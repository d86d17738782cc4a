namespace Core.Contpaqi;

public static partial class SincronizacionAdd
{
}
