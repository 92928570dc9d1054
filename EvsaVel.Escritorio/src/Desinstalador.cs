using System.Diagnostics;
using System.Globalization;
using EvsaVel.Nucleo.Ajustes;
using Velopack.Locators;

namespace EvsaVel.Escritorio;

/// <summary>
/// Lo que el launcher ha puesto en el disco, y cómo quitarlo: rescatando antes lo que es del jugador
/// (mundos, capturas y mapas) a una carpeta del Escritorio.
/// </summary>
public static class Desinstalador
{
    /// <summary>Una pieza de lo instalado: qué es, dónde está, cuánto pesa y si está de verdad.</summary>
    public sealed record Pieza(string Nombre, string Ruta, long Bytes, bool Existe);

    private static readonly string[] DelJugador = ["saves", "screenshots", "xaero"];

    public static List<Pieza> Inventario(string carpeta) =>
    [
        Medir("Carpeta del juego (mods, mundos y ajustes)", carpeta),
        Medir("Datos del launcher (sesión y ajustes)", AjustesLocales.CarpetaDatos),
    ];

    private static Pieza Medir(string nombre, string ruta)
    {
        var dir = new DirectoryInfo(ruta);
        long bytes = dir.Exists ? dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        return new Pieza(nombre, ruta, bytes, dir.Exists);
    }

    /// <summary>Un tamaño como lo lee un jugador: «1,5 GB», «340 MB».</summary>
    public static string Tamano(long bytes)
    {
        var es = CultureInfo.GetCultureInfo("es-ES");
        return bytes switch
        {
            >= 1L << 30 => (bytes / (double)(1L << 30)).ToString("0.#", es) + " GB",
            >= 1L << 20 => (bytes / (double)(1L << 20)).ToString("0", es) + " MB",
            >= 1L << 10 => (bytes / (double)(1L << 10)).ToString("0", es) + " KB",
            _ => bytes + " B",
        };
    }

    /// <summary>
    /// Copia saves/, screenshots/ y xaero/ a una carpeta con fecha en el Escritorio. Devuelve esa
    /// carpeta, o null si no había nada que rescatar.
    /// </summary>
    public static string? RescatarLoDelJugador(string carpeta)
    {
        var aRescatar = DelJugador.Select(n => new DirectoryInfo(Path.Combine(carpeta, n)))
            .Where(d => d.Exists && d.EnumerateFiles("*", SearchOption.AllDirectories).Any()).ToList();
        if (aRescatar.Count == 0) return null;

        string escritorio = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolderOption.DoNotVerify);
        string rescate = Path.Combine(escritorio, $"EvsaVel - tus cosas {DateTime.Now:yyyy-MM-dd HHmm}");
        foreach (var origen in aRescatar)
            foreach (var fichero in origen.EnumerateFiles("*", SearchOption.AllDirectories))
            {
                string destino = Path.Combine(rescate, origen.Name, Path.GetRelativePath(origen.FullName, fichero.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
                fichero.CopyTo(destino, overwrite: true);
            }
        return rescate;
    }

    /// <summary>Borra cada pieza del inventario; una línea de resumen por pieza.</summary>
    public static List<string> BorrarLosDatos(string carpeta)
    {
        var lineas = new List<string>();
        foreach (var pieza in Inventario(carpeta))
        {
            if (!pieza.Existe) { lineas.Add($"{pieza.Nombre}: no estaba"); continue; }
            try
            {
                Directory.Delete(pieza.Ruta, recursive: true);
                lineas.Add($"{pieza.Nombre}: borrada ({Tamano(pieza.Bytes)})");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                lineas.Add($"{pieza.Nombre}: no se pudo borrar ({e.Message})");
            }
        }
        return lineas;
    }

    /// <summary>Arranca el desinstalador de Velopack; false si esta copia no está instalada.</summary>
    public static bool LanzarDesinstaladorDelPrograma()
    {
        IVelopackLocator? instalacion;
        try { instalacion = VelopackLocator.Current; }
        catch (Exception) { return false; }
        if (instalacion is null || instalacion.IsPortable || instalacion.CurrentlyInstalledVersion is null
            || instalacion.UpdateExePath is not { } actualizador || !File.Exists(actualizador))
            return false;
        Process.Start(new ProcessStartInfo(actualizador, "uninstall") { UseShellExecute = false });
        return true;
    }

    /// <summary>
    /// El gancho de desinstalación de Velopack (desde Windows): se rescata lo del jugador y se borra
    /// todo sin preguntar, porque no hay ventana a la que preguntar.
    /// </summary>
    public static void AlDesinstalarDesdeWindows()
    {
        var ajustes = AjustesLocales.Cargar();
        string carpeta = string.IsNullOrEmpty(ajustes.CarpetaJuego) ? VentanaPrincipal.CarpetaJuegoPorDefecto : ajustes.CarpetaJuego;
        RescatarLoDelJugador(carpeta);
        BorrarLosDatos(carpeta);
    }
}
