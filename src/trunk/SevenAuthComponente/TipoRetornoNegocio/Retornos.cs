/*
 * Result carriers returned by the authentication layer: the login outcome, a permission check, and
 * the empresas listed for Excel.
 */
using System;
using System.Collections.Generic;

namespace SevenAuthComponente.TipoRetornoNegocio
{
    public class RetornoAutenticacion
    {
        public int Codigo { get; set; }
        public string Mensaje { get; set; }
        public bool SeLogueo { get; set; }
        public long IdUsuario { get; set; }
        public string UsuarioPsig { get; set; }
        public string Cultura { get; set; }
        public long IdSesion { get; set; }
        public string IdProceso { get; set; }
        /// <summary>
        /// Starts as an empty list, so a failed login can still be iterated without a null check.
        /// </summary>
        public List<Tuple<long, string>> ListaEmpresas { get; set; } = new List<Tuple<long, string>>();
        public string Rol { get; set; }
        public string Matriz { get; set; }
        public bool CambiarMatriz { get; set; }
    }

    public class RetornoValidarPermiso
    {
        public bool EsValido { get; set; }
        public bool ValorDeterminado { get; set; }
        public bool ExpiroSesion { get; set; }
    }

    public class RetornoEmpresasExcel
    {
        public long IdUsuario { get; set; }
        /// <summary>
        /// Also starts empty, so a user without empresas gives an empty list, not null.
        /// </summary>
        public List<EmpresaExcel> ListaEmpresas { get; set; } = new List<EmpresaExcel>();
    }

    /// <summary>
    /// One empresa row of RetornoEmpresasExcel. AtributosConexion is carried as an opaque string.
    /// </summary>
    public class EmpresaExcel
    {
        public long IdEmpresa { get; set; }
        public string Descripcion { get; set; }
        public string AtributosConexion { get; set; }
    }
}
