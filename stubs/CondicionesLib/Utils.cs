// Reemplazo de CondicionesLib.Utils del ERP PSIG: lee la condición de PSIG 6 (tabla condicion6 de la base de la empresa)
// y la pasa a una condición de PSIG 7.
using Npgsql;
using PsigInterfaces;
using PSIGDatos;
using System.Collections.Generic;

namespace CondicionesLib
{
    public class Utils
    {
        private AmbienteDeEjecucion mAmbiente;

        public Utils(AmbienteDeEjecucion pAmbiente)
        {
            this.mAmbiente = pAmbiente;
        }

        public condicion GetCondicion7FromCondicion6(string pCodigo)
        {
            using (NpgsqlConnection unaConexion = new NpgsqlConnection(this.mAmbiente.ConnectionStringEmpresa))
            {
                unaConexion.Open();
                using (NpgsqlCommand unComando = new NpgsqlCommand("SELECT descripcion, expresion FROM condicion6 WHERE codigo = @codigo", unaConexion))
                {
                    unComando.Parameters.AddWithValue("codigo", pCodigo);
                    using (NpgsqlDataReader unLector = unComando.ExecuteReader())
                    {
                        if (!unLector.Read())
                            throw new KeyNotFoundException("No existe la condición de PSIG 6 " + pCodigo);
                        return new condicion() { codigo = pCodigo, descripcion = unLector.GetString(0), expresion = unLector.GetString(1) };
                    }
                }
            }
        }
    }
}
