using System.Text.Json;
using System.Text.RegularExpressions;
using EvsaVel.Nucleo.Modelo;

namespace EvsaVel.Nucleo.Sincronizacion;

/// <summary>
/// Deja la carpeta del juego al dia respecto al pack, descargando solo lo que falta o no
/// cuadra con su hash. 
/// </summary>
/// <remarks>
/// Tres reglas:
///
/// 1) LO QUE NO INSTALAMOS NO SE TOCA. El borrado solo barre los ficheros que una
///    sincronizacion anterior instalo (instalado.json).
///
/// 2) LAS CARPETAS VACIAS SE CREAN SOLAS. Las que el manifiesto declara sin ficheros se
///    crean aqui aunque no viaje nada dentro.
///
/// 3) SI EL MANIFIESTO QUITARIA MAS DE LA MITAD DE LO INSTALADO, PARA. Un error en el
///    empaquetador no debe poder llevarse el directorio del juego por delante.
/// </remarks>
public sealed class Sincronizador
{
    private readonly IOrigenPack _origen;
    private readonly string _carpetaJuego;

    public Sincronizador(IOrigenPack origen, string carpetaJuego)
    {
        _origen = origen;
        _carpetaJuego = carpetaJuego;
    }

    private string EstadoRuta => Path.Combine(_carpetaJuego, ".evsavel", "instalado.json");

    /// <summary>Ruta del manifiesto dentro de la carpeta del juego; si sale de ella, falla.</summary>
    private string EnCarpetaJuego(string relativa)
    {
        // Manifest paths always use '/', so they are converted to the local separator before
        // combining.
        string ruta = Path.Combine(_carpetaJuego, relativa.Replace('/', Path.DirectorySeparatorChar));
        if (!DentroDeCarpetaJuego(ruta))
            throw new InvalidDataException(
                $"La ruta {relativa} del manifiesto queda fuera de la carpeta del juego. No se instala.");
        return ruta;
    }

    private bool DentroDeCarpetaJuego(string ruta)
    {
        // An empty folder resolves to the working directory. The trailing separator stops a
        // sibling such as "/juego2" from passing as inside "/juego".
        string baseCompleta = Path.GetFullPath(string.IsNullOrEmpty(_carpetaJuego) ? "." : _carpetaJuego);
        if (!Path.EndsInDirectorySeparator(baseCompleta))
            baseCompleta += Path.DirectorySeparatorChar;
        // Paths are compared case-insensitively only on Windows, matching how that file system
        // treats names.
        var comparacion = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return Path.GetFullPath(ruta).StartsWith(baseCompleta, comparacion);
    }

    // Caché de huellas por fichero: si su tamaño y hora de escritura no han cambiado desde
    // la última vez que lo comprobamos, y el pack pide la misma huella, damos por válido el
    // fichero sin volver a leerlo.
    // Si alguien lo toca a mano, cambia su hora de escritura y se recalcula.
    private string CacheRuta => Path.Combine(_carpetaJuego, ".evsavel", "comprobados.json");

    /// <summary>
    /// A missing or corrupt cache just means starting empty: every managed file gets hashed again,
    /// which is slower but gives the same result.
    /// </summary>
    private Dictionary<string, Apunte> CargarCache()
    {
        try
        {
            if (File.Exists(CacheRuta))
                return JsonSerializer.Deserialize<Dictionary<string, Apunte>>(
                           File.ReadAllText(CacheRuta))
                       ?? new Dictionary<string, Apunte>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or JsonException) { }
        return new Dictionary<string, Apunte>(StringComparer.OrdinalIgnoreCase);
    }

