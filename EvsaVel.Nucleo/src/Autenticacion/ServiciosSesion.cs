namespace EvsaVel.Nucleo.Autenticacion;

/// <summary>
/// Las direcciones de los servicios de la sesión (Microsoft, Xbox, Minecraft). Con
/// <c>EVSAVEL_SESION</c> puesta, todas se piden a esa base con su misma ruta: así se apuntan a un
/// sustituto en este equipo. Sin ella, las de verdad.
/// </summary>
internal static class ServiciosSesion
{
    public static string Direccion(string real)
    {
        string? base_ = Environment.GetEnvironmentVariable("EVSAVEL_SESION");
        if (string.IsNullOrWhiteSpace(base_)) return real;
        return new Uri(new Uri(base_), new Uri(real).AbsolutePath.TrimStart('/')).ToString();
    }
}
