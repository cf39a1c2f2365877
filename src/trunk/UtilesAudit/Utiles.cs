/*
 * Records an error as one LogError row, opening its own SevenContexto from the encrypted
 * connection string and saving immediately.
 */
using SevenDatos;
using System;
using System.Diagnostics;

namespace UtilesAudit
{
    public static class Utiles
    {
        /// <summary>
        /// Deja una fila en LogError. Corre dentro de los catch, por eso nunca lanza.
        /// </summary>
        public static void AuditarError(string pEntidadBase, string pProceso, string pMensaje, string pMensajeInterno, long? pIdEmpresa, string pConnectionString, string pFullClassNameLockMotor, long pIdSesion, long pIdUsuario, int pNivelLogBD, string pTerminal, string pDescripcionCodigo, string pCodigo, string pClase)
        {
            try
            {
                LogError unLog = new LogError();
                // Local time, stored in a timestamp without time zone column.
                unLog.Fecha = DateTime.Now;
                unLog.EntidadBase = pEntidadBase;
                unLog.Proceso = pProceso;
                unLog.Mensaje = pMensaje;
                unLog.MensajeInterno = pMensajeInterno;
                unLog.IdEmpresa = pIdEmpresa;
                unLog.IdSesion = pIdSesion;
                unLog.IdUsuario = pIdUsuario;
                unLog.Terminal = pTerminal;
                unLog.Codigo = pCodigo;
                unLog.DescripcionCodigo = pDescripcionCodigo;
                unLog.Clase = pClase;
                // Crear can itself throw, for instance for an engine other than POSTGRES, and that
                // exception also ends in the catch below.
                using (SevenContexto unContexto = SevenContexto.Crear(pConnectionString))
                {
                    unContexto.LogError.Add(unLog);
                    unContexto.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a database that cannot be reached, becomes a Trace line
                // under category "Seven" naming pProceso. The caller's own handling then
                // continues.
                Trace.WriteLine("No se pudo auditar el error de " + pProceso + ": " + ex.Message, "Seven");
            }
        }
    }
}
