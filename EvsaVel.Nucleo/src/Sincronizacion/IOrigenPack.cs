using EvsaVel.Nucleo.Modelo;

namespace EvsaVel.Nucleo.Sincronizacion;

/// <summary>De dónde sale el pack: su manifiesto por perfil y los objetos por su nombre en el almacén.</summary>
public interface IOrigenPack
{
    /// <summary>Qué origen es, para enseñarlo al jugador.</summary>
    string Descripcion { get; }

    Task<Manifiesto> ManifiestoAsync(string perfil, CancellationToken ct = default);

    Task<Stream?> AbrirObjetoAsync(string objeto, CancellationToken ct = default);
}