    private void GuardarCache(Dictionary<string, Apunte> cache)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheRuta)!);
            // Writing to a temporary file and then moving it means a crash never leaves a
            // half-written cache.
            var tmp = CacheRuta + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(cache));
            File.Move(tmp, CacheRuta, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private HashSet<string> CargarConocidos()
    {
        try
        {
            if (File.Exists(EstadoRuta))
                return new HashSet<string>(
                    JsonSerializer.Deserialize<List<string>>(File.ReadAllText(EstadoRuta))
                    ?? new List<string>(),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or JsonException) { }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the cache, errors here are not swallowed and reach the caller. Sorting keeps the
    /// file's content stable between runs.
    /// </summary>
    private void GuardarConocidos(IEnumerable<string> rutas)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(EstadoRuta)!);
        var tmp = EstadoRuta + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(rutas.OrderBy(x => x)));
        File.Move(tmp, EstadoRuta, overwrite: true);
    }

    public async Task<int> SincronizarAsync(Manifiesto manifiesto,
        IProgress<Avance>? avance = null, CancellationToken ct = default)
    {
        // An empty manifest would make every installed file look obsolete, so it is rejected
        // before any folder is touched.
        if (manifiesto.Ficheros.Count == 0)
            throw new InvalidDataException(
                "El manifiesto del pack no trae ni un fichero. No se toca nada de la carpeta.");

        // Any leftover downloads are cleared before anything is measured.
        Directory.CreateDirectory(_carpetaJuego);

        // Antes de medir nada: un cierre en mitad de una descarga deja un `.descargando`
        // huerfano que no vale para nada.
        BarrerDescargasAMedias();

        var intocables = manifiesto.Intocables.Select(ComoRegex).ToList();
        int total = manifiesto.Ficheros.Count, hechos = 0, descargados = 0;
        var conocidosAntes = CargarConocidos();
        var conocidosAhora = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cacheAntes = CargarCache();
        var cacheAhora = new Dictionary<string, Apunte>(StringComparer.OrdinalIgnoreCase);

        foreach (var fichero in manifiesto.Ficheros)
        {
            ct.ThrowIfCancellationRequested();
            // Skipped entries are counted too, so the reported progress still reaches the total.
            hechos++;

            // Los intocables no se bajan NUNCA, ni siquiera si faltan: su ausencia significa
            // "decide el jugador".
            //
            // La semilla es la excepcion declarada: se planta si falta.
            if (EsIntocable(fichero.Ruta, intocables) && fichero.PoliticaTipada != Politica.Semilla)
                continue;

            string destino = EnCarpetaJuego(fichero.Ruta);
            bool yaEsta = File.Exists(destino);

            // Lo gestionado que pide el manifiesto es nuestro; lo que ya no venga lo barre
            // el final.
            if (fichero.PoliticaTipada == Politica.Gestionado)
                conocidosAhora.Add(fichero.Ruta);

            // Short-circuit order matters: the file is only hashed when it exists and the cache
            // cannot vouch for it.
            bool descargar = fichero.PoliticaTipada switch
            {
                // Se baja si falta, o si cambio desde la ultima comprobacion y su huella no cuadra.
                Politica.Gestionado => !yaEsta || (!SigueIntacto(destino, fichero, cacheAntes) &&
                    !Huella.Coincide(fichero.Sha256, await Huella.DeFicheroAsync(destino, ct))),
                // Recurso inicial: se planta si falta, y a partir de ahí manda el jugador.
                Politica.Semilla => !yaEsta,
                // Se planta si falta; las opciones se fusionan aparte, en FusionarOpciones.
                Politica.Fusionado => !yaEsta,
                _ => false
            };

            if (descargar)
            {
                avance?.Report(new Avance($"Descargando {Path.GetFileName(fichero.Ruta)}", hechos, total));
                await DescargarVerificandoAsync(fichero, destino, ct);
                descargados++;
            }
            else
            {
                avance?.Report(new Avance($"Comprobando {Path.GetFileName(fichero.Ruta)}", hechos, total));
            }

            // Apuntar lo que QUEDA en disco AHORA: recién descargado o ya intacto.
            if (fichero.PoliticaTipada == Politica.Gestionado)
            {
                try
                {
                    var rastro = new FileInfo(destino);
                    if (rastro.Exists)
                        cacheAhora[fichero.Ruta] = new Apunte(rastro.Length, rastro.LastWriteTimeUtc.Ticks, fichero.Sha256);
                }
                catch (IOException) { }
            }
        }

        // Las carpetas que no llevan ficheros ni se crearian nunca, y el juego las espera.
        // Se crean vacías y se quedan así: no son nuestras, no se declaran y no se barren.
        foreach (var carpeta in manifiesto.CarpetasVacias)
            Directory.CreateDirectory(EnCarpetaJuego(carpeta));

        // Guarda de la regla 3: antes de borrar nada miramos cuanto se va.
        int seIrian = conocidosAntes.Count(r => !conocidosAhora.Contains(r));
        // Integer division: with 5 known files, 5/2 = 2, so losing 3 throws. With 1 known file,
        // losing it (1 > 0) throws as well. A first run, with no known files, never trips the
        // guard.
        if (conocidosAntes.Count > 0 && seIrian > conocidosAntes.Count / 2)
            throw new InvalidDataException(
                $"Este manifiesto quitaria {seIrian} de los {conocidosAntes.Count} ficheros " +
                "instalados. Eso no es una actualizacion normal: no se borra nada.");

        // The guard must run before the sweep, and the sweep before saving. If the guard throws,
        // the previous list stays on disk and nothing is deleted.
        BarrerObsoletos(conocidosAntes, conocidosAhora, intocables);
        // Tras barrer, lo nuestro es lo gestionado que pide el manifiesto.
        GuardarConocidos(conocidosAhora);
        // Only files that ended this run present and managed are kept, so the next run starts from
        // what is on disk now.
        GuardarCache(cacheAhora);

        if (manifiesto.Opciones is { Count: > 0 } || manifiesto.OpcionesIniciales is { Count: > 0 })
            FusionarOpciones(manifiesto.Opciones, manifiesto.OpcionesIniciales);

        avance?.Report(new Avance(
            descargados == 0 ? "Todo al día" : $"Listo: {descargados} ficheros actualizados",
            total, total));
        return descargados;
    }

    /// <summary>
    /// Fusiona las opciones del pack con el options.txt del jugador.
    /// </summary>
    /// <remarks>
    /// Las forzadas se sustituyen en su linea o se añaden al final; las iniciales solo entran
    /// si el jugador no tenia ya esa clave. Si nada cambia, el fichero no se reescribe.
    /// </remarks>
    private void FusionarOpciones(Dictionary<string, string>? forzadas,
        Dictionary<string, string>? iniciales)
    {
        string dest = Path.Combine(_carpetaJuego, "options.txt");
        var lineas = File.Exists(dest)
            ? File.ReadAllLines(dest).ToList()
            : new List<string>();

        // Forzadas: se sustituyen. Iniciales: entran solo si no estaban.
        var reemplazadas = new HashSet<string>(StringComparer.Ordinal);
        var existentes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var linea in lineas)
        {
            // Lines with no ':' or starting with ':' carry no key. They stay as they are.
            int i = linea.IndexOf(':');
            if (i > 0) existentes.Add(linea[..i]);
        }

        for (int n = 0; n < lineas.Count; n++)
        {
            int i = lineas[n].IndexOf(':');
            if (i <= 0) continue;
            string clave = lineas[n][..i];
            if (forzadas is not null && forzadas.TryGetValue(clave, out var forzadaValor))
            {
                lineas[n] = clave + ":" + forzadaValor;
                reemplazadas.Add(clave);
            }
        }

        if (forzadas is not null)
            foreach (var (clave, valor) in forzadas)
                if (!reemplazadas.Contains(clave)) lineas.Add(clave + ":" + valor);

        if (iniciales is not null)
            foreach (var (clave, valor) in iniciales)
                if (!existentes.Contains(clave)) lineas.Add(clave + ":" + valor);

        // The result is compared with the file as it is now, so an unchanged options.txt keeps its
        // write time and is not rewritten.
        if ((File.Exists(dest) ? File.ReadAllLines(dest) : Array.Empty<string>()).SequenceEqual(lineas))
            return;

        string temp = dest + ".tmp";
        File.WriteAllLines(temp, lineas);
        File.Move(temp, dest, overwrite: true);
    }

    /// <summary>
    /// Tira CUALQUIER .descargando que haya en la carpeta del juego.
    /// </summary>
    /// <remarks>
    /// El .descargando es el fichero temporal de una descarga, y por eso no puede ser un
    /// estado valido entre dos ejecuciones: si queda alguno, es de una descarga
    /// interrumpida y no vale para nada.
    /// </remarks>
    private void BarrerDescargasAMedias()
    {
        try
        {
            foreach (var restos in Directory.EnumerateFiles(
                         _carpetaJuego, "*.descargando", SearchOption.AllDirectories))
            {
                try { File.Delete(restos); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Valida la afirmacion de "nada ha cambiado en disco" para ESE fichero.
    /// </summary>
    /// <remarks>
    /// Requiere cuatro cosas a la vez: que haya un apunte de una ejecucion anterior, que el
    /// tamano medido ahora sea el apuntado y el del pack, que la hora de escritura sea
    /// la apuntada y que la huella apuntada sea la del pack.
    /// </remarks>
    private static bool SigueIntacto(string destino, FicheroPack fichero,
        Dictionary<string, Apunte> cache)
    {
        // With no entry from an earlier run there is nothing to trust, so the file is hashed.
        if (!cache.TryGetValue(fichero.Ruta, out var apunte)) return false;
        try
        {
            var info = new FileInfo(destino);
            // The size and hash are also checked against the pack, so a changed pack entry forces
            // a rehash even when the cache matches.
            return info.Exists
                && info.Length == apunte.Tamano && info.Length == fichero.Tamano
                && info.LastWriteTimeUtc.Ticks == apunte.TicksUtc
                && Huella.Coincide(fichero.Sha256, apunte.Sha256 ?? "");
        }
        catch (IOException) { return false; }
    }

    private async Task DescargarVerificandoAsync(FicheroPack fichero, string destino, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        // The ".descargando" suffix is what BarrerDescargasAMedias looks for on the next run.
        string temporal = destino + ".descargando";
        try
        {
            await using (var remoto = await _origen.AbrirObjetoAsync(fichero.Objeto, ct))
            await using (var local = File.Create(temporal))
                await remoto.CopyToAsync(local, ct);

            // The hash is checked on the temporary file, so a bad download never replaces a good
            // file at the destination.
            string real = await Huella.DeFicheroAsync(temporal, ct);
            if (!Huella.Coincide(fichero.Sha256, real))
                throw new InvalidDataException(
                    $"El hash de {fichero.Ruta} no cuadra. Esperado {fichero.Sha256[..12]}…, " +
                    $"obtenido {real[..12]}…. No se instala.");

            File.Move(temporal, destino, overwrite: true);
        }
        finally
        {
            // This runs on a hash mismatch, on cancellation and on network errors, so no temporary
            // file is left behind.
            if (File.Exists(temporal)) File.Delete(temporal);
        }
    }

    /// <summary>
    /// Borra lo que nosotros instalamos y el pack ya no trae, salvo los intocables.
    /// </summary>
    private void BarrerObsoletos(HashSet<string> antes, HashSet<string> ahora,
        List<Regex> intocables)
    {
        foreach (var ruta in antes)
        {
            if (ahora.Contains(ruta) || EsIntocable(ruta, intocables))
                continue;
            string destino = Path.Combine(
                _carpetaJuego, ruta.Replace('/', Path.DirectorySeparatorChar));
            // The stored list comes from disk and is checked again here, so an entry outside the
            // game folder is skipped, not deleted.
            if (!DentroDeCarpetaJuego(destino)) continue;
            if (File.Exists(destino)) File.Delete(destino);
        }
    }

    private static bool EsIntocable(string ruta, List<Regex> patrones)
        => patrones.Any(p => p.IsMatch(ruta));

    /// <summary>Glob del manifiesto a regex. **, * y ? son lo único que entiende.</summary>
    private static Regex ComoRegex(string patron)
    {
        string rx = Regex.Escape(patron)
            .Replace(@"\*\*", ".*")
            .Replace(@"\*", @"[^/]*")
            .Replace(@"\?", ".");
        // The pattern is anchored at both ends, so it must match the whole path, ignoring case.
        return new Regex("^" + rx + "$", RegexOptions.IgnoreCase);
    }

    private sealed record Apunte(long Tamano, long TicksUtc, string? Sha256);
}
