namespace EvsaVel.Nucleo.Autenticacion;

/// <summary>Un inicio de sesión que no ha salido, con el motivo ya explicado para el jugador.</summary>
public class AutenticacionException : Exception
{
    public AutenticacionException(string mensaje) : base(mensaje) { }

    public AutenticacionException(string mensaje, Exception causa) : base(mensaje, causa) { }
}
