using System.IO;
using EvsaVel.Nucleo.Ajustes;
using Velopack;
using Velopack.Sources;

namespace EvsaVel.Escritorio;

/// <summary>
/// Actualización por encima del instalador. Velopack tira el nuevo paquete al lado de
/// <see cref="System.AppContext.BaseDirectory"/>, aplica el delta contra la instalación
/// que hay y reinicia la aplicación.
///
/// La fuente es un recurso estático (manifiesto + ficheros) y no un servidor propio; así,
/// publicar una versión es tirar la carpeta a un hosting sin nada de código detrás.
/// </summary>
public sealed class ActualizadorApp
{
    private readonly UpdateManager _gestor;

    private UpdateInfo? _pendiente;

    public ActualizadorApp(string url)
    {
        _gestor = new UpdateManager(new SimpleWebSource(url));
    }

    public bool EstaInstalado => _gestor.IsInstalled;

    public string VersionActual => _gestor.CurrentVersion?.ToString() ?? "—";

    public async Task<string?> BuscarAsync()
    {
        // A build that is not installed never checks the feed and reports no update.
        if (!EstaInstalado)
        {
            return null;
        }

        try
        {
            // Null means up to date; this also clears any earlier pending update, so
            // AplicarYReiniciarAsync then does nothing.
            _pendiente = await _gestor.CheckForUpdatesAsync();
            var versionNueva = _pendiente?.TargetFullRelease.Version.ToString();
            if (versionNueva is not null)
            {
                Apuntar("instalado " + VersionActual + ", publicado " + versionNueva);
            }
            return versionNueva;
        }
        catch (Exception e) when (e is HttpRequestException
                                    or TaskCanceledException
                                    or IOException)
        {
            // Only network, cancellation and IO failures count as "no update"; any other exception
            // reaches the caller.
            return null;
        }
    }

    /// <summary>Tira la descarga, aplica y reinicia hacia la versión nueva; vuelve a
    /// la llamante sin hacer nada si no había nada pendiente.</summary>
    public async Task AplicarYReiniciarAsync(IProgress<int>? avance = null,
        string[]? argumentosAlVolver = null)
    {
        if (_pendiente is null)
        {
            return;
        }

        var versionNueva = _pendiente.TargetFullRelease.Version.ToString();
        Apuntar($"desde {VersionActual} hacia {versionNueva}: empieza la descarga");
        try
        {
            await _gestor.DownloadUpdatesAsync(_pendiente,
                p => avance?.Report(p));
        }
        catch (Exception e)
        {
            Apuntar("la descarga ha fallado: " + e.GetType().Name + ": " + e.Message);
            // Un paquete a medio bajar se quedaría en la carpeta packages de la instalación;
            // tirarlo aquí hace que la siguiente vez se descargue limpio.
            TirarPaquetesABajo();
            // Rethrown after cleanup so the caller still sees the download failure.
            throw;
        }
        Apuntar("descargado. Se aplica y se reinicia (" +
            (argumentosAlVolver is { Length: > 0 } ? "seguira jugando" : "sin seguir") + ")");
        try
        {
            _gestor.ApplyUpdatesAndRestart(_pendiente.TargetFullRelease,
                argumentosAlVolver);
        }
        catch (Exception e)
        {
            Apuntar("no se ha podido aplicar: " + e.GetType().Name + ": " + e.Message);
            throw;
        }
    }

    /// <summary>Traza fina de la actualización: cuando el jugador reporta que "no se
    /// ha actualizado y no pone nada", hay que saber a qué punto llegó. Se escribe en
    /// la carpeta de datos (actualizaciones.log).</summary>
    private static void Apuntar(string que)
    {
        try
        {
            var carpeta = AjustesLocales.CarpetaDatos;
            Directory.CreateDirectory(carpeta);
            const int topeBytes = 512 * 1024;
            var fichero = Path.Combine(carpeta, "actualizaciones.log");
            // Once the log passes 512 KiB (524288 bytes), it is deleted and started over, so it
            // never grows much past that cap plus one line.
            if (File.Exists(fichero) && new FileInfo(fichero).Length > topeBytes)
            {
                File.Delete(fichero);
            }
            File.AppendAllText(fichero, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {que}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // Diagnóstico que no puede decidir nada.
        }
    }

    private void TirarPaquetesABajo()
    {
        try
        {
            // Los paquetes descargados están en la carpeta packages, junto a la carpeta de la
            // versión instalada.
            var raiz = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Null when BaseDirectory is a filesystem root.
            if (raiz is null)
            {
                return;
            }
            var paquetes = Path.Combine(raiz, "packages");
            if (!Directory.Exists(paquetes))
            {
                return;
            }
            foreach (var nupkg in Directory.EnumerateFiles(paquetes, "*.nupkg"))
            {
                // Each file has its own catch, so one locked package does not stop the others from
                // being deleted.
                try { File.Delete(nupkg); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // No saber limpiar no impide seguir.
        }
    }
}
