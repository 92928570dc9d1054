namespace EvsaVel.Nucleo.Autenticacion;

/// <summary>Los servicios de Minecraft todavía no dejan entrar a este launcher (su registro no está aprobado).</summary>
public sealed class PermisoPendienteException(string mensaje) : AutenticacionException(mensaje);
