// Sustituto del cliente de Discord: escucha en su conexión local (discord-ipc-0), contesta al saludo con
// READY y apunta cada actividad que recibe. No habla con Discord ni enseña nada a nadie.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace EvsaVel.Sustitutos;

public sealed class ClienteDiscord : IDisposable
{
    private const int Saludo = 0, Marco = 1, Cierre = 2, Ping = 3, Pong = 4;
    private readonly Socket _oyente = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

    /// <summary>Cada actividad recibida (null cuando se borra), en orden.</summary>
    public List<JsonNode?> Actividades { get; } = new();
    public event Action<JsonNode?>? ActividadRecibida;

    /// <summary>Donde la busca el que se conecta: la carpeta de ejecución del usuario o la temporal.</summary>
    public static string RutaPorDefecto =>
        Path.Combine(new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }.Select(Environment.GetEnvironmentVariable)
            .FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "/tmp", "discord-ipc-0");

    public ClienteDiscord(string ruta)
    {
        // Always takes the -0 name and removes whatever is already there, whereas the Discord app
        // uses the first free name from discord-ipc-0 to discord-ipc-9.
        File.Delete(ruta);
        _oyente.Bind(new UnixDomainSocketEndPoint(ruta));
        _oyente.Listen();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                Socket conexion;
                try { conexion = await _oyente.AcceptAsync(); } catch { return; }
                _ = Task.Run(() => AtenderAsync(conexion));
            }
        });
    }

    private async Task AtenderAsync(Socket conexion)
    {
        using var flujo = new NetworkStream(conexion, ownsSocket: true);
        try
        {
            while (true)
            {
                byte[] cabecera = new byte[8];
                await flujo.ReadExactlyAsync(cabecera);
                int op = BinaryPrimitives.ReadInt32LittleEndian(cabecera), largo = BinaryPrimitives.ReadInt32LittleEndian(cabecera.AsSpan(4));
                byte[] datos = new byte[largo];
                await flujo.ReadExactlyAsync(datos);
                JsonNode? mensaje = JsonNode.Parse(datos);

                switch (op)
                {
                    // The handshake's client id and version are not checked, and READY always
                    // names the same fixed user, whereas Discord checks the client id.
                    case Saludo:
                        await EscribirAsync(flujo, Marco, new JsonObject
                        {
                            ["cmd"] = "DISPATCH", ["evt"] = "READY",
                            ["data"] = new JsonObject
                            {
                                ["v"] = 1,
                                ["config"] = new JsonObject { ["cdn_host"] = "cdn.discordapp.com", ["api_endpoint"] = "//discord.com/api", ["environment"] = "production" },
                                ["user"] = new JsonObject { ["id"] = "1", ["username"] = "sustituto", ["discriminator"] = "0", ["avatar"] = null },
                            },
                        });
                        break;
                    case Ping:
                        await EscribirAsync(flujo, Pong, mensaje);
                        break;
                    case Cierre:
                        return;
                    // Other commands sent on a frame get no reply here; Discord answers each
                    // command and echoes its nonce.
                    case Marco when mensaje is JsonObject orden && (string?)orden["cmd"] == "SET_ACTIVITY":
                        JsonNode? actividad = orden["args"]?["activity"]?.DeepClone();
                        lock (Actividades) Actividades.Add(actividad);
                        Console.WriteLine("Actividad: " + (actividad?.ToJsonString() ?? "(borrada)"));
                        ActividadRecibida?.Invoke(actividad);
                        await EscribirAsync(flujo, Marco, new JsonObject
                        {
                            ["cmd"] = "SET_ACTIVITY", ["evt"] = null, ["nonce"] = orden["nonce"]?.DeepClone(), ["data"] = actividad?.DeepClone(),
                        });
                        break;
                }
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or SocketException) { }
    }

    private static async Task EscribirAsync(Stream flujo, int op, JsonNode? mensaje)
    {
        byte[] datos = Encoding.UTF8.GetBytes(mensaje?.ToJsonString() ?? "{}");
        byte[] cabecera = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(cabecera, op);
        BinaryPrimitives.WriteInt32LittleEndian(cabecera.AsSpan(4), datos.Length);
        await flujo.WriteAsync(cabecera);
        await flujo.WriteAsync(datos);
    }

    public void Dispose() => _oyente.Dispose();
}
