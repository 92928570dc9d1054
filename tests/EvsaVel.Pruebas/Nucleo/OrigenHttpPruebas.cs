/*
 * Checks the HTTP source against a loopback server that answers only two paths. The admin manifest
 * must be requested with Cache-Control no-cache and parsed into its pack and loader versions. An
 * object is read back as a stream. Any 404, for a missing object or for the absent user manifest,
 * surfaces as HttpRequestException.
 */
using EvsaVel.Nucleo.Sincronizacion;

namespace EvsaVel.Pruebas.Nucleo;

public sealed class OrigenHttpPruebas
{
    [Fact]
    public async Task PideElManifiestoSinCacheYTraeLosObjetos()
    {
        using var servidor = new ServidorPrueba(p => p.Url!.AbsolutePath switch
        {
            "/pack/manifest-admin.json" => (200, "{\"version_pack\": \"2.1\", \"loader\": {\"tipo\": \"neoforge\", \"version\": \"21.1.1\"}}"),
            "/pack/abc" => (200, "contenido"),
            _ => (404, ""),
        });
        var origen = new OrigenHttp(new HttpClient(), new Uri(servidor.Base, "pack/"));

        var manifiesto = await origen.ManifiestoAsync("admin");
        Assert.Equal("2.1", manifiesto.VersionPack);
        Assert.Equal("21.1.1", manifiesto.Loader.Version);
        // Peticiones[0] is the manifest request, since that is the first call the source makes
        // here.
        Assert.Equal("no-cache", servidor.Peticiones[0].Headers["Cache-Control"]);

        await using (var flujo = await origen.AbrirObjetoAsync("abc"))
            Assert.Equal("contenido", await new StreamReader(flujo!).ReadToEndAsync());

        await Assert.ThrowsAsync<HttpRequestException>(() => origen.AbrirObjetoAsync("falta"));
        await Assert.ThrowsAsync<HttpRequestException>(() => origen.ManifiestoAsync("usuario"));
    }
}
