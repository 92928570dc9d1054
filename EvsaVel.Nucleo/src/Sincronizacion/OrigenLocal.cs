using System.Text.Json;
using EvsaVel.Nucleo.Modelo;

namespace EvsaVel.Nucleo.Sincronizacion;

/// <summary>
/// Origen sobre una carpeta local. Sirve para probar el sincronizador sin red y
/// para despliegues en disco.
/// </summary>
public sealed class OrigenLocal : IOrigenPack
{
    private readonly string carpetaManifiestos;
    private readonly string carpetaObjetos;

    public OrigenLocal(string carpetaManifiestos, string carpetaObjetos)
    {
        this.carpetaManifiestos = carpetaManifiestos;
        this.carpetaObjetos = carpetaObjetos;
    }

    public string Descripcion => "carpeta local";

    public async Task<Manifiesto> ManifiestoAsync(string perfil, CancellationToken ct = default)
    {
        string ruta = Path.Combine(carpetaManifiestos, $"manifest-{perfil}.json");
        await using var flujo = File.OpenRead(ruta);
        return await JsonSerializer.DeserializeAsync<Manifiesto>(flujo, cancellationToken: ct)
            ?? throw new InvalidDataException($"Manifiesto ilegible: {ruta}");
    }

    public Task<Stream?> AbrirObjetoAsync(string objeto, CancellationToken ct = default)
    {
        string rutaAbsoluta = Path.Combine(carpetaObjetos, objeto.Replace('/', Path.DirectorySeparatorChar));
        // Object names that escape the objects folder are reported as missing, the same as a file
        // that is absent.
        if (DentroDe(carpetaObjetos, rutaAbsoluta) && File.Exists(rutaAbsoluta))
            return Task.FromResult<Stream?>(File.OpenRead(rutaAbsoluta));
        throw new FileNotFoundException(
            $"No está el objeto {objeto}. En modo local hay que generar el almacén por hash primero.");
    }

    private static bool DentroDe(string carpeta, string ruta)
    {
        string baseCompleta = Path.GetFullPath(string.IsNullOrEmpty(carpeta) ? "." : carpeta);
        string relativa = Path.GetRelativePath(baseCompleta, Path.GetFullPath(ruta));
        return relativa != ".." && !relativa.StartsWith(".." + Path.DirectorySeparatorChar)
            && !Path.IsPathRooted(relativa);
    }
}
