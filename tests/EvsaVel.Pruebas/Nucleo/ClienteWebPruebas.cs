/*
 * Runs the web client against a small test server that answers each request by its path, with 404
 * for any other path. It checks status, top and statistics parsing, and that a server error gives
 * null.
 */
using EvsaVel.Nucleo.Servidor;

namespace EvsaVel.Pruebas.Nucleo;

public sealed class ClienteWebPruebas
{
    [Fact]
    public async Task LeeEstadoTopYEstadisticas()
    {
        using var servidor = new ServidorPrueba(p => p.Url!.AbsolutePath switch
        {
            "/api/estado" => (200, "{\"ok\": true, \"en_linea\": true, \"uptime_seg\": \"90061\", \"cpu\": 12.5," +
                                   " \"jugadores\": {\"online\": 1, \"max\": 20, \"lista\": [\"Ana\"]}, \"solo_premium\": false}"),
            "/api/top" => (200, "{\"ok\": true, \"jugadores\": [{\"nick\": \"Ana\", \"horas\": 12.5, \"diamantes\": 7}, {\"nick\": \"Luis\"}]}"),
            _ => (404, ""),
        });
        var web = new ClienteWeb(new HttpClient(), servidor.Base);

        var estado = await web.EstadoAsync();
        Assert.True(estado!.EnLinea);
        Assert.Equal("1 d 1 h", estado.UptimeBonito);
        Assert.Equal(new[] { "Ana" }, estado.Jugadores.Lista);
        Assert.False(estado.SoloPremium);

        Assert.Equal(2, (await web.TopAsync())!.Count);
        // The statistics can only come from the top list, since it alone has diamantes. "ana"
        // finds Ana whatever the case, and a nick absent from the list gives null.
        Assert.Equal(7, (await web.EstadisticasAsync("ana"))!.Diamantes);
        Assert.Null(await web.EstadisticasAsync("nadie"));
    }

    [Fact]
    public async Task UnErrorDelServidorDaNull()
    {
        // Status 500 makes both calls return null instead of throwing.
        using var servidor = new ServidorPrueba(_ => (500, "{}"));
        var web = new ClienteWeb(new HttpClient(), servidor.Base);
        Assert.Null(await web.EstadoAsync());
        Assert.Null(await web.TopAsync());
    }
}
