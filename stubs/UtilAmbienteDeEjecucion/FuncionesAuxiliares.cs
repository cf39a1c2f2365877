// Reemplazo de UtilAmbienteDeEjecucion del ERP PSIG: arma el ambiente de una empresa con su base de datos,
// que se alcanza por los atributos de conexión de la empresa (Servidor, Puerto, BaseDeDatos, Usuario, Clave).
using PsigInterfaces;
using SevenAuthComponente;
using SevenDatos;
using System.Collections.Generic;
using System.Linq;

namespace UtilAmbienteDeEjecucion
{
    public class FuncionesAuxiliares
    {
        public AmbienteDeEjecucion GetAmbienteDeEjecucion(string pConnectionStringSistema, string pFullClassNameLockMotor, long pIdSesion, long pIdUsuario, Empresa pEmpresa, string pAplicacion, string pClase, object pContexto, int pNivelLogBD, bool pNoWeb, bool pAuditar, string pPrograma, string pModulo, string pIp)
        {
            Dictionary<string, string> atributos;
            using (ComponenteUsuario unComponenteUsuario = new ComponenteUsuario(pConnectionStringSistema))
            {
                atributos = unComponenteUsuario.AtributosEmpresa(pEmpresa.IdEmpresa).ToDictionary(a => a.Item1, a => a.Item2);
            }
            AmbienteDeEjecucion unAmbiente = new AmbienteDeEjecucion();
            unAmbiente.IdEmpresa = pEmpresa.IdEmpresa;
            unAmbiente.IdUsuario = pIdUsuario;
            unAmbiente.IdSesion = pIdSesion;
            unAmbiente.ConnectionStringEmpresa = "Host=" + atributos["Servidor"] + ";Port=" + atributos["Puerto"] + ";Database=" + atributos["BaseDeDatos"] + ";Username=" + atributos["Usuario"] + ";Password=" + atributos["Clave"];
            return unAmbiente;
        }
    }
}
