/*
 * Defines an exception that carries a numeric code with its message. An extension method makes
 * UtilesGral.GetWholeMessage callable as ex.GetWholeMessage() on any exception.
 */
using System;

namespace UtilesGenerales.Excepciones
{
    public class PsigException : Exception
    {
        public int Codigo { get; private set; }

        public PsigException(string pMensaje, int pCodigo) : base(pMensaje)
        {
            this.Codigo = pCodigo;
        }
    }

    public static class ExtensionesExcepcion
    {
        public static string GetWholeMessage(this Exception pExcepcion)
        {
            return UtilesGral.GetWholeMessage(pExcepcion);
        }
    }
}
