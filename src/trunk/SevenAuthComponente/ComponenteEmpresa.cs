/*
 * Query components for companies, company roles and sessions, each using the context inherited
 * from ComponenteBase. Single lookups return null when nothing matches. The role list is an
 * unexecuted query ordered by id. ComponenteSesion opens a session for the System user in the
 * company given at construction and saves it through the base class, so a failed save throws.
 */
using Microsoft.EntityFrameworkCore;
using SevenDatos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SevenAuthComponente
{
    public class ComponenteEmpresa : ComponenteBase
    {
        #region Constructores

        public ComponenteEmpresa(string pConnectionString) : base(pConnectionString)
        {
        }

        public ComponenteEmpresa(string pConnectionString, string pTracerFullClassName, string pFullClassNameLockMotor) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        public Empresa EmpresaGet(long pIdEmpresa)
        {
            return this.mContexto.Empresa.Include(e => e.Instalacion).FirstOrDefault(e => e.IdEmpresa == pIdEmpresa);
        }

        public IEnumerable<RolEmpresa> EmpresaGetRoles(long pIdEmpresa)
        {
            // The query runs only when enumerated, so the caller must enumerate it before the
            // component is disposed.
            return this.mContexto.RolEmpresa.Where(r => r.IdEmpresa == pIdEmpresa).OrderBy(r => r.IdRolEmpresa);
        }

        #endregion Metodos Publicos
    }

    public class ComponenteRolEmpresa : ComponenteBase
    {
        #region Constructores

        public ComponenteRolEmpresa(string pConnectionString) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        /// <summary>
        /// Los roles que tienen el dato en alguna de sus acciones.
        /// </summary>
        public List<RolEmpresa> RolEmpresaGetAll(string pDato)
        {
            // Translated into one query. A role qualifies when any of its action rules has any
            // data row whose Valor equals pDato. A role that matches through several actions still
            // appears once, because the filter is applied to RolEmpresa rows.
            return this.mContexto.RolEmpresa.Where(r => this.mContexto.AccionEntidadRolEmpresa.Any(a => a.IdRolEmpresa == r.IdRolEmpresa && a.AccionEntidadRolEmpresaDato.Any(d => d.Valor == pDato))).ToList();
        }

        #endregion Metodos Publicos
    }

    public class ComponenteSesion : ComponenteBase
    {
        #region Atributos

        private long? mIdEmpresa;

        #endregion Atributos

        #region Constructores

        public ComponenteSesion(string pConnectionString, string pFullClassNameLockMotor, long? pIdEmpresa, bool pNoWeb) : base(pConnectionString)
        {
            this.mIdEmpresa = pIdEmpresa;
        }

        #endregion Constructores

        #region Metodos Publicos

        public Sesion SesionGet(long pIdSesion)
        {
            return this.mContexto.Sesion.Include(s => s.Empresa).FirstOrDefault(s => s.IdSesion == pIdSesion);
        }

        /// <summary>
        /// Abre una sesión del usuario System desde la IP dada en la empresa del componente.
        /// </summary>
        public long GetIdSesionParaActualizador(string pIp)
        {
            Sesion unaSesion = new Sesion();
            unaSesion.IdUsuario = ComponenteUsuario.IdUsuarioSystem;
            // A null mIdEmpresa gives a session with no company.
            unaSesion.IdEmpresa = this.mIdEmpresa;
            unaSesion.Ip = pIp;
            unaSesion.Terminal = pIp;
            unaSesion.Programa = "Actualizador";
            unaSesion.FechaInicio = DateTime.Now;
            this.Guardar(unaSesion, true, "Sesión del actualizador");
            // The key is read after the insert, so it carries any value the save assigned.
            return unaSesion.IdSesion;
        }

        #endregion Metodos Publicos
    }
}
