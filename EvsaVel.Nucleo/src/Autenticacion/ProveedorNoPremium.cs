using System.Security.Cryptography;
using System.Text;

namespace EvsaVel.Nucleo.Autenticacion;

/// <summary>Entrar sin cuenta original: una sesión sin conexión para el nick, con el uuid de siempre.</summary>
public sealed class ProveedorNoPremium(string? nick)
{
    public Task<SesionMinecraft> IniciarSesionAsync()
    {
        if (string.IsNullOrWhiteSpace(nick))
            throw new AutenticacionException("Falta el nick con el que quieres entrar.");
        return Task.FromResult(new SesionMinecraft(nick, UuidSinConexion(nick), "0", EsNoPremium: true));
    }

    /// <summary>El uuid que el servidor da a un jugador sin cuenta: UUID v3 de «OfflinePlayer:» + nick.</summary>
    private static string UuidSinConexion(string nick)
    {
        byte[] h = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + nick));
        h[6] = (byte)((h[6] & 0x0F) | 0x30);
        h[8] = (byte)((h[8] & 0x3F) | 0x80);
        return Convert.ToHexStringLower(h);
    }
}
