/*
 * Data shapes for JSON replies from the server bridge: a status reply with a nested player count
 * and name list, per-player statistics, and a top list that wraps those statistics.
 * System.Text.Json maps each property by its snake_case name, and UptimeBonito turns the raw
 * uptime seconds into a short text.
 */
using System.Text.Json.Serialization;

namespace EvsaVel.Nucleo.Servidor;

/// <summary>Respuesta de /estado del puente del servidor.</summary>
public sealed class EstadoServidor
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("en_linea")] public bool EnLinea { get; set; }
    [JsonPropertyName("ping_ms")] public double PingMs { get; set; }
    [JsonPropertyName("uptime_seg")] public long UptimeSeg { get; set; }
    [JsonPropertyName("cpu")] public double Cpu { get; set; }
    [JsonPropertyName("ram_pct")] public double RamPct { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("motd")] public string Motd { get; set; } = "";
    [JsonPropertyName("motd_mc")] public string MotdMc { get; set; } = "";
    [JsonPropertyName("jugadores")] public Jugadores Jugadores { get; set; } = new();
    [JsonPropertyName("mundo")] public string Mundo { get; set; } = "";
    /// <summary>
    /// Nullable, so a reply without this key stays null rather than reading as false.
    /// </summary>
    [JsonPropertyName("solo_premium")] public bool? SoloPremium { get; set; }

    public string UptimeBonito
    {
        get
        {
            // Seconds are dropped and each branch shows only two units, e.g. 90061 s gives "1 d 1
            // h", 3700 s gives "1 h 1 min", and 59 s gives "0 min".
            var t = TimeSpan.FromSeconds(UptimeSeg);
            if (t.TotalDays >= 1) return $"{(int)t.TotalDays} d {t.Hours} h";
            if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes} min";
            return $"{t.Minutes} min";
        }
    }
}

public sealed class Jugadores
{
    [JsonPropertyName("online")] public int Online { get; set; }
    [JsonPropertyName("max")] public int Max { get; set; }
    [JsonPropertyName("lista")] public List<string> Lista { get; set; } = new();
}

/// <summary>
/// Estadisticas de un jugador tal como las devuelve el puente del servidor.
/// </summary>
public sealed class EstadisticasJugador
{
    [JsonPropertyName("nick")] public string Nick { get; set; } = "";
    [JsonPropertyName("rol")] public string Rol { get; set; } = "";
    /// <summary>
    /// Used as-is when the reply omits the colour.
    /// </summary>
    [JsonPropertyName("color")] public string Color { get; set; } = "#FFFFFF";
    [JsonPropertyName("horas")] public double Horas { get; set; }
    [JsonPropertyName("muertes")] public int Muertes { get; set; }
    [JsonPropertyName("asesinatos")] public int Asesinatos { get; set; }
    [JsonPropertyName("km")] public double Km { get; set; }
    [JsonPropertyName("minados")] public int Minados { get; set; }
    [JsonPropertyName("diamantes")] public int Diamantes { get; set; }
    [JsonPropertyName("cofres")] public int Cofres { get; set; }
}

/// <summary>Respuesta de /top: mismo contrato de sobre `{ok, jugadores}` que /estado.</summary>
internal sealed class RespuestaTop
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    /// <summary>
    /// Same "jugadores" key as the status reply but a different shape: here it is a list of
    /// statistics, not the online/max counts object.
    /// </summary>
    [JsonPropertyName("jugadores")] public List<EstadisticasJugador> Jugadores { get; set; } = new();
}
