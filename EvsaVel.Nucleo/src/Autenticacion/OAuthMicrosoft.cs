using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using XboxAuthNet.OAuth;

namespace EvsaVel.Nucleo.Autenticacion;
// Inicio de sesión por el navegador del sistema (authorization code + PKCE) con un punto de vuelta local.
//
// Se abre el navegador en la página de Microsoft y el código que devuelve se canjea por los testigos.
// El punto de vuelta es un TcpListener de usar y tirar en la dirección de bucle local (http://localhost:PUERTO/).
internal static class OAuthMicrosoft
{
    internal static string Autoridad => ServiciosSesion.Direccion("https://login.microsoftonline.com/consumers/oauth2/v2.0/");

    // Tiempo máximo para atender una conexión: una que no completa la petición no se queda colgada.
    private static readonly TimeSpan EsperaPorConexion = TimeSpan.FromSeconds(15);

    private static readonly HttpClient Canjeador = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    public static async Task<MicrosoftOAuthResponse> EntrarPorNavegadorAsync(
        string clientId, string ambitos, Action<Uri> abrirNavegador, TimeSpan espera, CancellationToken ct)
    {
        string verificador = Base64Url(RandomNumberGenerator.GetBytes(32));
        string desafio = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verificador)));
        string estado = Base64Url(RandomNumberGenerator.GetBytes(16));

        string redireccion;
        Dictionary<string, string> vuelta;

        // Un oyente nuevo, con su propio puerto, para cada intento.
        using (OyenteLocal oyente = new())
        {
            redireccion = $"http://localhost:{oyente.Puerto}/";

            NameValueCollection q = HttpUtility.ParseQueryString(string.Empty);
            q["client_id"] = clientId;
            q["response_type"] = "code";
            q["redirect_uri"] = redireccion;
            q["scope"] = ambitos;
            q["response_mode"] = "query";
            q["code_challenge"] = desafio;
            q["code_challenge_method"] = "S256";
            q["state"] = estado;
            q["prompt"] = "select_account";

            abrirNavegador(new Uri($"{Autoridad}authorize?{q}"));

            using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limite.CancelAfter(espera);

            try
            {
                vuelta = await oyente.EsperarVueltaAsync(estado, limite.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new AutenticacionException(
                    "Se ha agotado el tiempo esperando a que termines de entrar en el navegador.\n\n" +
                    "Vuelve a pulsar Entrar cuando estés listo.");
            }
        }

        if (vuelta.TryGetValue("error", out string? error))
        {
            throw new AutenticacionException(error == "access_denied"
                ? "Has cancelado el inicio de sesión en el navegador."
                : $"Microsoft no ha dejado entrar (código «{Limpiar(error)}»). Vuelve a intentarlo.");
        }

        if (!vuelta.TryGetValue("code", out string? codigo) || codigo.Length == 0)
        {
            throw new AutenticacionException(
                "Microsoft ha vuelto sin código de autorización. Vuelve a intentarlo.");
        }

        // El canje va sin secreto de cliente (PKCE): con el verificador y el mismo punto de vuelta.
        using FormUrlEncodedContent canje = new(new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["grant_type"] = "authorization_code",
            ["code"] = codigo,
            ["redirect_uri"] = redireccion,
            ["code_verifier"] = verificador,
            ["scope"] = ambitos
        });

        HttpResponseMessage respuesta;
        string cuerpo;
        try
        {
            respuesta = await Canjeador.PostAsync(
                $"{Autoridad}token", canje, ct);
            cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
        }
        catch (TaskCanceledException tiempoAgotado) when (!ct.IsCancellationRequested)
        {
            throw new AutenticacionException("Microsoft ha tardado demasiado en contestar. Vuelve a intentarlo.", tiempoAgotado);
        }

        using (respuesta)
        {
            try
            {
                return MicrosoftOAuthResponse.FromHttpResponse(cuerpo, (int)respuesta.StatusCode, respuesta.ReasonPhrase ?? string.Empty);
            }
            catch (Exception ex) when (ex is not MicrosoftOAuthException)
            {
                // Una respuesta que no es la de Microsoft (proxy, antivirus) no se puede interpretar.
                throw new AutenticacionException(
                    $"La respuesta de Microsoft no se entiende (HTTP {(int)respuesta.StatusCode}). " +
                    "Si estás en una red de empresa o con un antivirus que inspecciona el tráfico, puede ser eso.", ex);
            }
        }
    }

    private static string Limpiar(string texto)
    {
        string limpio = new(texto.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').Take(60).ToArray());
        return limpio.Length > 0 ? limpio : "desconocido";
    }

    private static string Base64Url(byte[] datos) =>
        Convert.ToBase64String(datos).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// El punto de vuelta: un TcpListener de usar y tirar en la dirección de bucle local, que contesta con una página pequeña.
    /// </summary>
    private sealed class OyenteLocal : IDisposable
    {
        private readonly TcpListener _v4;
        private readonly TcpListener? _v6;

        public int Puerto { get; }

        /// <summary>Abre el oyente en un puerto libre de 127.0.0.1 y, si el equipo tiene IPv6, en el mismo de [::1].</summary>
        public OyenteLocal()
        {
            _v4 = new TcpListener(IPAddress.Loopback, 0);
            _v4.Start();
            Puerto = ((IPEndPoint)_v4.LocalEndpoint).Port;
            if (!Socket.OSSupportsIPv6) return;
            try
            {
                _v6 = new TcpListener(IPAddress.IPv6Loopback, Puerto);
                _v6.Start();
            }
            catch (SocketException)
            {
                _v6 = null;
            }
        }

        /// <summary>Espera a que el navegador vuelva y devuelve los parámetros de la vuelta (un código o un error).</summary>
        public async Task<Dictionary<string, string>> EsperarVueltaAsync(string estadoEsperado, CancellationToken ct)
        {
            TaskCompletionSource<Dictionary<string, string>> buena =
                new(TaskCreationOptions.RunContinuationsAsynchronously);

            using CancellationTokenSource parar = CancellationTokenSource.CreateLinkedTokenSource(ct);
            await using CancellationTokenRegistration registro = parar.Token.Register(() => buena.TrySetCanceled(parar.Token));

            Task aceptando = Task.Run(async () =>
            {
                try
                {
                    TcpListener[] oyentes = _v6 is null ? [_v4] : [_v4, _v6];
                    await Task.WhenAll(oyentes.Select(async o =>
                    {
                        // Cada conexión se atiende aparte, para que una lenta no retenga a las demás.
                        while (!parar.Token.IsCancellationRequested)
                        {
                            AtenderAsync(await o.AcceptTcpClientAsync(parar.Token), estadoEsperado, buena, parar.Token);
                        }
                    }));
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
                {
                    // Parada, o el oyente se ha ido a pique bajo los pies de uno de los bucles que aceptan.
                }
            }, parar.Token);

            try
            {
                return await buena.Task;
            }
            finally
            {
                parar.Cancel();
                try { await aceptando; }
                catch (OperationCanceledException) { }
            }
        }

        // Los fallos de una conexión se quedan en ella: no tumban al oyente.
        private static async Task AtenderAsync(TcpClient cliente, string estadoEsperado,
            TaskCompletionSource<Dictionary<string, string>> buena, CancellationToken ct)
        {
            using TcpClient propio = cliente;
            using CancellationTokenSource limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limite.CancelAfter(EsperaPorConexion);

            try
            {
                await using NetworkStream flujo = propio.GetStream();

                string primera = await LeerPrimeraLineaAsync(flujo, limite.Token);
                string[] partes = primera.Split(' ');
                if (partes.Length < 2 || partes[0] != "GET")
                {
                    await ResponderAsync(flujo, propio, "400 Bad Request", "Petición no reconocida.", limite.Token);
                    return;
                }

                string destino = partes[1];
                int marca = destino.IndexOf('?');
                if (marca < 0)
                {
                    await ResponderAsync(flujo, propio, "404 Not Found", "Nada por aquí.", limite.Token);
                    return;
                }

                NameValueCollection colec = HttpUtility.ParseQueryString(destino[(marca + 1)..]);
                Dictionary<string, string> parametros = new(StringComparer.Ordinal);
                foreach (string? llave in colec.AllKeys)
                {
                    if (llave is not null && colec[llave] is { } valor) parametros[llave] = valor;
                }

                // Sin el estado esperado, una petición suelta a «localhost» podría colar una vuelta falsa.
                if (!parametros.TryGetValue("state", out string? estado)
                    || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(estado), Encoding.UTF8.GetBytes(estadoEsperado)))
                {
                    await ResponderAsync(flujo, propio, "400 Bad Request", "Petición no reconocida.", limite.Token);
                    return;
                }

                bool buenaVuelta = parametros.ContainsKey("code") && !parametros.ContainsKey("error");
                await ResponderAsync(flujo, propio, "200 OK",
                    buenaVuelta
                        ? "Ya has entrado. Puedes cerrar esta pestaña y volver al launcher de EvsaVel."
                        : "No se ha completado el inicio de sesión. Vuelve al launcher y prueba otra vez.", limite.Token);

                buena.TrySetResult(parametros);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                // El navegador ha cerrado la conexión o ha tardado demasiado.
            }
        }

        private static async Task<string> LeerPrimeraLineaAsync(NetworkStream flujo, CancellationToken ct)
        {
            List<byte> bytes = new(512);
            byte[] uno = new byte[1];
            while (bytes.Count < 8192)
            {
                if (await flujo.ReadAsync(uno, ct) == 0 || uno[0] == (byte)'\n') break;
                if (uno[0] != (byte)'\r') bytes.Add(uno[0]);
            }
            return Encoding.Latin1.GetString(bytes.ToArray());
        }

        private static async Task ResponderAsync(NetworkStream flujo, TcpClient cliente, string estado, string texto, CancellationToken ct)
        {
            string pagina = "<!doctype html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>EvsaVel</title>" +
                            "<style>body{font-family:system-ui,sans-serif;background:#0f1520;color:#e6ebf2;display:flex;" +
                            "align-items:center;justify-content:center;height:100vh;margin:0}div{max-width:460px;padding:32px;" +
                            "border:1px solid #2a3547;border-radius:16px;background:#161e2c;text-align:center}h1{font-size:20px;" +
                            "margin:0 0 12px}p{margin:0;color:#aab6c8}</style></head><body><div>" +
                            $"<h1>EvsaVel MC</h1><p>{HttpUtility.HtmlEncode(texto)}</p></div></body></html>";
            byte[] cuerpo = Encoding.UTF8.GetBytes(pagina);
            byte[] cabecera = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {estado}\r\nContent-Type: text/html; charset=utf-8\r\n" +
                $"Content-Length: {cuerpo.Length}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n");

            await flujo.WriteAsync(cabecera, ct);
            await flujo.WriteAsync(cuerpo, ct);
            await flujo.FlushAsync(ct);

            // Cerrar con datos del navegador aún por leer manda un RST que puede cortar la página enviada:
            // se cierra el envío y se drena lo que quede durante un momento.
            try
            {
                cliente.Client.Shutdown(SocketShutdown.Send);
                byte[] resto = new byte[1024];
                using CancellationTokenSource drenar = CancellationTokenSource.CreateLinkedTokenSource(ct);
                drenar.CancelAfter(TimeSpan.FromMilliseconds(500));
                while (await flujo.ReadAsync(resto, drenar.Token) > 0) { }
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _v4.Stop();
            _v6?.Stop();
        }
    }
}
