using System.Collections.Concurrent;
using System.Net.Http;
using Avalonia.Media.Imaging;

namespace EvsaVel.Escritorio;

/// <summary>
/// Cabezas de Minecraft vía mc-heads. Cachea lo <b>obtenido</b> (las que fallan se omiten
/// para reintentar luego); un fallo se traga y devuelve null: un avatar que falta no debe voltear la vista.
/// </summary>
public static class Cabezas
{
    /// <summary>
    /// The 6-second timeout keeps a slow avatar service from holding a view for long; a failed
    /// fetch only loses the image.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };
    /// <summary>El servicio de cabezas: mc-heads, o el que diga <c>EVSAVEL_CABEZAS</c>.</summary>
    private static string Servicio => Environment.GetEnvironmentVariable("EVSAVEL_CABEZAS") is { Length: > 0 } otro
        ? otro : "https://mc-heads.net/";
    private static readonly ConcurrentDictionary<string, Bitmap> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, (Bitmap Piel, bool Estrecha)> Pieles = new(StringComparer.OrdinalIgnoreCase);

    public static Task<Bitmap?> ObtenerAsync(string nick, int lado = 64) => TraerAsync("avatar", nick, lado);

    /// <summary>Cuerpo entero de pie.</summary>
    public static Task<Bitmap?> CuerpoAsync(string nick, int alto = 336) => TraerAsync("body", nick, alto);

    /// <summary>Piel del jugador desde mc-heads, cacheada, junto con si su modelo es de brazo estrecho,
    /// leído del propio fichero. null si no se pudo obtener.</summary>
    public static async Task<(Bitmap Piel, bool Estrecha)?> PielAsync(string nick)
    {
        if (string.IsNullOrWhiteSpace(nick)) return null;
        if (Pieles.TryGetValue(nick, out var hit)) return hit;
        try
        {
            var url = $"{Servicio}skin/{Uri.EscapeDataString(nick)}";
            // The whole download is buffered in memory so Decode gets a complete, seekable stream.
            await using var flujo = new MemoryStream(await Http.GetByteArrayAsync(url));
            var piel = WriteableBitmap.Decode(flujo);
            var par = (piel, EsEstrecha(piel));
            // Two concurrent calls for the same nick may both download; the last write wins and
            // both results are equivalent.
            Pieles[nick] = par;
            return par;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// La piel estrecha (de Alex) deja vacíos los píxeles del brazo que en la normal están ocupados:
    /// si todos los puntos comprobados tienen alfa 0, el modelo es estrecho.
    /// </summary>
    private static bool EsEstrecha(WriteableBitmap piel)
    {
        try
        {
            var tam = piel.PixelSize;
            // The checked points reach y 30, so images under 64x64 are reported as the wide model.
            if (tam.Width < 64 || tam.Height < 64)
                return false;

            using var fb = piel.Lock();
            // Alpha is the fourth byte of each pixel in both accepted formats; any other layout
            // would make the offset below wrong.
            if (fb.Format != Avalonia.Platform.PixelFormat.Bgra8888 && fb.Format != Avalonia.Platform.PixelFormat.Rgba8888)
                return false;

            (int X, int Y)[] campo = { (54, 21), (55, 21), (54, 27), (55, 27), (54, 30) };
            // Example: (54, 21) reads byte 21 * RowBytes + 219, the alpha of that pixel.
            foreach (var (x, y) in campo)
                if (System.Runtime.InteropServices.Marshal.ReadByte(fb.Address, y * fb.RowBytes + x * 4 + 3) != 0)
                    return false;
            return true;
        }
        catch (Exception)
        {
            // A pixel that can't be read counts as the wide model, never as an error.
            return false;
        }
    }

    private static async Task<Bitmap?> TraerAsync(string tipo, string nick, int lado)
    {
        if (string.IsNullOrWhiteSpace(nick)) return null;
        // The type and size are part of the key so a nick's head and body, at each size, are cached apart.
        var clave = $"{tipo}:{nick}:{lado}";
        if (Cache.TryGetValue(clave, out var hit)) return hit;

        Bitmap? cabeza = null;
        try
        {
            var url = $"{Servicio}{tipo}/{Uri.EscapeDataString(nick)}/{lado}";
            await using var flujo = await Http.GetStreamAsync(url);
            using var memoria = new MemoryStream();
            await flujo.CopyToAsync(memoria);
            // Rewind after the copy, or the bitmap would read from the end of the stream.
            memoria.Position = 0;
            cabeza = new Bitmap(memoria);
        }
        catch (Exception)
        {
            cabeza = null;
        }
        // Only successes are cached, so a failed nick is fetched again next time.
        if (cabeza is not null) Cache[clave] = cabeza;
        return cabeza;
    }
}

/// <summary>Una fila del top: puesto, jugador, horas y su color.</summary>
public sealed record FilaTop(string Puesto, string Nick, string Horas, string Color)
{
    public Bitmap? Cabeza { get; set; }
}

/// <summary>Un jugador con su cabeza.</summary>
public sealed record FilaJugador(string Nick)
{
    public Bitmap? Cabeza { get; set; }
}

/// <summary>Una cuenta de la gestión de cuentas, con su color.</summary>
public sealed record FilaCuenta(string Premium, string Nick, string Color)
{
    public Bitmap? Cabeza { get; set; }
}
