/*
 * Shared base for the data components. It owns one SevenContexto built from the connection string
 * and saves each entity by setting its entry state and calling SaveChanges. Failures are caught,
 * the entity is detached and the error is added to a caller-supplied list instead of being thrown;
 * only the public Guardar overload turns those errors into an exception. After a successful save,
 * an optional INotificacionEntidad receives a key/value summary built from the change tracker.
 */
using Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using SevenDatos;
using System;
using System.Collections.Generic;
using System.Linq;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;

namespace SevenAuthComponente
{
    /// <summary>
    /// Base de los componentes: el contexto del sistema, el alta, la modificación y la baja con su notificación.
    /// </summary>
    public abstract class ComponenteBase : IDisposable
    {
        #region Atributos

        protected SevenContexto mContexto;

        /// <summary>
        /// When this is null, entities are still saved but no notification is sent.
        /// </summary>
        public INotificacionEntidad Notificacion { get; set; }

        #endregion Atributos

        #region Constructores

        protected ComponenteBase(string pConnectionString)
        {
            this.mContexto = SevenContexto.Crear(pConnectionString);
        }

        #endregion Constructores

        #region Metodos Publicos

        /// <summary>
        /// The notification fires only when the save succeeded. A failed insert leaves an entry in
        /// pListaErrores and calls nothing else.
        /// </summary>
        public void Insert(object pEntidad, List<Tuple<string, Exception>> pListaErrores, string pDescripcion)
        {
            if (this.Guardar(pEntidad, EntityState.Added, pListaErrores, pDescripcion) && this.Notificacion != null)
                this.Notificacion.AfterInsert(this.ArmarModificacion(pEntidad), pEntidad, null, true);
        }

        public void Update(object pEntidad, List<Tuple<string, Exception>> pListaErrores, string pDescripcion)
        {
            if (this.Guardar(pEntidad, EntityState.Modified, pListaErrores, pDescripcion) && this.Notificacion != null)
                this.Notificacion.AfterUpdate(this.ArmarModificacion(pEntidad), pEntidad, null, true);
        }

        public void Delete(object pEntidad, List<Tuple<string, Exception>> pListaErrores, string pDescripcion)
        {
            // For deletes the entity is passed as the previous value and the new value is null,
            // the reverse of insert and update.
            if (this.Guardar(pEntidad, EntityState.Deleted, pListaErrores, pDescripcion) && this.Notificacion != null)
                this.Notificacion.AfterDelete(this.ArmarModificacion(pEntidad), null, pEntidad, true);
        }

        /// <summary>
        /// Da de alta o modifica la entidad y lanza si no se pudo guardar.
        /// </summary>
        public void Guardar(object pEntidad, bool pAlta, string pDescripcion)
        {
            List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
            if (pAlta)
                this.Insert(pEntidad, ListaErrores, pDescripcion);
            else
                this.Update(pEntidad, ListaErrores, pDescripcion);
            // Whether this throws is decided by UtilesGral.ExistenErroresDeValidacion. When it
            // does, the first error's exception becomes the inner exception, and that can be null.
            if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                throw new InvalidOperationException(UtilesGral.GetMensajeValidacion(ListaErrores), ListaErrores[0].Item2);
        }

        public void Detach(object pEntidad)
        {
            this.mContexto.Entry(pEntidad).State = EntityState.Detached;
        }

        public void AbrirConexion()
        {
            this.mContexto.Database.OpenConnection();
        }

        public void CerrarConexion()
        {
            this.mContexto.Database.CloseConnection();
        }

        /// <summary>
        /// Disposing the context ends the component's usefulness: later queries or saves on it
        /// fail.
        /// </summary>
        public void Dispose()
        {
            this.mContexto.Dispose();
        }

        #endregion Metodos Publicos

        #region Metodos Privados

        private bool Guardar(object pEntidad, EntityState pEstado, List<Tuple<string, Exception>> pListaErrores, string pDescripcion)
        {
            try
            {
                // SaveChanges writes every pending change tracked by the context, not only this
                // entity.
                this.mContexto.Entry(pEntidad).State = pEstado;
                this.mContexto.SaveChanges();
                return true;
            }
            catch (Exception ex)
            {
                // Detaching removes the failed entity from the tracker, so the next SaveChanges on
                // this shared context does not try to write it again.
                this.mContexto.Entry(pEntidad).State = EntityState.Detached;
                pListaErrores.Add(new Tuple<string, Exception>(pDescripcion + ": " + ex.GetWholeMessage(), ex));
                return false;
            }
        }

        /// <summary>
        /// Example: an entity with key IdEmpresa 5 and a property Descripcion "A" gives Claves
        /// "IdEmpresa=5" and a Valores string that starts with "Descripcion=A", followed by the
        /// other non-key properties separated by ';'. The summary is built after SaveChanges, so it
        /// shows the values the save left on the entity.
        /// </summary>
        private ModificacionesEntidades ArmarModificacion(object pEntidad)
        {
            EntityEntry unaEntrada = this.mContexto.Entry(pEntidad);
            ModificacionesEntidades unaModificacion = new ModificacionesEntidades();
            unaModificacion.NombreEntidad = unaEntrada.Metadata.ClrType.Name;
            unaModificacion.Claves = string.Join(";", unaEntrada.Properties.Where(p => p.Metadata.IsPrimaryKey()).Select(p => p.Metadata.Name + "=" + p.CurrentValue));
            unaModificacion.Valores = string.Join(";", unaEntrada.Properties.Where(p => !p.Metadata.IsPrimaryKey()).Select(p => p.Metadata.Name + "=" + p.CurrentValue));
            return unaModificacion;
        }

        #endregion Metodos Privados
    }
}
