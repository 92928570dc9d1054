/*
 * Signs a player in with a Microsoft account and turns the result into a Minecraft session.
 * IniciarSesionAsync gets OAuth tokens through the browser, and ReanudarAsync gets them by trading
 * the refresh token stored in the account file. Both paths then pass the tokens to
 * EntrarEnMinecraftAsync. It chains four requests through PedirAsync: the Xbox user token, the
 * XSTS token, the Minecraft access token and the profile. The refresh token is written to the
 * account file only after the profile arrives, and that file is what PuedeReanudar checks.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using XboxAuthNet.OAuth;

namespace EvsaVel.Nucleo.Autenticacion;

/// <summary>
/// Entrar con una cuenta de Microsoft: navegador, Xbox Live, XSTS, los servicios de Minecraft y el
/// perfil. La cuenta (su testigo de renovación) se guarda en la carpeta de datos para reanudar.
/// </summary>
public sealed class ProveedorMicrosoft
{
    // Registro de la aplicación del launcher en Microsoft (cliente público, sin secreto).
    private const string IdCliente = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// offline_access is the scope that makes Microsoft return a refresh token, which ReanudarAsync
    /// relies on.
    /// </summary>
    private const string Ambitos = "XboxLive.signin offline_access";
    private static readonly TimeSpan EsperaNavegador = TimeSpan.FromMinutes(5);
    // Xbox espera los nombres tal cual (Properties, RelyingParty…), no en camelCase.
    private static readonly JsonSerializerOptions NombresTalCual = new();

    private readonly string _ficheroCuenta;
    private readonly HttpClient _http;
    private readonly Action<Uri> _abrirNavegador;

    /// <param name="http">El cliente para Xbox y Minecraft; null, uno propio.</param>
    /// <param name="abrirNavegador">Cómo se abre la página de Microsoft; null, el navegador del sistema.</param>
    public ProveedorMicrosoft(string carpetaDatos, HttpClient? http, Action<Uri>? abrirNavegador)
    {
        _ficheroCuenta = Path.Combine(carpetaDatos, "cuenta-microsoft.json");
        // Without an injected client, this instance creates its own with a 30-second timeout.
        // Every Xbox and Minecraft request goes through _http.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // UseShellExecute = true lets the operating system open the URL with its default handler
        // instead of trying to run it as a program.
        _abrirNavegador = abrirNavegador ??
            (uri => Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true }));
    }

    /// <summary>Hay una cuenta guardada con la que intentar entrar sin navegador.</summary>
    public bool PuedeReanudar => File.Exists(_ficheroCuenta);

    public async Task<SesionMinecraft> IniciarSesionAsync(CancellationToken ct = default)
    {
        MicrosoftOAuthResponse testigos;
        try
        {
            testigos = await OAuthMicrosoft.EntrarPorNavegadorAsync(IdCliente, Ambitos, _abrirNavegador, EsperaNavegador, ct);
        }
        catch (MicrosoftOAuthException error)
        {
            // The OAuth error code is put into the player's message, and the original exception is
            // kept as the inner exception.
            throw new AutenticacionException($"Microsoft no ha dejado entrar ({error.Error}). Vuelve a intentarlo.", error);
        }
        return await EntrarEnMinecraftAsync(testigos, ct);
    }

    /// <summary>Renueva la cuenta guardada; null si no hay ninguna que sirva.</summary>
    public async Task<SesionMinecraft?> ReanudarAsync()
    {
        string? renovacion;
        // A missing file raises FileNotFoundException, which is an IOException. A refresh_token
        // that is not a string makes GetValue throw InvalidOperationException. Both cases return
        // null.
        try { renovacion = JsonNode.Parse(File.ReadAllText(_ficheroCuenta))?["refresh_token"]?.GetValue<string>(); }
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException) { return null; }
        // A file that parses but holds no refresh_token, or an empty one, is treated the same as
        // having no account.
        if (string.IsNullOrEmpty(renovacion)) return null;

        using var peticion = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["client_id"] = IdCliente,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = renovacion,
            ["scope"] = Ambitos,
        });
        using HttpResponseMessage respuesta = await _http.PostAsync(OAuthMicrosoft.Autoridad + "token", peticion);
        MicrosoftOAuthResponse testigos;
        try
        {
            // A MicrosoftOAuthException from reading this reply is taken to mean the stored
            // refresh token was rejected.
            testigos = MicrosoftOAuthResponse.FromHttpResponse(
                await respuesta.Content.ReadAsStringAsync(), (int)respuesta.StatusCode, respuesta.ReasonPhrase ?? "");
        }
        catch (MicrosoftOAuthException)
        {
            // Microsoft ya no acepta ese testigo: la cuenta guardada no sirve.
            CerrarSesion();
            // With the file deleted, PuedeReanudar becomes false, so the next sign-in must go
            // through the browser.
            return null;
        }
        // No cancellation token reaches this path, so a resume cannot be cancelled once the Xbox
        // steps start.
        return await EntrarEnMinecraftAsync(testigos, CancellationToken.None);
    }

    public void CerrarSesion()
    {
        if (File.Exists(_ficheroCuenta)) File.Delete(_ficheroCuenta);
    }

    private async Task<SesionMinecraft> EntrarEnMinecraftAsync(MicrosoftOAuthResponse testigos, CancellationToken ct)
    {
        try
        {
            // The Microsoft access token goes to Xbox as an RPS ticket prefixed with "d=".
            JsonNode xbox = await PedirAsync(ServiciosSesion.Direccion("https://user.auth.xboxlive.com/user/authenticate"), new
            {
                Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = "d=" + testigos.AccessToken },
                RelyingParty = "http://auth.xboxlive.com",
                TokenType = "JWT",
            }, null, ct);

            JsonNode xsts = await PedirAsync(ServiciosSesion.Direccion("https://xsts.auth.xboxlive.com/xsts/authorize"), new
            {
                Properties = new { SandboxId = "RETAIL", UserTokens = new[] { (string)xbox["Token"]! } },
                RelyingParty = "rp://api.minecraftservices.com/",
                TokenType = "JWT",
            }, null, ct);
            // The user hash from the first xui claim is combined with the XSTS token to build the
            // XBL3.0 identity token for Minecraft.
            string uhs = (string)xsts["DisplayClaims"]!["xui"]![0]!["uhs"]!;

            JsonNode minecraft = await PedirAsync(
                ServiciosSesion.Direccion("https://api.minecraftservices.com/authentication/login_with_xbox"),
                new { identityToken = $"XBL3.0 x={uhs};{(string)xsts["Token"]!}" }, null, ct);
            string acceso = (string)minecraft["access_token"]!;

            JsonNode perfil = await PedirAsync(
                ServiciosSesion.Direccion("https://api.minecraftservices.com/minecraft/profile"), null, acceso, ct);

            // If any earlier step throws, this line is skipped and the previously stored account
            // file stays as it was.
            GuardarCuenta(testigos.RefreshToken);
            return new SesionMinecraft((string)perfil["name"]!, (string)perfil["id"]!, acceso, EsNoPremium: false);
        }
        catch (Exception e) when (e is JsonException or NullReferenceException or InvalidOperationException or ArgumentException)
        {
            // Missing or wrongly typed fields in a reply surface as these exception types and all
            // become one player message. An AutenticacionException thrown by PedirAsync is not in
            // the filter, so it passes through unchanged.
            throw new AutenticacionException(
                "Los servicios de Xbox o de Minecraft han contestado algo que no se entiende. Vuelve a intentarlo.", e);
        }
    }

    /// <summary>Un POST con JSON (o un GET si no hay cuerpo); los rechazos conocidos se explican al jugador.</summary>
    private async Task<JsonNode> PedirAsync(string url, object? cuerpo, string? portador, CancellationToken ct)
    {
        // A null body means a GET; in this class only the profile request sends none.
        using var peticion = new HttpRequestMessage(cuerpo is null ? HttpMethod.Get : HttpMethod.Post, url);
        // JsonContent.Create without options would use web defaults (camelCase). NombresTalCual is
        // a plain JsonSerializerOptions, so property names stay as declared: PascalCase for Xbox
        // and identityToken as written.
        if (cuerpo is not null) peticion.Content = JsonContent.Create(cuerpo, options: NombresTalCual);
        peticion.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (portador is not null) peticion.Headers.Authorization = new AuthenticationHeaderValue("Bearer", portador);

        using HttpResponseMessage respuesta = await _http.SendAsync(peticion, ct);
        string texto = await respuesta.Content.ReadAsStringAsync(ct);
        if (respuesta.IsSuccessStatusCode) return JsonNode.Parse(texto)!;

        // Rejections are told apart by URL and status code. For an XSTS 401, one of two messages
        // is chosen depending on whether the body contains a particular error code.
        if (url.Contains("/xsts/") && respuesta.StatusCode == HttpStatusCode.Unauthorized)
            throw new AutenticacionException(texto.Contains("2148916238")
                ? "Es una cuenta de menor: un adulto tiene que añadirla a una familia de Microsoft para que pueda jugar."
                : "Esta cuenta de Microsoft no tiene perfil de Xbox. Entra una vez en xbox.com para crearlo y vuelve a intentarlo.");
        if (url.Contains("login_with_xbox") && respuesta.StatusCode == HttpStatusCode.Forbidden)
            throw new PermisoPendienteException(
                "Minecraft todavía no ha aprobado este launcher para entrar con cuentas de Microsoft. " +
                "Mientras tanto puedes entrar sin cuenta original.");
        if (url.EndsWith("/minecraft/profile") && respuesta.StatusCode == HttpStatusCode.NotFound)
            throw new AutenticacionException("Esta cuenta de Microsoft no tiene Minecraft: Java Edition.");
        // Any other failure falls back to a generic message with the numeric status, for example
        // "HTTP 500".
        throw new AutenticacionException(
            $"Los servicios de Xbox o de Minecraft no han dejado entrar (HTTP {(int)respuesta.StatusCode}). Vuelve a intentarlo.");
    }

    private void GuardarCuenta(string? renovacion)
    {
        // A null or empty refresh token leaves any existing account file untouched.
        if (string.IsNullOrEmpty(renovacion)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_ficheroCuenta)!);
        // The JSON is written to a .tmp file and then moved over the real one, so the account file
        // is replaced in one step instead of being left half-written.
        string temporal = _ficheroCuenta + ".tmp";
        File.WriteAllText(temporal, new JsonObject { ["refresh_token"] = renovacion }.ToJsonString());
        File.Move(temporal, _ficheroCuenta, overwrite: true);
    }
}
