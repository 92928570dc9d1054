// Sustituto del paquete XboxAuthNet (no lo sirve el registro de paquetes): el error que devuelve
// el punto de canje de testigos de Microsoft.
namespace XboxAuthNet.OAuth;

public sealed class MicrosoftOAuthException(string error, string? errorDescription, int statusCode)
    : Exception(errorDescription is null ? error : $"{error}: {errorDescription}")
{
    public string Error { get; } = error;
    public string? ErrorDescription { get; } = errorDescription;
    public int StatusCode { get; } = statusCode;
}
