/*
 * Shows a rich presence through the DiscordRPC library. The constructor ties Encendida to the
 * client's ready, close and connection-failed events and then starts the connection. PonerAsync
 * replaces the whole presence on each call, and DisposeAsync clears it before releasing the
 * client.
 */
using DiscordRPC;

namespace EvsaVel.Nucleo.Presencia;

/// <summary>El «jugando a…» de Discord, con el cliente de Discord que haya abierto en el equipo.</summary>
public sealed class PresenciaDiscord : IAsyncDisposable
{
    private readonly DiscordRpcClient _cliente;
    /// <summary>
    /// Set when the object is built, so the elapsed time counts from construction until a call
    /// passes reiniciar as true.
    /// </summary>
    private Timestamps _desde = Timestamps.Now;

    public PresenciaDiscord(string appId)
    {
        _cliente = new DiscordRpcClient(appId);
        _cliente.OnReady += (_, _) => Encendida = true;
        _cliente.OnClose += (_, _) => Encendida = false;
        _cliente.OnConnectionFailed += (_, _) => Encendida = false;
        _cliente.Initialize();
    }

    /// <summary>Conectada con Discord.</summary>
    public bool Encendida { get; private set; }

    /// <param name="reiniciar">Vuelve a contar el tiempo desde ahora.</param>
    public Task PonerAsync(string titulo, string detalle, string imagenGrande, string? imagenPequena,
        string? textoPequeno, bool reiniciar)
    {
        if (reiniciar) _desde = Timestamps.Now;
        _cliente.SetPresence(new RichPresence
        {
            Details = titulo,
            State = detalle,
            Timestamps = _desde,
            Assets = new Assets { LargeImageKey = imagenGrande, SmallImageKey = imagenPequena, SmallImageText = textoPequeno },
        });
        // The work above is synchronous; the Task only fits async callers.
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        if (_cliente.IsInitialized) _cliente.ClearPresence();
        _cliente.Dispose();
        return ValueTask.CompletedTask;
    }
}
