// Reemplazo del manejador de condiciones del ERP PSIG: guarda las condiciones de PSIG 7 en la tabla condicion
// de la base de la empresa. Responde en SCodigo los códigos de CtesRespuestasDadas.
using GenericClases;
using Npgsql;
using Psig6Interop;
using PsigInterfaces;
using PSIGDatos;

namespace PsigManejadores
{
    public class ManejadorCondiciones : IManejadorCondiciones
    {
        private AmbienteDeEjecucion mAmbiente;

        public ManejadorCondiciones(AmbienteDeEjecucion pAmbiente)
        {
            this.mAmbiente = pAmbiente;
        }

        public RetornoNegocio CreateCondicion(long pIdEmpresa, condicion pCondicion)
        {
            return this.Ejecutar("INSERT INTO condicion (idempresa, codigo, descripcion, expresion) VALUES (@idempresa, @codigo, @descripcion, @expresion) ON CONFLICT DO NOTHING", pIdEmpresa, pCondicion.codigo, pCondicion, CtesRespuestasDadas.ErrorExisteDato);
        }

        public RetornoNegocio UpdateCondicion(long pIdEmpresa, condicion pCondicion)
        {
            return this.Ejecutar("UPDATE condicion SET descripcion = @descripcion, expresion = @expresion WHERE idempresa = @idempresa AND codigo = @codigo", pIdEmpresa, pCondicion.codigo, pCondicion, CtesRespuestasDadas.ErrorNOExisteDato);
        }

        public RetornoNegocio DeleteCondicion(long pIdEmpresa, string pCodigo)
        {
            return this.Ejecutar("DELETE FROM condicion WHERE idempresa = @idempresa AND codigo = @codigo", pIdEmpresa, pCodigo, null, CtesRespuestasDadas.ErrorNOExisteDato);
        }

        /// <summary>
        /// Ejecuta la sentencia; si no toca ninguna fila responde el código dado.
        /// </summary>
        private RetornoNegocio Ejecutar(string pSentencia, long pIdEmpresa, string pCodigo, condicion pCondicion, int pCodigoSinFilas)
        {
            RetornoNegocio respuesta = new RetornoNegocio();
            using (NpgsqlConnection unaConexion = new NpgsqlConnection(this.mAmbiente.ConnectionStringEmpresa))
            {
                unaConexion.Open();
                using (NpgsqlCommand unComando = new NpgsqlCommand(pSentencia, unaConexion))
                {
                    unComando.Parameters.AddWithValue("idempresa", pIdEmpresa);
                    unComando.Parameters.AddWithValue("codigo", pCodigo);
                    if (pCondicion != null)
                    {
                        unComando.Parameters.AddWithValue("descripcion", pCondicion.descripcion);
                        unComando.Parameters.AddWithValue("expresion", pCondicion.expresion);
                    }
                    if (unComando.ExecuteNonQuery() == 0)
                        respuesta.SCodigo = pCodigoSinFilas.ToString();
                }
            }
            return respuesta;
        }
    }
}
