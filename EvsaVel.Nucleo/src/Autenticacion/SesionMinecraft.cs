namespace EvsaVel.Nucleo.Autenticacion;

/// <summary>Con quién se juega: lo que el juego necesita para arrancar con esa cuenta.</summary>
public sealed record SesionMinecraft(string Nombre, string Uuid, string TokenAcceso, bool EsNoPremium);
