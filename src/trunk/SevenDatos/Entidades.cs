/*
 * Entity classes for the system database, one per DbSet of SevenContexto. Each has a long key
 * named Id plus its class name, which the context sets as primary key. Relations are held as plain
 * long or long? id properties. Navigations declared here are wired to those ids in
 * SevenContexto.OnModelCreating, and collection navigations start as empty lists.
 */
using System;
using System.Collections.Generic;

namespace SevenDatos
{
    /// <summary>
    /// IdEmpresaGenerica stays null between the first save of an installation and the save of its
    /// generic empresa, the way XMLPM.AddXmlPM builds them.
    /// </summary>
    public class Instalacion
    {
        public long IdInstalacion { get; set; }
        public string Clave { get; set; }
        public string Descripcion { get; set; }
        public string Version { get; set; }
        public long? IdEmpresaGenerica { get; set; }
    }

    /// <summary>
    /// IdInstalacion is nullable, so the Instalacion relation configured in SevenContexto is
    /// optional.
    /// </summary>
    public class Empresa
    {
        public long IdEmpresa { get; set; }
        public string Descripcion { get; set; }
        public long? IdInstalacion { get; set; }
        public virtual Instalacion Instalacion { get; set; }
    }

    /// <summary>
    /// Name and value pair attached to an empresa. IdEmpresa is a plain column with no navigation
    /// or configured relation.
    /// </summary>
    public class AtributoEmpresa
    {
        public long IdAtributoEmpresa { get; set; }
        public long IdEmpresa { get; set; }
        public string Nombre { get; set; }
        public string Valor { get; set; }
    }

    public class Usuario
    {
        public long IdUsuario { get; set; }
        public string UsuarioPsig { get; set; }
        public string Password { get; set; }
        public string Cultura { get; set; }
        public string UltimaMatriz { get; set; }
    }

    /// <summary>
    /// Role defined within one empresa. EmpresaUsuario and AccionEntidadRolEmpresa refer to it by
    /// IdRolEmpresa.
    /// </summary>
    public class RolEmpresa
    {
        public long IdRolEmpresa { get; set; }
        public long IdEmpresa { get; set; }
        public string NombreRol { get; set; }
    }

    /// <summary>
    /// Links a user to an empresa with a role. Empresa and RolEmpresa are wired to IdEmpresa and
    /// IdRolEmpresa, while IdUsuario is a plain column.
    /// </summary>
    public class EmpresaUsuario
    {
        public long IdEmpresaUsuario { get; set; }
        public long IdEmpresa { get; set; }
        public long IdUsuario { get; set; }
        public long IdRolEmpresa { get; set; }
        public bool Principal { get; set; }
        public string Autoexec { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual RolEmpresa RolEmpresa { get; set; }
    }

    /// <summary>
    /// IdEmpresa is nullable, so a session can be stored without an empresa. Its three dates are
    /// stored as timestamp without time zone, and the last two may be null.
    /// </summary>
    public class Sesion
    {
        public long IdSesion { get; set; }
        public long IdUsuario { get; set; }
        public long? IdEmpresa { get; set; }
        public string Terminal { get; set; }
        public string TerminalPsig { get; set; }
        public string SistemaOperativo { get; set; }
        public string Programa { get; set; }
        public string IdProceso { get; set; }
        public string Ip { get; set; }
        public DateTime FechaInicio { get; set; }
        public DateTime? FechaUltimaAccion { get; set; }
        public DateTime? FechaFin { get; set; }
        public virtual Empresa Empresa { get; set; }
    }

    public class Entidad
    {
        public long IdEntidad { get; set; }
        public string Nombre { get; set; }
        public string Programa { get; set; }
    }

    /// <summary>
    /// Action name for one Entidad, reached through the Entidad navigation on IdEntidad.
    /// </summary>
    public class AccionEntidad
    {
        public long IdAccionEntidad { get; set; }
        public long IdEntidad { get; set; }
        public string Accion { get; set; }
        public virtual Entidad Entidad { get; set; }
    }

    /// <summary>
    /// Grants an AccionEntidad to a RolEmpresa. CriterioAuthPositivo is bool?, so it can also be
    /// left unset.
    /// </summary>
    public class AccionEntidadRolEmpresa
    {
        public long IdAccionEntidadRolEmpresa { get; set; }
        public long IdAccionEntidad { get; set; }
        public long IdRolEmpresa { get; set; }
        public bool? CriterioAuthPositivo { get; set; }
        public virtual AccionEntidad AccionEntidad { get; set; }
        /// <summary>
        /// Child rows linked by IdAccionEntidadRolEmpresa. The list is empty until loaded or
        /// filled.
        /// </summary>
        public virtual ICollection<AccionEntidadRolEmpresaDato> AccionEntidadRolEmpresaDato { get; set; } = new List<AccionEntidadRolEmpresaDato>();
    }

    /// <summary>
    /// Value-level row under one grant, with its own nullable criterion.
    /// </summary>
    public class AccionEntidadRolEmpresaDato
    {
        public long IdAccionEntidadRolEmpresaDato { get; set; }
        public long IdAccionEntidadRolEmpresa { get; set; }
        public string Valor { get; set; }
        public bool? CriterioAuthPositivo { get; set; }
    }

