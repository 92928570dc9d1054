using System.Net.Http.Headers;
using System.Text.Json;
using EvsaVel.Nucleo.Modelo;

namespace EvsaVel.Nucleo.Sincronizacion;

/// <summary>
/// Origen sobre la red: el manifiesto y los objetos. El manifiesto se pide
/// <b>sin caché</b> —<c>Cache-Control: no-cache</c>— para no recibir una
/// versión vieja.
/// </summary>
public sealed class OrigenHttp : IOrigenPack
{
    private readonly HttpClient http;
    private readonly Uri baseUri;

    public OrigenHttp(HttpClient http, Uri baseUri)
    {
        this.http = http;
        this.baseUri = baseUri;
    }

    public string Descripcion => baseUri.Host;

    public async Task<Manifiesto> ManifiestoAsync(string perfil, CancellationToken ct = default)
    {
        var url = new Uri(baseUri, $"manifest-{perfil}.json");
        using var peticion = new HttpRequestMessage(HttpMethod.Get, url);
        // The no-cache request stops intermediate caches from answering with an older manifest
        // after a new one is published.
        peticion.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var respuesta = await http.SendAsync(peticion, ct);
        respuesta.EnsureSuccessStatusCode();
        await using var flujo = await respuesta.Content.ReadAsStreamAsync(ct);
        // A JSON body of "null" deserializes to null and is turned into InvalidDataException;
        // malformed JSON throws JsonException instead.
        return await JsonSerializer.DeserializeAsync<Manifiesto>(flujo, cancellationToken: ct)
            ?? throw new InvalidDataException("El servidor devolvió un manifiesto ilegible.");
    }

    public async Task<Stream?> AbrirObjetoAsync(string objeto, CancellationToken ct = default)
    {
        // Only headers are awaited, so the body is streamed; the caller owns the returned stream
        // and the response behind it.
        var respuesta = await http.GetAsync(new Uri(baseUri, objeto), HttpCompletionOption.ResponseHeadersRead, ct);
        // Any non-success status throws, so this never returns null despite the nullable
        // signature. The response is released first, since no caller will own it.
        try { respuesta.EnsureSuccessStatusCode(); }
        catch (HttpRequestException) { respuesta.Dispose(); throw; }
        return await respuesta.Content.ReadAsStreamAsync(ct);
    }
}
