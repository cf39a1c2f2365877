/*
 * Receives after-insert, after-update and after-delete callbacks and passes each to Notificar with
 * an operation label: Alta, Modificacion or Baja. When auditing is requested, it writes one
 * LogEntidad row through a context opened from the Traza connection string. Then, if the trace
 * level is above Sin_Traza, it sends a one-line summary to the tracer. User, company, terminal and
 * process come from the Traza given at construction, not from the modification record.
 */
using Interfaces;
using SevenDatos;
using SevenInterfaces;
using System;
using UtilesTracer;

namespace UtilesLogEntidad
{
    /// <summary>
    /// Notifica los cambios de las entidades: los audita en la tabla LogEntidad y los pasa al tracer según el nivel de la traza.
    /// </summary>
    public class NotificacionEntidadNoWeb : INotificacionEntidad
    {
        #region Atributos

        /// <summary>
        /// Both fields are set once by the constructor. mTracer is used only when mTraza.NivelDebug
        /// is above zero, but mTraza is read on every notification.
        /// </summary>
        private ITracerNoWeb mTracer;
        private Traza mTraza;

        #endregion Atributos

        #region Constructores

        public NotificacionEntidadNoWeb(ITracerNoWeb pTracer, Traza pTraza)
        {
            this.mTracer = pTracer;
            this.mTraza = pTraza;
        }

        #endregion Constructores

        #region Metodos Publicos

        /// <summary>
        /// The new and previous entity objects are not used. Only the flattened modification record
        /// reaches the log and the trace.
        /// </summary>
        public void AfterInsert(ModificacionesEntidades pModificacion, object pEntidadNueva, object pEntidadAnterior, bool pAuditaEnSistema)
        {
            this.Notificar("Alta", pModificacion, pAuditaEnSistema);
        }

        public void AfterUpdate(ModificacionesEntidades pModificacion, object pEntidadNueva, object pEntidadAnterior, bool pAuditaEnSistema)
        {
            this.Notificar("Modificacion", pModificacion, pAuditaEnSistema);
        }

        public void AfterDelete(ModificacionesEntidades pModificacion, object pEntidadNueva, object pEntidadAnterior, bool pAuditaEnSistema)
        {
            this.Notificar("Baja", pModificacion, pAuditaEnSistema);
        }

        #endregion Metodos Publicos

        #region Metodos Privados

        private void Notificar(string pOperacion, ModificacionesEntidades pModificacion, bool pAuditaEnSistema)
        {
            if (pAuditaEnSistema)
            {
                LogEntidad unLog = new LogEntidad();
                unLog.Fecha = DateTime.Now;
                unLog.Operacion = pOperacion;
                unLog.Entidad = pModificacion.NombreEntidad;
                unLog.Claves = pModificacion.Claves;
                unLog.Valores = pModificacion.Valores;
                unLog.Programa = pModificacion.Programa;
                // The user comes from the Traza, so ModificacionesEntidades.IdUsuario is not
                // written to the row.
                unLog.IdUsuario = this.mTraza.IdUsuario;
                unLog.IdEmpresa = this.mTraza.IdEmpresa;
                unLog.Terminal = this.mTraza.Terminal;
                unLog.IdProceso = this.mTraza.IdProceso;
                unLog.Proceso = this.mTraza.Proceso;
                // A new context per call saves just this row. If SaveChanges throws, the exception
                // propagates and the trace step is skipped.
                using (SevenContexto unContexto = SevenContexto.Crear(this.mTraza.ConnectionString))
                {
                    unContexto.LogEntidad.Add(unLog);
                    unContexto.SaveChanges();
                }
            }
            // Example trace line: "Baja Producto [Id=5] Precio=10".
            if (this.mTraza.NivelDebug > (int)NivelDebug.Sin_Traza)
            {
                this.mTracer.Trazar(pOperacion + " " + pModificacion.NombreEntidad + " [" + pModificacion.Claves + "] " + pModificacion.Valores);
            }
        }

        #endregion Metodos Privados
    }
}
