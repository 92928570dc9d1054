using System.Security.Cryptography;

namespace EvsaVel.Nucleo.Sincronizacion;

/// <summary>
/// Huella del contenido: SHA-256 del fichero, en hexadecimal minúscula.
/// </summary>
public static class Huella
{
    /// <summary>
    /// SHA-256 de un fichero, leyéndolo por flujo para no cargarlo entero en
    /// memoria.
    /// </summary>
    public static async Task<string> DeFicheroAsync(string ruta, CancellationToken ct = default)
    {
        // FileShare.Read lets other readers open the file while it is hashed; a 1 MiB buffer keeps
        // large mod files streaming.
        await using var flujo = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1024 * 1024, useAsync: true);
        byte[] hash = await SHA256.HashDataAsync(flujo, ct);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>Comparación tolerante a mayúsculas.</summary>
    public static bool Coincide(string esperado, string obtenido) =>
        string.Equals(esperado, obtenido, StringComparison.OrdinalIgnoreCase);
}