    /// <summary>
    /// A menu is found by Codigo within an empresa, as ComponenteMenu.MenuGet does.
    /// </summary>
    public class Menu
    {
        public long IdMenu { get; set; }
        public long IdEmpresa { get; set; }
        public string Codigo { get; set; }
        public string Descripcion { get; set; }
        public int VersionFila { get; set; }
        public virtual Empresa Empresa { get; set; }
    }

    /// <summary>
    /// Looked up by Codigo and IdEmpresa in the same way as Menu.
    /// </summary>
    public class Padnom
    {
        public long IdPadnom { get; set; }
        public long IdEmpresa { get; set; }
        public string Codigo { get; set; }
        public int VersionFila { get; set; }
        public virtual Empresa Empresa { get; set; }
    }

    /// <summary>
    /// ComponenteAccionSistema selects these rows by AccionPsig.
    /// </summary>
    public class AccionSistema
    {
        public long IdAccionSistema { get; set; }
        public string AccionPsig { get; set; }
        public string EntidadBase { get; set; }
        public string Descripcion { get; set; }
        public string FuncionesEjecutar { get; set; }
    }

    /// <summary>
    /// IdAccionSistema is a plain column without a navigation. ComponenteDefsCom filters on it
    /// together with Codigo.
    /// </summary>
    public class Defscom
    {
        public long IdDefscom { get; set; }
        public long IdAccionSistema { get; set; }
        public string Codigo { get; set; }
        public string Descripcion { get; set; }
        public string EntidadBase { get; set; }
    }

    /// <summary>
    /// Parameter name per installation. Its values live in ParametroGlobalEmpresaUsuario.
    /// </summary>
    public class ParametroGlobal
    {
        public long IdParametroGlobal { get; set; }
        public long IdInstalacion { get; set; }
        public string Nombre { get; set; }
    }

    /// <summary>
    /// Value of one parameter for one empresa. XMLPM writes the value for the generic empresa.
    /// </summary>
    public class ParametroGlobalEmpresaUsuario
    {
        public long IdParametroGlobalEmpresaUsuario { get; set; }
        public long IdParametroGlobal { get; set; }
        public long IdEmpresa { get; set; }
        public string Valor { get; set; }
        public virtual ParametroGlobal ParametroGlobal { get; set; }
    }

    /// <summary>
    /// Clave and Valor pair per installation, written by XMLPM from the Parsys and read back by
    /// GetModuloString.
    /// </summary>
    public class Modulo
    {
        public long IdModulo { get; set; }
        public long IdInstalacion { get; set; }
        public string Clave { get; set; }
        public string Valor { get; set; }
    }

    /// <summary>
    /// Actus and Pasad pair per installation, taken from the Actualizador entries of the Parsys.
    /// </summary>
    public class ActualizadorParsys
    {
        public long IdActualizadorParsys { get; set; }
        public long IdInstalacion { get; set; }
        public string Actus { get; set; }
        public long Pasad { get; set; }
    }

    public class Actualizador
    {
        public long IdActualizador { get; set; }
        public string Nombre { get; set; }
    }

    /// <summary>
    /// Links an Actualizador to an empresa. Its EmpresaActualizador rows are wired by
    /// IdActualizadorXEmpresa.
    /// </summary>
    public class ActualizadorXEmpresa
    {
        public long IdActualizadorXEmpresa { get; set; }
        public long IdActualizador { get; set; }
        public long IdEmpresa { get; set; }
        public bool EstadoLogico { get; set; }
        public virtual ICollection<EmpresaActualizador> EmpresaActualizador { get; set; } = new List<EmpresaActualizador>();
    }

    public class EmpresaActualizador
    {
        public long IdEmpresaActualizador { get; set; }
        public long IdActualizadorXEmpresa { get; set; }
        public string Version { get; set; }
        public bool Bajar { get; set; }
    }

    /// <summary>
    /// IdEmpresa is nullable, so a message may have no empresa.
    /// </summary>
    public class MensajeGeneradoPsig
    {
        public long IdMensajeGeneradoPsig { get; set; }
        public long? IdEmpresa { get; set; }
        public long IdUsuario { get; set; }
        public DateTime Fecha { get; set; }
        public string Estado { get; set; }
        public string Mensaje { get; set; }
    }

    /// <summary>
    /// Claves and Valores are single strings, not structured columns.
    /// </summary>
    public class LogEntidad
    {
        public long IdLogEntidad { get; set; }
        public DateTime Fecha { get; set; }
        public string Operacion { get; set; }
        public string Entidad { get; set; }
        public string Claves { get; set; }
        public string Valores { get; set; }
        public string Programa { get; set; }
        public long IdUsuario { get; set; }
        public long? IdEmpresa { get; set; }
        public string Terminal { get; set; }
        public string IdProceso { get; set; }
        public string Proceso { get; set; }
    }

    /// <summary>
    /// Row written by UtilesAudit.Utiles.AuditarError. Fecha holds DateTime.Now, local time.
    /// </summary>
    public class LogError
    {
        public long IdLogError { get; set; }
        public DateTime Fecha { get; set; }
        public string EntidadBase { get; set; }
        public string Proceso { get; set; }
        public string Mensaje { get; set; }
        public string MensajeInterno { get; set; }
        public long? IdEmpresa { get; set; }
        public long IdSesion { get; set; }
        public long IdUsuario { get; set; }
        public string Terminal { get; set; }
        public string Codigo { get; set; }
        public string DescripcionCodigo { get; set; }
        public string Clase { get; set; }
    }
}
