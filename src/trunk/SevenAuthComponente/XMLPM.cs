/*
 * Reads a Parsys XML file from disk and writes its contents into the system database: the
 * installation, its generic empresa, and the Parametro, Modulo and Actualizador entries. New
 * entries are added, and existing ones are changed only when their value differs. AddXmlPM creates
 * a new installation; UpdateInstalacion reloads one by id. Both then share AplicarEntradas. Writes
 * go through the component objects passed in, while every lookup opens its own short-lived
 * SevenContexto from the encrypted connection string. GetModuloString and GetActualizadoresPM read
 * back data for the installation whose generic empresa matches the id given to the constructor.
 */
using Microsoft.EntityFrameworkCore;
using SevenDatos;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace SevenAuthComponente
{
    /// <summary>
    /// Projection of an ActualizadorParsys row without its ids, as returned by GetActualizadoresPM.
    /// </summary>
    public class ActusPM
    {
        public string Actus { get; set; }
        public long Pasad { get; set; }
    }

    /// <summary>
    /// El archivo Parsys de una instalación: la instalación, su empresa genérica, los parámetros globales, los módulos y los actualizadores.
    /// </summary>
    public class XMLPM
    {
        #region Atributos

        /// <summary>
        /// Encrypted connection string. Each read opens a separate context from it through
        /// SevenContexto.Crear.
        /// </summary>
        private string mConnectionString;
        /// <summary>
        /// Chooses the installation that the two read methods look at, by its IdEmpresaGenerica.
        /// The write methods never use it.
        /// </summary>
        private long mIdEmpresaGenerica;

        #endregion Atributos

        #region Constructores

        /// <summary>
        /// With no id the field is -1, so the read methods then find only installations whose
        /// IdEmpresaGenerica is -1. That is enough for AddXmlPM and UpdateInstalacion.
        /// </summary>
        public XMLPM(string pConnectionString) : this(pConnectionString, -1)
        {
        }

        public XMLPM(string pConnectionString, long? pIdEmpresaGenerica)
        {
            this.mConnectionString = pConnectionString;
            // A null id also becomes -1.
            this.mIdEmpresaGenerica = pIdEmpresaGenerica ?? -1;
        }

        #endregion Constructores

        #region Metodos Publicos

        /// <summary>
        /// The order matters. The installation is saved first and its IdInstalacion is then read
        /// into the generic empresa. That empresa is saved, and its IdEmpresa is written back into
        /// the installation by a second save, so the two rows point at each other. This relies on
        /// Guardar filling the generated keys. AplicarEntradas reads IdEmpresaGenerica.Value, so it
        /// must run only after that second save.
        /// </summary>
        public void AddXmlPM(string pXmlParsys, ComponenteInstalacion pComponenteInstalacion, ComponenteParametroGlobalEmpresaUsuario pComponenteParametroGlobalEmpresaUsuario, ComponenteParametroGlobal pComponenteParametroGlobal, string pPrograma)
        {
            XmlElement unParsys = LeerParsys(pXmlParsys);
            Instalacion unaInstalacion = new Instalacion();
            unaInstalacion.Clave = unParsys.GetAttribute("Clave");
            unaInstalacion.Descripcion = unParsys.GetAttribute("Descripcion");
            unaInstalacion.Version = unParsys.GetAttribute("Version");
            pComponenteInstalacion.Guardar(unaInstalacion, true, "Agregar Instalación");
            Empresa unaEmpresaGenerica = new Empresa();
            unaEmpresaGenerica.Descripcion = unParsys.GetAttribute("EmpresaGenerica");
            unaEmpresaGenerica.IdInstalacion = unaInstalacion.IdInstalacion;
            pComponenteInstalacion.Guardar(unaEmpresaGenerica, true, "Agregar Empresa Genérica");
            unaInstalacion.IdEmpresaGenerica = unaEmpresaGenerica.IdEmpresa;
            pComponenteInstalacion.Guardar(unaInstalacion, false, "Modificar Instalación");
            this.AplicarEntradas(unParsys, unaInstalacion, pComponenteInstalacion, pComponenteParametroGlobalEmpresaUsuario, pComponenteParametroGlobal);
        }

        /// <summary>
        /// First throws InvalidOperationException when no installation has pIdInstalacion. The row
        /// is loaded without tracking and its context is disposed at once, which is why the change
        /// is saved through pComponenteInstalacion. Clave keeps its stored value. If the
        /// installation has no generic empresa, AplicarEntradas throws at IdEmpresaGenerica.Value.
        /// </summary>
        public void UpdateInstalacion(string pXmlParsys, ComponenteInstalacion pComponenteInstalacion, ComponenteParametroGlobalEmpresaUsuario pComponenteParametroGlobalEmpresaUsuario, ComponenteParametroGlobal pComponenteParametroGlobal, string pPrograma, long pIdInstalacion)
        {
            XmlElement unParsys = LeerParsys(pXmlParsys);
            Instalacion unaInstalacion;
            using (SevenContexto unContexto = SevenContexto.Crear(this.mConnectionString))
            {
                unaInstalacion = unContexto.Instalacion.AsNoTracking().First(i => i.IdInstalacion == pIdInstalacion);
            }
            unaInstalacion.Descripcion = unParsys.GetAttribute("Descripcion");
            unaInstalacion.Version = unParsys.GetAttribute("Version");
            pComponenteInstalacion.Guardar(unaInstalacion, false, "Modificar Instalación");
            this.AplicarEntradas(unParsys, unaInstalacion, pComponenteInstalacion, pComponenteParametroGlobalEmpresaUsuario, pComponenteParametroGlobal);
        }

        /// <summary>
        /// Returns (false, null) when no module has that Clave for the selected installation, and
        /// (true, Valor) otherwise. Item1 tells a missing module apart from a module whose Valor is
        /// null.
        /// </summary>
        public Tuple<bool, string> GetModuloString(string pClave)
        {
            using (SevenContexto unContexto = SevenContexto.Crear(this.mConnectionString))
            {
                // The Any subquery keeps only modules of the installation whose generic empresa
                // equals mIdEmpresaGenerica.
                Modulo unModulo = unContexto.Modulo.AsNoTracking().FirstOrDefault(m => m.Clave == pClave && unContexto.Instalacion.Any(i => i.IdInstalacion == m.IdInstalacion && i.IdEmpresaGenerica == this.mIdEmpresaGenerica));
                return new Tuple<bool, string>(unModulo != null, unModulo == null ? null : unModulo.Valor);
            }
        }

        public IEnumerable<ActusPM> GetActualizadoresPM()
        {
            using (SevenContexto unContexto = SevenContexto.Crear(this.mConnectionString))
            {
                // ToList runs the query before the using block disposes the context. A lazy
                // sequence would fail when enumerated later. Rows come ordered by Actus, as the
                // database compares strings.
                return unContexto.ActualizadorParsys.AsNoTracking().Where(a => unContexto.Instalacion.Any(i => i.IdInstalacion == a.IdInstalacion && i.IdEmpresaGenerica == this.mIdEmpresaGenerica)).OrderBy(a => a.Actus).Select(a => new ActusPM() { Actus = a.Actus, Pasad = a.Pasad }).ToList();
            }
        }

        #endregion Metodos Publicos

        #region Metodos Privados

        /// <summary>
        /// pXmlParsys is a file path, not XML text. A missing file throws FileNotFoundException.
        /// The root element is returned whatever its name.
        /// </summary>
        private static XmlElement LeerParsys(string pXmlParsys)
        {
            if (!File.Exists(pXmlParsys))
                throw new FileNotFoundException("No existe el archivo Parsys", pXmlParsys);
            XmlDocument unXml = new XmlDocument();
            // With no resolver, DTDs and external entities referenced by the file are not fetched
            // while loading.
            unXml.XmlResolver = null;
            unXml.Load(pXmlParsys);
            return unXml.DocumentElement;
        }

        /// <summary>
        /// Agrega las entradas nuevas del Parsys y cambia las que ya están.
        /// </summary>
        private void AplicarEntradas(XmlElement pParsys, Instalacion pInstalacion, ComponenteInstalacion pComponenteInstalacion, ComponenteParametroGlobalEmpresaUsuario pComponenteParametroGlobalEmpresaUsuario, ComponenteParametroGlobal pComponenteParametroGlobal)
        {
            // Throws InvalidOperationException when the installation has no generic empresa yet.
            long idEmpresaGenerica = pInstalacion.IdEmpresaGenerica.Value;
            // One context serves every lookup in the three loops. Rows are read without tracking,
            // so any change is saved through the component objects, not through this context.
            using (SevenContexto unContexto = SevenContexto.Crear(this.mConnectionString))
            {
                // GetElementsByTagName searches all descendants in document order, not only direct
                // children, so a Parametro at any depth is applied.
                foreach (XmlElement unNodo in pParsys.GetElementsByTagName("Parametro"))
                {
                    string nombre = unNodo.GetAttribute("Nombre");
                    ParametroGlobal unParametro = unContexto.ParametroGlobal.AsNoTracking().FirstOrDefault(p => p.IdInstalacion == pInstalacion.IdInstalacion && p.Nombre == nombre);
                    if (unParametro == null)
                    {
                        unParametro = new ParametroGlobal() { IdInstalacion = pInstalacion.IdInstalacion, Nombre = nombre };
                        // Guardar must fill IdParametroGlobal, because the value row below is
                        // linked by that id.
                        pComponenteParametroGlobal.Guardar(unParametro, true, "Agregar Parámetro Global");
                    }
                    // Values are read and written only for the generic empresa, and values of
                    // other empresas are left untouched.
                    ParametroGlobalEmpresaUsuario unValor = unContexto.ParametroGlobalEmpresaUsuario.AsNoTracking().FirstOrDefault(p => p.IdParametroGlobal == unParametro.IdParametroGlobal && p.IdEmpresa == idEmpresaGenerica);
                    if (unValor == null)
                    {
                        unValor = new ParametroGlobalEmpresaUsuario() { IdParametroGlobal = unParametro.IdParametroGlobal, IdEmpresa = idEmpresaGenerica, Valor = unNodo.GetAttribute("Valor") };
                        pComponenteParametroGlobalEmpresaUsuario.Guardar(unValor, true, "Agregar valor del Parámetro Global");
                    }
                    else if (unValor.Valor != unNodo.GetAttribute("Valor"))
                    {
                        // Writes only when the value differs. For example, a stored "A" with "A"
                        // in the file causes no save, while "B" in the file causes a save.
                        // Rerunning the same file therefore writes nothing.
                        unValor.Valor = unNodo.GetAttribute("Valor");
                        pComponenteParametroGlobalEmpresaUsuario.Guardar(unValor, false, "Modificar valor del Parámetro Global");
                    }
                }
                // Modules are matched by installation and Clave. As with parameters, a matching
                // module is saved only when its Valor changed.
                foreach (XmlElement unNodo in pParsys.GetElementsByTagName("Modulo"))
                {
                    string clave = unNodo.GetAttribute("Clave");
                    Modulo unModulo = unContexto.Modulo.AsNoTracking().FirstOrDefault(m => m.IdInstalacion == pInstalacion.IdInstalacion && m.Clave == clave);
                    if (unModulo == null)
                    {
                        pComponenteInstalacion.Guardar(new Modulo() { IdInstalacion = pInstalacion.IdInstalacion, Clave = clave, Valor = unNodo.GetAttribute("Valor") }, true, "Agregar Módulo");
                    }
                    else if (unModulo.Valor != unNodo.GetAttribute("Valor"))
                    {
                        unModulo.Valor = unNodo.GetAttribute("Valor");
                        pComponenteInstalacion.Guardar(unModulo, false, "Modificar Módulo");
                    }
                }
                foreach (XmlElement unNodo in pParsys.GetElementsByTagName("Actualizador"))
                {
                    string actus = unNodo.GetAttribute("Actus");
                    // Parsed before the lookup. A missing or non-numeric Pasad throws
                    // FormatException, and a number beyond the range of long throws
                    // OverflowException. Either one stops the remaining entries.
                    long pasad = Convert.ToInt64(unNodo.GetAttribute("Pasad"));
                    ActualizadorParsys unActualizador = unContexto.ActualizadorParsys.AsNoTracking().FirstOrDefault(a => a.IdInstalacion == pInstalacion.IdInstalacion && a.Actus == actus);
                    if (unActualizador == null)
                    {
                        pComponenteInstalacion.Guardar(new ActualizadorParsys() { IdInstalacion = pInstalacion.IdInstalacion, Actus = actus, Pasad = pasad }, true, "Agregar Actualizador");
                    }
                    else if (unActualizador.Pasad != pasad)
                    {
                        // Matched by installation and Actus. Only the Pasad number is compared and
                        // updated.
                        unActualizador.Pasad = pasad;
                        pComponenteInstalacion.Guardar(unActualizador, false, "Modificar Actualizador");
                    }
                }
            }
        }

        #endregion Metodos Privados
    }
}
