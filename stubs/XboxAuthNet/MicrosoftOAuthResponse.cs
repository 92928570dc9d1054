// Sustituto del paquete XboxAuthNet (no lo sirve el registro de paquetes): solo lo que usa
// EvsaVel.Nucleo, leer la respuesta del punto de canje de testigos de Microsoft.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace XboxAuthNet.OAuth;

/// <summary>Respuesta del canje de testigos: acceso, renovación y caducidad.</summary>
public sealed class MicrosoftOAuthResponse
{
    [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }

    /// <summary>Momento en que caduca el testigo de acceso, contado desde que se leyó la respuesta.</summary>
    [JsonIgnore] public DateTimeOffset ExpiresOn { get; private set; }

    /// <summary>
    /// Lee el cuerpo JSON. Una respuesta de error de Microsoft lanza
    /// <see cref="MicrosoftOAuthException"/>; un cuerpo que no es JSON lanza <see cref="JsonException"/>.
    /// </summary>
    public static MicrosoftOAuthResponse FromHttpResponse(string body, int statusCode, string reasonPhrase)
    {
        using JsonDocument documento = JsonDocument.Parse(body);
        JsonElement raiz = documento.RootElement;
        if (raiz.ValueKind != JsonValueKind.Object)
            throw new JsonException("La respuesta no es un objeto JSON.");

        if (raiz.TryGetProperty("error", out JsonElement error) || statusCode is < 200 or > 299)
        {
            string codigo = error.ValueKind == JsonValueKind.String ? error.GetString()! : reasonPhrase;
            string? descripcion = raiz.TryGetProperty("error_description", out JsonElement d) ? d.GetString() : null;
            throw new MicrosoftOAuthException(codigo, descripcion, statusCode);
        }

        MicrosoftOAuthResponse respuesta = raiz.Deserialize<MicrosoftOAuthResponse>()!;
        if (string.IsNullOrEmpty(respuesta.AccessToken))
            throw new JsonException("La respuesta no trae access_token.");
        respuesta.ExpiresOn = DateTimeOffset.UtcNow.AddSeconds(respuesta.ExpiresIn);
        return respuesta;
    }
}
