/*
 * Callback contract run after an entity is inserted, updated or deleted, receiving a change
 * summary, the new and previous entity and an audit flag.
 */
using UtilesLogEntidad;

namespace Interfaces
{
    public interface INotificacionEntidad
    {
        void AfterInsert(ModificacionesEntidades pModificacion, object pEntidadNueva, object pEntidadAnterior, bool pAuditaEnSistema);
        void AfterUpdate(ModificacionesEntidades pModificacion, object pEntidadNueva, object pEntidadAnterior, bool pAuditaEnSistema);
        void AfterDelete(ModificacionesEntidades pModificacion, object pEntidadNueva, object pEntidadAnterior, bool pAuditaEnSistema);
    }
}
