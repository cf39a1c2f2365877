/*
 * Read-only lookup components for installations, parameters and updaters, plus a component that
 * queues an XML message. Most queries use AsNoTracking, so changing the returned entities and
 * saving writes nothing. Methods built on First throw InvalidOperationException when no row
 * matches, while those built on FirstOrDefault return null. EncolarMensaje checks the optional
 * company tag before inserting and reports problems through the error list.
 */
using Microsoft.EntityFrameworkCore;
using SevenDatos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace SevenAuthComponente
{
    public class ComponenteInstalacion : ComponenteBase
    {
        #region Constructores

        public ComponenteInstalacion(string pConnectionString, string pTracerFullClassName, string pFullClassNameLockMotor) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        public List<Tuple<long, string>> InstalacionGetAllTupla()
        {
            // AsEnumerable moves evaluation into memory, so the Tuple constructor runs in C# over
            // rows already ordered by the database.
            return this.mContexto.Instalacion.AsNoTracking().OrderBy(i => i.IdInstalacion).AsEnumerable().Select(i => new Tuple<long, string>(i.IdInstalacion, i.Descripcion)).ToList();
        }

        #endregion Metodos Publicos
    }

    public class ComponenteParametroGlobal : ComponenteBase
    {
        #region Constructores

        public ComponenteParametroGlobal(string pConnectionString, string pTracerFullClassName, string pFullClassNameLockMotor) : base(pConnectionString)
        {
        }

        #endregion Constructores
    }

    public class ComponenteParametroGlobalEmpresaUsuario : ComponenteBase
    {
        #region Constructores

        public ComponenteParametroGlobalEmpresaUsuario(string pConnectionString, string pTracerFullClassName, string pFullClassNameLockMotor) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        public ParametroGlobalEmpresaUsuario ParametroGetPorNombre(long? pIdEmpresa, string pNombreParametro)
        {
            // This query tracks its result. A null pIdEmpresa matches rows with no company,
            // because EF Core compares nullable values with C# null semantics.
            return this.mContexto.ParametroGlobalEmpresaUsuario.Include(p => p.ParametroGlobal).FirstOrDefault(p => p.IdEmpresa == pIdEmpresa && p.ParametroGlobal.Nombre == pNombreParametro);
        }

        #endregion Metodos Publicos
    }

    public class ComponenteActualizador : ComponenteBase
    {
        #region Constructores

        public ComponenteActualizador(string pConnectionString, string pTracerFullClassName, string pFullClassNameLockMotor, bool pNoWeb) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        public bool GetEstadoLogico(long pIdEmpresa, long pIdActualizador)
        {
            // Throws, instead of returning false, when the company/updater pair has no row.
            return this.mContexto.ActualizadorXEmpresa.AsNoTracking().First(a => a.IdEmpresa == pIdEmpresa && a.IdActualizador == pIdActualizador).EstadoLogico;
        }

        public IEnumerable<Actualizador> ActualizadorGetAll()
        {
            // Deferred and untracked: the caller must enumerate it before the component is
            // disposed.
            return this.mContexto.Actualizador.AsNoTracking().OrderBy(a => a.IdActualizador);
        }

        public bool ActualizadorGetBajar(long pIdEmpresaActualizador)
        {
            return this.mContexto.EmpresaActualizador.AsNoTracking().First(e => e.IdEmpresaActualizador == pIdEmpresaActualizador).Bajar;
        }

        public IEnumerable<ActualizadorXEmpresa> ActualizadorGetEmpresas(long pIdActualizador)
        {
            // The included EmpresaActualizador comes loaded with each row, which is ordered by its
            // own id.
            return this.mContexto.ActualizadorXEmpresa.AsNoTracking().Include(a => a.EmpresaActualizador).Where(a => a.IdActualizador == pIdActualizador).OrderBy(a => a.IdActualizadorXEmpresa);
        }

        #endregion Metodos Publicos
    }

    public class ComponenteMensajeGeneradoPsig : ComponenteBase
    {
        #region Constructores

        public ComponenteMensajeGeneradoPsig(string pConnectionString, string pFullClassNameLockMotor) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Metodos Publicos

        /// <summary>
        /// Encola el mensaje generado por PSIG 6, con su empresa (tag IdEmpresa, si viene), usuario, fecha y estado.
        /// </summary>
        public void EncolarMensaje(XmlDocument pXml, List<Tuple<string, Exception>> pListaErrores, long pIdUsuario)
        {
            MensajeGeneradoPsig unMensaje = new MensajeGeneradoPsig();
            // Only the first IdEmpresa element anywhere in the document is read. With no such
            // element, the message is queued with no company.
            XmlNode unNodoEmpresa = pXml.GetElementsByTagName("IdEmpresa").Item(0);
            if (unNodoEmpresa != null)
            {
                // Non-numeric tag text makes long.Parse throw FormatException, which escapes this
                // method instead of landing in pListaErrores.
                long idEmpresa = long.Parse(unNodoEmpresa.InnerText);
                if (!this.mContexto.Empresa.Any(e => e.IdEmpresa == idEmpresa))
                {
                    pListaErrores.Add(new Tuple<string, Exception>("No existe la empresa " + idEmpresa, null));
                    // For an unknown company, the error entry has a null exception and nothing is
                    // inserted.
                    return;
                }
                unMensaje.IdEmpresa = idEmpresa;
            }
            unMensaje.IdUsuario = pIdUsuario;
            unMensaje.Fecha = DateTime.Now;
            unMensaje.Estado = "Pendiente";
            unMensaje.Mensaje = pXml.OuterXml;
            // On failure Insert adds to the same list, so the caller learns the outcome only by
            // checking pListaErrores afterwards.
            this.Insert(unMensaje, pListaErrores, "Encolar mensaje");
        }

        #endregion Metodos Publicos
    }
}
