/*
 * Three data-access components built on ComponenteBase work through its shared mContexto context
 * on the actions that entities offer and on the criteria a company role holds for each action and
 * for single data values. ComponenteEntidad finds an entity by name, and ComponenteAccionEntidad
 * lists every action. ComponenteAccionEntidadRolEmpresa reads a role's actions for one entity,
 * grants a role every action of chosen entities, saves edited action criteria, and then inserts,
 * updates or deletes the per-value criteria. Every write hands the caller's pListaErrores list and
 * a short description to the base Insert, Update or Delete helper.
 */
using Microsoft.EntityFrameworkCore;
using SevenDatos;
using SevenUtilidades.AuthComponente;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SevenAuthComponente
{
    public class ComponenteEntidad : ComponenteBase
    {
        #region Constructores

        public ComponenteEntidad(string pConnectionString) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        public Entidad EntidadGet(string pNombre)
        {
            // FirstOrDefault gives null when no entity has that name.
            return this.mContexto.Entidad.FirstOrDefault(e => e.Nombre == pNombre);
        }

        #endregion Metodos Publicos
    }

    public class ComponenteAccionEntidad : ComponenteBase
    {
        #region Constructores

        public ComponenteAccionEntidad(string pConnectionString) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        public IEnumerable<AccionEntidad> AccionEntidadGetAll()
        {
            // The ordered query is returned without being run. Each enumeration queries mContexto
            // again, so it has to happen while this component and its context are still alive.
            return this.mContexto.AccionEntidad.OrderBy(a => a.IdAccionEntidad);
        }

        #endregion Metodos Publicos
    }

    /// <summary>
    /// Los criterios de un rol para las acciones de una entidad (AccionEntidadRolEmpresa) y para cada dato (AccionEntidadRolEmpresaDato).
    /// </summary>
    public class ComponenteAccionEntidadRolEmpresa : ComponenteBase
    {
        #region Atributos

        public Usuario Usuario { get; set; }

        #endregion Atributos

        #region Constructores

        public ComponenteAccionEntidadRolEmpresa(string pConnectionString) : base(pConnectionString)
        {
        }

        public ComponenteAccionEntidadRolEmpresa(string pConnectionString, string pFullClassNameLockMotor, bool pNoWeb) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Consultas

        public List<AccionEntidadRolEmpresa> AccionEntidadRolEmpresaGet(long pIdRolEmpresa, long pIdEntidad)
        {
            // Include loads the AccionEntidad navigation, which the filter on IdEntidad also uses,
            // so callers can read it from each row. Only rows of this role whose action belongs to
            // the given entity are kept, ordered by action id.
            // GuardarCambiosEnAccionEntidadRolEmpresa finds edited rows by their entry state in
            // mContexto, so the list passed there should be the one read here by the same
            // instance.
            return this.mContexto.AccionEntidadRolEmpresa.Include(a => a.AccionEntidad).Where(a => a.IdRolEmpresa == pIdRolEmpresa && a.AccionEntidad.IdEntidad == pIdEntidad).OrderBy(a => a.IdAccionEntidad).ToList();
        }

        public bool AccionEntidadRolEmpresaDatoExiste(long pIdAccionEntidadRolEmpresa, string pDato)
        {
            // The lookup is scoped to one action-role row, so the same Valor stored under another
            // row of the role does not count.
            return this.mContexto.AccionEntidadRolEmpresaDato.Any(d => d.IdAccionEntidadRolEmpresa == pIdAccionEntidadRolEmpresa && d.Valor == pDato);
        }

        public AccionEntidadRolEmpresaDato AccionEntidadRolEmpresaDatoGet(long pIdAccionEntidadRolEmpresa, string pDato)
        {
            // Uses the same filter as AccionEntidadRolEmpresaDatoExiste but returns the row, or
            // null. GuardarDato uses it to choose between insert and update, and
            // EliminarDatoEnAccionEntidadRolEmpresa uses it to find the stored row to delete.
            return this.mContexto.AccionEntidadRolEmpresaDato.FirstOrDefault(d => d.IdAccionEntidadRolEmpresa == pIdAccionEntidadRolEmpresa && d.Valor == pDato);
        }

        #endregion Consultas

        #region Cambios

        /// <summary>
        /// Da al rol cada acción de las entidades, con el criterio general.
        /// </summary>
        public void AgregarEntidades(long pIdRolEmpresa, List<long> pEntidadesSeleccionadas, bool? pCriterioGeneral, List<Tuple<string, Exception>> pListaErrores)
        {
            // The actions are read into a list first, so the loop does not keep a query open while
            // the Any checks below run on the same context. An empty id list selects nothing. For
            // example, entities 3 and 5 with two actions each give four actions, and a row is
            // inserted for each one the role does not yet have.
            foreach (AccionEntidad unaAccionEntidad in this.mContexto.AccionEntidad.Where(a => pEntidadesSeleccionadas.Contains(a.IdEntidad)).ToList())
            {
                // Actions the role already has are skipped. Calling again for the same entities
                // adds only actions created since then and leaves existing criteria as they are.
                if (!this.mContexto.AccionEntidadRolEmpresa.Any(a => a.IdRolEmpresa == pIdRolEmpresa && a.IdAccionEntidad == unaAccionEntidad.IdAccionEntidad))
                {
                    AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa = new AccionEntidadRolEmpresa();
                    unaAccionEntidadRolEmpresa.IdRolEmpresa = pIdRolEmpresa;
                    unaAccionEntidadRolEmpresa.IdAccionEntidad = unaAccionEntidad.IdAccionEntidad;
                    // A null pCriterioGeneral is stored as is, so every new row gets no criterion.
                    unaAccionEntidadRolEmpresa.CriterioAuthPositivo = pCriterioGeneral;
                    this.Insert(unaAccionEntidadRolEmpresa, pListaErrores, "Agregar entidad al rol");
                }
            }
        }

        /// <summary>
        /// Each selected value of each action-role row goes to GuardarDato, which inserts it or
        /// overwrites its criterion. Values left out of the lists are not touched.
        /// </summary>
        public void AgregarDatoEnAccionEntidadRolEmpresa(List<AccionEntidadRolEmpresa> pListaAccionEntidadRolEmpresa, List<AccionesSobreDatos> pListaAccionesSobreDatos, List<Tuple<string, Exception>> pListaErrores)
        {
            foreach (AccionesSobreDatos unaAccionSobreDatos in pListaAccionesSobreDatos)
            {
                foreach (DatoSeleccionado unDatoSeleccionado in unaAccionSobreDatos.ListaDatos)
                {
                    this.GuardarDato(unaAccionSobreDatos.IdAccionEntidadRolEmpresa, unDatoSeleccionado, pListaErrores);
                }
            }
        }

        /// <summary>
        /// Guarda los criterios cambiados de las acciones y los de cada dato.
        /// </summary>
        public void GuardarCambiosEnAccionEntidadRolEmpresa(List<AccionEntidadRolEmpresa> pListaAccionEntidadRolEmpresa, List<AccionesSobreDatos> pListaAccionesSobreDatos, List<Tuple<string, Exception>> pListaErrores)
        {
            // An entity that mContexto does not track is seen as Detached and skipped, so only
            // edited tracked rows are updated. ToList fixes the set before any Update runs, so
            // state changes made by Update cannot change which rows the loop visits.
            foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in pListaAccionEntidadRolEmpresa.Where(a => this.mContexto.Entry(a).State == EntityState.Modified).ToList())
            {
                this.Update(unaAccionEntidadRolEmpresa, pListaErrores, "Guardar criterio");
            }
            // Action criteria are written first, then the per-value criteria.
            this.AgregarDatoEnAccionEntidadRolEmpresa(pListaAccionEntidadRolEmpresa, pListaAccionesSobreDatos, pListaErrores);
        }

        public void EliminarDatoEnAccionEntidadRolEmpresa(List<AccionEntidadRolEmpresa> pListaAccionEntidadRolEmpresa, List<Tuple<string, Exception>> pListaErrores)
        {
            foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in pListaAccionEntidadRolEmpresa)
            {
                // ToList copies the navigation collection, so deleting rows cannot change the
                // collection being walked.
                foreach (AccionEntidadRolEmpresaDato unDato in unaAccionEntidadRolEmpresa.AccionEntidadRolEmpresaDato.ToList())
                {
                    // Each value is looked up again in the database by action-role id and Valor.
                    // Values in the collection that were never stored give null and are skipped.
                    AccionEntidadRolEmpresaDato unDatoGuardado = this.AccionEntidadRolEmpresaDatoGet(unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa, unDato.Valor);
                    if (unDatoGuardado != null)
                        this.Delete(unDatoGuardado, pListaErrores, "Eliminar dato");
                }
            }
        }

        /// <summary>
        /// Agrega el dato a la acción del rol, o le cambia el criterio si ya lo tiene.
        /// </summary>
        private void GuardarDato(long pIdAccionEntidadRolEmpresa, DatoSeleccionado pDatoSeleccionado, List<Tuple<string, Exception>> pListaErrores)
        {
            // Example: for value "A" with IsSelected true under row 7, row 7 without "A" gets a
            // new row whose criterion is true, and an existing "A" has its criterion overwritten
            // with true.
            AccionEntidadRolEmpresaDato unDato = this.AccionEntidadRolEmpresaDatoGet(pIdAccionEntidadRolEmpresa, pDatoSeleccionado.Dato);
            if (unDato == null)
            {
                unDato = new AccionEntidadRolEmpresaDato();
                unDato.IdAccionEntidadRolEmpresa = pIdAccionEntidadRolEmpresa;
                unDato.Valor = pDatoSeleccionado.Dato;
                unDato.CriterioAuthPositivo = pDatoSeleccionado.IsSelected;
                this.Insert(unDato, pListaErrores, "Agregar dato");
            }
            else
            {
                unDato.CriterioAuthPositivo = pDatoSeleccionado.IsSelected;
                this.Update(unDato, pListaErrores, "Guardar criterio del dato");
            }
        }

        #endregion Cambios
    }
}
