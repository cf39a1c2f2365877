/*
 * Four components that each read one kind of lookup row through the mContexto they inherit from
 * ComponenteBase. ComponenteMenu and ComponentePadnom find one row by code within an empresa.
 * ComponenteDefsCom finds defscom rows by code, optionally also by system action.
 * ComponenteAccionSistema finds system actions by their AccionPsig. Every constructor passes only
 * the connection string on to the base class.
 */
using SevenDatos;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace SevenAuthComponente
{
    public class ComponenteMenu : ComponenteBase
    {
        #region Constructores

        public ComponenteMenu(string pConnectionString, string pFullClassNameLockMotor, bool pNoWeb) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        /// <summary>
        /// Returns null when the empresa has no menu with that code. Include loads Empresa in the
        /// same query, so the returned row already carries its empresa.
        /// </summary>
        public Menu MenuGet(string pCodigo, long pIdEmpresa)
        {
            return this.mContexto.Menu.Include(m => m.Empresa).FirstOrDefault(m => m.Codigo == pCodigo && m.IdEmpresa == pIdEmpresa);
        }

        #endregion Metodos Publicos
    }

    public class ComponentePadnom : ComponenteBase
    {
        #region Constructores

        public ComponentePadnom(string pConnectionString, string pFullClassNameLockMotor, bool pNoWeb) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        /// <summary>
        /// Works like MenuGet: null when there is no match for the code and empresa pair, and
        /// Empresa is loaded in the same query.
        /// </summary>
        public Padnom PadnomGet(string pCodigo, long pIdEmpresa)
        {
            return this.mContexto.Padnom.Include(p => p.Empresa).FirstOrDefault(p => p.Codigo == pCodigo && p.IdEmpresa == pIdEmpresa);
        }

        #endregion Metodos Publicos
    }

    public class ComponenteDefsCom : ComponenteBase
    {
        #region Constructores

        public ComponenteDefsCom(string pConnectionString, string pFullClassNameLockMotor, bool pNoWeb) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        /// <summary>
        /// First row matching both the action id and the code, or null when there is none.
        /// </summary>
        public Defscom DefsComGet(long pIdAccionSistema, string pCodigo)
        {
            return this.mContexto.Defscom.FirstOrDefault(d => d.IdAccionSistema == pIdAccionSistema && d.Codigo == pCodigo);
        }

        /// <summary>
        /// The query is deferred and runs against mContexto only when the caller enumerates it. It
        /// must therefore be enumerated while that context is still alive. An unknown code yields
        /// an empty sequence.
        /// </summary>
        public IEnumerable<Defscom> DefsComGet(string pCodigo)
        {
            return this.mContexto.Defscom.Where(d => d.Codigo == pCodigo);
        }

        #endregion Metodos Publicos
    }

    public class ComponenteAccionSistema : ComponenteBase
    {
        #region Constructores

        public ComponenteAccionSistema(string pConnectionString, string pFullClassNameLockMotor, bool pNoWeb) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        /// <summary>
        /// Deferred in the same way as DefsComGet(string). An AccionPsig with no rows gives an
        /// empty sequence, not null.
        /// </summary>
        public IEnumerable<AccionSistema> AccionSistemaGetAccionPsig(string pAccionPsig)
        {
            return this.mContexto.AccionSistema.Where(a => a.AccionPsig == pAccionPsig);
        }

        #endregion Metodos Publicos
    }
}
