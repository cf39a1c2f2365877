// Reemplazo de PsigInterfaces del ERP PSIG: el ambiente de ejecución de una empresa y la interfaz del manejador de condiciones.
using GenericClases;
using PSIGDatos;

namespace PsigInterfaces
{
    public class AmbienteDeEjecucion
    {
        public long IdEmpresa { get; set; }
        public long IdUsuario { get; set; }
        public long IdSesion { get; set; }
        public string ConnectionStringEmpresa { get; set; }
    }

    public interface IManejadorCondiciones
    {
        RetornoNegocio CreateCondicion(long pIdEmpresa, condicion pCondicion);
        RetornoNegocio UpdateCondicion(long pIdEmpresa, condicion pCondicion);
        RetornoNegocio DeleteCondicion(long pIdEmpresa, string pCodigo);
    }
}
