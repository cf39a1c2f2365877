/*
 * Contract for anything that takes a trace message through Trazar.
 */
namespace SevenInterfaces
{
    public interface ITracerNoWeb
    {
        void Trazar(string pMensaje);
    }
}
