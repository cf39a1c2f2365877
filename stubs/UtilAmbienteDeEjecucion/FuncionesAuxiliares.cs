// Reemplazo de UtilAmbienteDeEjecucion del ERP PSIG: arma el ambiente de una empresa con su base de datos,
// que se alcanza por los atributos de conexión de la empresa (Servidor, Puerto, BaseDeDatos, Usuario, Clave).
using PsigInterfaces;
using SevenAuthComponente;
using SevenDatos;
using System.Linq;
using UtilesGenerales;

namespace UtilAmbienteDeEjecucion
{
    public class FuncionesAuxiliares
    {
        public AmbienteDeEjecucion GetAmbienteDeEjecucion(string pConnectionStringSistema, string pFullClassNameLockMotor, long pIdSesion, long pIdUsuario, Empresa pEmpresa, string pAplicacion, string pClase, object pContexto, int pNivelLogBD, bool pNoWeb, bool pAuditar, string pPrograma, string pModulo, string pIp)
        {
            string atributos;
            using (ComponenteUsuario unComponenteUsuario = new ComponenteUsuario(pConnectionStringSistema))
            {
                atributos = string.Join(";", unComponenteUsuario.AtributosEmpresa(pEmpresa.IdEmpresa).Select(a => a.Item1 + "=" + a.Item2));
            }
            AmbienteDeEjecucion unAmbiente = new AmbienteDeEjecucion();
            unAmbiente.IdEmpresa = pEmpresa.IdEmpresa;
            unAmbiente.IdUsuario = pIdUsuario;
            unAmbiente.IdSesion = pIdSesion;
            unAmbiente.ConnectionStringEmpresa = UtilesGral.DesencriptarConnectionString(false, string.Empty, string.Empty, true, "TipoMotor=POSTGRES;" + atributos).ConnectionStringDesencriptado;
            return unAmbiente;
        }
    }
}
