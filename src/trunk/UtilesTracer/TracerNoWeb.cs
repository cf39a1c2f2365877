using SevenInterfaces;
using System.Diagnostics;

namespace UtilesTracer
{
    public enum NivelDebug
    {
        Sin_Traza = 0,
        Mensaje = 1
    }

    /// <summary>
    /// Tracer que escribe cada traza en los listeners de System.Diagnostics.Trace.
    /// </summary>
    public class TracerNoWeb : ITracerNoWeb
    {
        public void Trazar(string pMensaje)
        {
            Trace.WriteLine(pMensaje, "Seven");
        }
    }
}
