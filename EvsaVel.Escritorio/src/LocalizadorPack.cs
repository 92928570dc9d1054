using EvsaVel.Nucleo.Sincronizacion;

namespace EvsaVel.Escritorio;

/// <summary>
/// Dónde está el pack: URL por defecto, sobreescribible con <c>EVSAVEL_ORIGEN</c>. Y, si el
/// lanzador corre en un checkout del repo, el repo mismo: el desarrollo no necesita push para
/// probarse — y tampoco necesita red.
/// </summary>
public static class LocalizadorPack
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private const string UrlPorDefecto = "https://mc.servidor.example/pack/";

    /// <summary><c>EVSAVEL_ORIGEN</c>; null si no está puesta o está en blanco.</summary>
    private static string? OrigenPuesto => Environment.GetEnvironmentVariable("EVSAVEL_ORIGEN") is { } otro &&
                                           !string.IsNullOrWhiteSpace(otro) ? otro : null;

    /// <summary>Base remota del pack.</summary>
    public static Uri BaseRemota => new(OrigenPuesto ?? UrlPorDefecto);

    public static IOrigenPack Resolver()
    {
        // The local checkout is used only when EVSAVEL_ORIGEN is unset or blank; setting it
        // always forces the remote origin.
        if (OrigenPuesto is null && BuscarRepositorio() is { } raiz)
            return new OrigenLocal(Path.Combine(raiz, "Manifiestos"),
                                   Path.Combine(raiz, "Distribucion-LauncherEvsaVel", "Almacen"));

        return new OrigenHttp(Http, BaseRemota);
    }

    private static string? BuscarRepositorio()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up at most 8 parent folders; both marker files must exist so an unrelated folder
        // doesn't pass as the repository.
        for (int i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Manifiestos", "manifest-usuario.json")) &&
                File.Exists(Path.Combine(dir.FullName, "GUIA", "00-INDEX.md")))
                return dir.FullName;
        return null;
    }
}
