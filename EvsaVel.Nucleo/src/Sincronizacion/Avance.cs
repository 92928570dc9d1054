namespace EvsaVel.Nucleo.Sincronizacion;

/// <summary>
/// Avance de una sincronización: un texto corto para la interfaz y cuántas partes
/// llevamos de cuántas, para que ésta pueda dibujar una barra. <see cref="Total"/>
/// en cero quiere decir que todavía no se sabe cuánto queda por delante.
/// </summary>
public sealed record Avance(string Texto, int Hechos, int Total)
{
    /// <summary>Fracción ya completada, entre 0 y 1; cero si aún no se conoce el total.</summary>
    public double Fraccion => Total > 0 ? (double)Hechos / Total : 0;
}
