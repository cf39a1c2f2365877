/*
 * Plain data carriers for results returned through the interop layer. Every result derives from
 * Retorno, which holds an error code and a description, and each subclass adds the payload of one
 * kind of call: a single value, lists of id/text pairs, authentication data, permission flags or
 * company listings. They hold no logic. Some collection properties start as empty lists, so
 * callers can add to them at once, while the others stay null until assigned.
 */
using SevenDatos;
using System;
using System.Collections.Generic;

namespace Psig6Interop
{
    public class Retorno
    {
        public int CodigoError { get; set; }
        public string Descripcion { get; set; }
    }

    public class RetornoString : Retorno
    {
        public string Valor { get; set; }
    }

    public class RetornoBool : Retorno
    {
        public bool Valor { get; set; }
    }

    public class RetornoIdUsuario : Retorno
    {
        public long IdUsuario { get; set; }
    }

    public class RetornoIdSesion : Retorno
    {
        public long IdSesion { get; set; }
    }

    public class RetornoTuplaString : Retorno
    {
        public List<Tuple<string, string>> TuplaValores { get; set; }
    }

    public class RetornoTuplaLongStr : Retorno
    {
        public List<Tuple<long, string>> TuplaValores { get; set; }
    }

    public class RetornoTuplaStrLong : Retorno
    {
        public List<Tuple<string, long>> TuplaValores { get; set; }
    }

    public class RetornoAutenticacion : Retorno
    {
        /// <summary>
        /// Codigo is a separate property from the inherited CodigoError; the example program prints
        /// Codigo as the authentication outcome.
        /// </summary>
        public int Codigo { get; set; }
        public bool SeLogueo { get; set; }
        public long IdUsuario { get; set; }
        public string UsuarioPsig { get; set; }
        public string Cultura { get; set; }
        public long IdSesion { get; set; }
        public string IdProceso { get; set; }
        public List<Tuple<long, string>> ListaEmpresas { get; set; }
        public string Rol { get; set; }
        public string Matriz { get; set; }
        public bool CambiarMatriz { get; set; }
    }

    public class RetornoMatrizSystem : Retorno
    {
        public string matriz { get; set; }
    }

    public class RetornoValidarPermiso : Retorno
    {
        public bool EsValido { get; set; }
        public bool ValorDeterminado { get; set; }
        public bool ExpiroSesion { get; set; }
    }

    public class RespuestaLimpiarBuffer : Retorno
    {
        public bool UsuarioActivo { get; set; }
    }

    public class RetornoGetAcciones : Retorno
    {
        public List<Tuple<long, string>> ListaAcciones { get; set; } = new List<Tuple<long, string>>();
    }

    public class RetornoGetRoles : Retorno
    {
        public List<Tuple<long, string>> ListaRoles { get; set; } = new List<Tuple<long, string>>();
    }

    public class RetornoGetPermisos : Retorno
    {
        /// <summary>
        /// Each entry groups the action items of one company role, identified by IdRolEmpresa.
        /// </summary>
        public List<PermisoPsig6> ListaPermisoPsig6 { get; set; } = new List<PermisoPsig6>();
    }

    public class PermisoPsig6
    {
        public long IdRolEmpresa { get; set; }
        public List<PermisoPsig6Item> listaPermisoItem { get; set; } = new List<PermisoPsig6Item>();
    }

    public class PermisoPsig6Item
    {
        public string CodigoAccion { get; set; }
        /// <summary>
        /// A nullable criterion keeps "no value" distinct from true and false.
        /// </summary>
        public bool? Criterio { get; set; }
    }

    public class RetornoGetActualizador : Retorno
    {
        /// <summary>
        /// This list has no initializer, so it stays null until someone assigns it.
        /// </summary>
        public List<Actualizador> ListaActualizadores { get; set; }
    }

    public class RetornoGetActualizadorEmp : Retorno
    {
        public List<EmpresaActualizador> ListaEmpActu { get; set; }
    }

    public class RetornoEmpresasExcel : Retorno
    {
        public long IdUsuario { get; set; }
        /// <summary>
        /// Because the list is initialized, a result with no companies has an empty ListaEmpresas
        /// rather than null.
        /// </summary>
        public List<EmpresaExcel> ListaEmpresas { get; set; } = new List<EmpresaExcel>();
    }

    public class EmpresaExcel
    {
        public long IdEmpresa { get; set; }
        public string Descripcion { get; set; }
        public string AtributosConexion { get; set; }
    }
}
