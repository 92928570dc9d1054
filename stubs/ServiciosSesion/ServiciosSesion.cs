// Sustituto de los servicios de inicio de sesión: la página de Microsoft (authorize y token, con PKCE),
// Xbox Live (usuario y XSTS) y los servicios de Minecraft (login_with_xbox y perfil). No es un servidor
// de cuentas: contesta a lo que se le manda con la cuenta de su fichero de datos (cuenta.json).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace EvsaVel.Sustitutos;

public static class ServiciosSesion
{
    public static WebApplication Crear(string url, string ficheroCuenta)
    {
        var app = WebApplication.CreateSlimBuilder().Build();
        app.Urls.Add(url);
        JsonNode Cuenta() => JsonNode.Parse(File.ReadAllText(ficheroCuenta))!;
        var codigos = new ConcurrentDictionary<string, (string Desafio, string Vuelta, string Cliente)>();
        var emitidos = new ConcurrentDictionary<string, string>(); // testigo -> de qué tipo es
        string Emitir(string tipo)
        {
            string t = tipo + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            emitidos[t] = tipo;
            return t;
        }
        bool Valido(string? t, string tipo) => t is not null && emitidos.TryGetValue(t, out var v) && v == tipo;

        // Redirects at once with a code and never shows a sign-in page, unlike the Microsoft
        // endpoint, which asks the user to sign in first.
        app.MapGet("/consumers/oauth2/v2.0/authorize", (HttpRequest r) =>
        {
            string vuelta = r.Query["redirect_uri"]!, estado = r.Query["state"]!;
            if (r.Query["code_challenge_method"] != "S256" || !Uri.TryCreate(vuelta, UriKind.Absolute, out var u) || !u.IsLoopback)
                return Results.BadRequest("redirect_uri de bucle local y PKCE S256, por favor");
            string codigo = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            codigos[codigo] = (r.Query["code_challenge"]!, vuelta, r.Query["client_id"]!);
            return Results.Redirect($"{vuelta}?code={codigo}&state={Uri.EscapeDataString(estado)}");
        });

        app.MapPost("/consumers/oauth2/v2.0/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            bool bueno = f["grant_type"] == "refresh_token"
                ? emitidos.TryRemove(f["refresh_token"].ToString(), out var tipo) && tipo == "rt"
                : codigos.TryRemove(f["code"].ToString(), out var c) && c.Vuelta == f["redirect_uri"] && c.Cliente == f["client_id"]
                  && c.Desafio == Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString())));
            if (!bueno)
                return Json(new { error = "invalid_grant", error_description = "Código, verificador o testigo no válidos." }, 400);
            // The expires_in values are not enforced: Valido only looks tokens up in emitidos, so
            // an issued token stays valid while the process runs, whereas real tokens expire.
            return Json(new { token_type = "Bearer", expires_in = 3600, access_token = Emitir("ms"), refresh_token = Emitir("rt") });
        });

        app.MapPost("/user/authenticate", async (HttpRequest r) =>
        {
            var cuerpo = await JsonNode.ParseAsync(r.Body);
            string? ticket = (string?)cuerpo?["Properties"]?["RpsTicket"];
            if (ticket is null || !Valido(ticket.StartsWith("d=") ? ticket[2..] : ticket, "ms")) return Results.Unauthorized();
            return Json(new { Token = Emitir("xbl"), DisplayClaims = new { xui = new[] { new { uhs = (string)Cuenta()["uhs"]! } } } });
        });

        app.MapPost("/xsts/authorize", async (HttpRequest r) =>
        {
            var cuerpo = await JsonNode.ParseAsync(r.Body);
            if (!Valido((string?)cuerpo?["Properties"]?["UserTokens"]?[0], "xbl")) return Results.Unauthorized();
            if (!(bool)Cuenta()["perfil_xbox"]!)
                return Json(new { XErr = 2148916233, Message = "" }, 401);
            return Json(new { Token = Emitir("xsts"), DisplayClaims = new { xui = new[] { new { uhs = (string)Cuenta()["uhs"]! } } } });
        });

        app.MapPost("/authentication/login_with_xbox", async (HttpRequest r) =>
        {
            string identidad = (string?)(await JsonNode.ParseAsync(r.Body))?["identityToken"] ?? "";
            var cuenta = Cuenta();
            string[] partes = identidad.Replace("XBL3.0 x=", "").Split(';');
            if (partes.Length != 2 || partes[0] != (string)cuenta["uhs"]! || !Valido(partes[1], "xsts")) return Results.Unauthorized();
            if (!(bool)cuenta["app_permitida"]!)
                return Json(new { path = "/authentication/login_with_xbox", errorMessage = "Invalid app registration" }, 403);
            return Json(new { username = (string)cuenta["uuid"]!, access_token = Emitir("mc"), token_type = "Bearer", expires_in = 86400 });
        });

        app.MapGet("/minecraft/profile", (HttpRequest r) =>
        {
            if (!Valido(r.Headers.Authorization.ToString().Replace("Bearer ", ""), "mc")) return Results.Unauthorized();
            var cuenta = Cuenta();
            if (!(bool)cuenta["juego"]!) return Json(new { error = "NOT_FOUND" }, 404);
            // Skins are always an empty list, unlike the real profile, which lists the account's
            // skins.
            return Json(new { id = (string)cuenta["uuid"]!, name = (string)cuenta["nombre"]!, skins = Array.Empty<object>() });
        });

        return app;
    }

    // Los nombres tal como se escriben: Xbox contesta Token y DisplayClaims, Microsoft access_token.
    private static readonly System.Text.Json.JsonSerializerOptions TalCual = new();

    private static IResult Json(object cuerpo, int estado = 200) => Results.Json(cuerpo, TalCual, statusCode: estado);

    private static string Base64Url(byte[] datos) =>
        Convert.ToBase64String(datos).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
