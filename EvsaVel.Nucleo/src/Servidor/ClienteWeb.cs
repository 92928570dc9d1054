using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvsaVel.Nucleo.Servidor;

/// <summary>
/// Cliente HTTP para el backend del servidor (endpoints públicos: estado, top, estadísticas).
/// </summary>
public sealed class ClienteWeb(HttpClient http, Uri baseUri)
{
    /// <summary>
    /// Algunas respuestas traen números como cadena;
    /// AllowReadingFromString permite leer ambas formas.
    /// </summary>
    private static readonly JsonSerializerOptions Opciones = new()
    {
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>
    /// Estado del servidor: online, jugadores, TPS y versión.
    /// </summary>
    public async Task<EstadoServidor?> EstadoAsync(CancellationToken ct = default)
        => await PedirAsync<EstadoServidor>("api/estado", ct);

    /// <summary>
    /// Estadísticas públicas de un jugador, o null si no existe.
    /// </summary>
    public async Task<EstadisticasJugador?> EstadisticasAsync(string nick, CancellationToken ct = default)
    {
        List<EstadisticasJugador>? todos = await TopAsync(ct);
        return todos?.FirstOrDefault(j => string.Equals(j.Nick, nick, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ranking de jugadores ordenado por kills.
    /// </summary>
    public async Task<List<EstadisticasJugador>?> TopAsync(CancellationToken ct = default)
        => (await PedirAsync<RespuestaTop>("api/top", ct))?.Jugadores;

    private async Task<T?> PedirAsync<T>(string ruta, CancellationToken ct) where T : class
    {
        try
        {
            using HttpRequestMessage peticion = new(HttpMethod.Get, new Uri(baseUri, ruta));

            peticion.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using HttpResponseMessage respuesta = await http.SendAsync(peticion, ct);
            if (!respuesta.IsSuccessStatusCode)
            {
                return null;
            }

            await using Stream stream = await respuesta.Content.ReadAsStreamAsync(ct);
            return await JsonSerializer.DeserializeAsync<T>(stream, Opciones, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Servidor caído o respuesta inválida: se devuelve null.
            return null;
        }
    }
}
