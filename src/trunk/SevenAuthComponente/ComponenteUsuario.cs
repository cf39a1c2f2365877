/*
 * Handles users for the permission system: lookups by login name or id, salted PBKDF2 password
 * hashing and checking, authentication that opens or reuses a session, session bookkeeping,
 * permission checks and the permission matrix text, and company listings. Autenticar and
 * LimpiarBufferPermisos set the current user and session and empty the permission cache;
 * UsuarioValidarPermisoDato relies on that stored session, so one of them must run first.
 * Permission answers are cached per instance, but whether the session has ended is read again on
 * every check. The System user skips role rules and is granted everything.
 */
using Microsoft.EntityFrameworkCore;
using Psig6Interop;
using SevenAuthComponente.TipoRetornoNegocio;
using SevenDatos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UtilesGenerales;

namespace SevenAuthComponente
{
    public class ComponenteUsuario : ComponenteBase
    {
        #region Atributos

        /// <summary>
        /// ValidarPermiso and ArmarMatriz grant every permission to this id, and SoyUsuarioSystem
        /// compares against it.
        /// </summary>
        public const long IdUsuarioSystem = 1;
        /// <summary>
        /// VerificarPassword reuses this constant instead of reading a count from the stored value,
        /// so changing it makes every existing hash fail to verify.
        /// </summary>
        private const int IteracionesPassword = 10000;
        /// <summary>
        /// Stays -1 until Autenticar, LimpiarBufferPermisos or GetEmpresasDeUsuarioExcel sets it.
        /// ArmarEmpresasExcel copies it into its result.
        /// </summary>
        private long mIdUsuario = -1;
        private long mIdSesion = -1;
        /// <summary>
        /// Keys have the form "user|company|action id|data". The cache lives as long as the
        /// instance and is emptied by Autenticar and LimpiarBufferPermisos.
        /// </summary>
        private Dictionary<string, RetornoValidarPermiso> mBufferPermisos = new Dictionary<string, RetornoValidarPermiso>();

        #endregion Atributos

        #region Constructores

        public ComponenteUsuario(string pConnectionString) : base(pConnectionString)
        {
        }

        public ComponenteUsuario(string pConnectionString, string pFullClassNameLockMotor, bool pNoWeb) : base(pConnectionString)
        {
        }

        #endregion Constructores

        #region Usuario

        public bool CheckConnnection()
        {
            return this.mContexto.Database.CanConnect();
        }

        public static bool SoyUsuarioSystem(Usuario pUsuario)
        {
            return pUsuario.IdUsuario == IdUsuarioSystem;
        }

        public bool UsuarioExiste(string pUsuarioPsig)
        {
            return this.mContexto.Usuario.Any(u => u.UsuarioPsig == pUsuarioPsig);
        }

        public Usuario UsuarioGet(string pUsuarioPsig)
        {
            return this.mContexto.Usuario.FirstOrDefault(u => u.UsuarioPsig == pUsuarioPsig);
        }

        public Usuario UsuarioGet(long pIdUsuario)
        {
            return this.mContexto.Usuario.FirstOrDefault(u => u.IdUsuario == pIdUsuario);
        }

        public long UsuarioObtenerId(string pUsuarioPsig)
        {
            Usuario unUsuario = this.UsuarioGet(pUsuarioPsig);
            if (unUsuario == null)
                throw new KeyNotFoundException("No existe el usuario " + pUsuarioPsig);
            return unUsuario.IdUsuario;
        }

        public string UsuarioObtenerUsuarioPsig(long pIdUsuario)
        {
            Usuario unUsuario = this.UsuarioGet(pIdUsuario);
            if (unUsuario == null)
                throw new KeyNotFoundException("No existe el usuario " + pIdUsuario);
            return unUsuario.UsuarioPsig;
        }

        public bool UsuarioChangePassword(string pUsuarioPsig, string pNewPassword, string pOldPassword, List<Tuple<string, Exception>> pListaErrores, bool pValidarPasswordAnterior)
        {
            Usuario unUsuario = this.UsuarioGet(pUsuarioPsig);
            // An unknown user and a wrong old password get the same message, so the result does
            // not reveal which one happened.
            if (unUsuario == null || (pValidarPasswordAnterior && !VerificarPassword(pOldPassword, unUsuario.Password)))
            {
                pListaErrores.Add(new Tuple<string, Exception>(MsjErrorPermisos.UsuarioPasswordIncorrecto, null));
                return false;
            }
            if (string.IsNullOrEmpty(pNewPassword))
            {
                pListaErrores.Add(new Tuple<string, Exception>("La nueva contraseña no puede ser vacía", null));
                return false;
            }
            // Each new password gets a fresh random salt.
            unUsuario.Password = HashPassword(pNewPassword);
            this.Update(unUsuario, pListaErrores, "Cambiar contraseña");
            // Success means the list is empty, so errors the caller added before this call also
            // make it return false.
            return pListaErrores.Count == 0;
        }

        public static string HashPassword(string pPassword)
        {
            // Stored format is base64(16-byte salt) + "$" + base64(32-byte PBKDF2-SHA256 hash).
            // Example: the 16 salt bytes become 24 characters and the 32 hash bytes become 44, so
            // every stored value is 24 + 1 + 44 = 69 characters long.
            byte[] unaSal = RandomNumberGenerator.GetBytes(16);
            byte[] unHash = Rfc2898DeriveBytes.Pbkdf2(pPassword, unaSal, IteracionesPassword, HashAlgorithmName.SHA256, 32);
            return Convert.ToBase64String(unaSal) + "$" + Convert.ToBase64String(unHash);
        }

        private static bool VerificarPassword(string pPassword, string pPasswordGuardada)
        {
            // A null or empty stored value, a null password or a stored value without '$' returns
            // false before any hashing.
            if (string.IsNullOrEmpty(pPasswordGuardada) || pPassword == null || !pPasswordGuardada.Contains('$'))
                return false;
            // Base64 never contains '$', so the first part is the salt and the second is the hash.
            // Malformed base64 in either part makes FromBase64String throw FormatException.
            string[] partes = pPasswordGuardada.Split('$');
            byte[] unHash = Rfc2898DeriveBytes.Pbkdf2(pPassword, Convert.FromBase64String(partes[0]), IteracionesPassword, HashAlgorithmName.SHA256, 32);
            // FixedTimeEquals takes the same time no matter where the bytes first differ, and it
            // returns false when the lengths differ.
            return CryptographicOperations.FixedTimeEquals(unHash, Convert.FromBase64String(partes[1]));
        }

        #endregion Usuario

        #region Autenticacion y Sesion

        public RetornoAutenticacion Autenticar(string pUsuario, string pPassword, string pTerminal, string pSistemaOperativo, string pIdProcesoPsig, string pPrograma, long? pIdSesion, string pIdProceso)
        {
            RetornoAutenticacion respuesta = new RetornoAutenticacion();
            respuesta.IdProceso = pIdProceso;
            Usuario unUsuario = this.UsuarioGet(pUsuario);
            // Both failures return Codigo 1 without opening a session or changing the stored user,
            // session or cache.
            if (unUsuario == null || !VerificarPassword(pPassword, unUsuario.Password))
            {
                respuesta.Codigo = 1;
                respuesta.Mensaje = MsjErrorPermisos.UsuarioPasswordIncorrecto;
                return respuesta;
            }
            // Looked up once and reused for the session's company and for the returned role name.
            EmpresaUsuario unaEmpresaUsuario = this.GetEmpresaUsuarioDelRol(unUsuario.IdUsuario);
            // When a session id is given, it is returned as is and no new session row is written.
            if (pIdSesion.HasValue)
            {
                respuesta.IdSesion = pIdSesion.Value;
            }
            else
            {
                Sesion unaSesion = new Sesion();
                unaSesion.IdUsuario = unUsuario.IdUsuario;
                unaSesion.IdEmpresa = unaEmpresaUsuario == null ? null : unaEmpresaUsuario.IdEmpresa;
                unaSesion.Terminal = pTerminal;
                unaSesion.TerminalPsig = pTerminal;
                unaSesion.SistemaOperativo = pSistemaOperativo;
                unaSesion.Programa = pPrograma;
                unaSesion.IdProceso = pIdProceso;
                unaSesion.FechaInicio = DateTime.Now;
                // The public Guardar throws when the save fails, so a session that cannot be
                // stored aborts authentication.
                this.Guardar(unaSesion, true, "Iniciar sesión");
                respuesta.IdSesion = unaSesion.IdSesion;
            }
            respuesta.Codigo = 0;
            respuesta.Mensaje = CtesRespuestasDadas.GetDescription(0);
            respuesta.SeLogueo = true;
            respuesta.IdUsuario = unUsuario.IdUsuario;
            respuesta.UsuarioPsig = unUsuario.UsuarioPsig;
            respuesta.Cultura = unUsuario.Cultura;
            respuesta.ListaEmpresas = this.EmpresasDelUsuario(unUsuario.IdUsuario);
            // Both queries in GetEmpresaUsuarioDelRol include RolEmpresa, so NombreRol is loaded
            // here.
            respuesta.Rol = unaEmpresaUsuario == null ? null : unaEmpresaUsuario.RolEmpresa.NombreRol;
            respuesta.Matriz = this.ArmarMatriz(unUsuario, pPrograma);
            // The new matrix is compared with the one stored on the user. The user row is written
            // only when they differ, so repeat logins with unchanged permissions do not write to
            // it.
            respuesta.CambiarMatriz = respuesta.Matriz != unUsuario.UltimaMatriz;
            if (respuesta.CambiarMatriz)
            {
                unUsuario.UltimaMatriz = respuesta.Matriz;
                this.Guardar(unUsuario, false, "Guardar matriz");
            }
            // These fields are set only after every save has succeeded; UsuarioValidarPermisoDato
            // later checks this session.
            this.mIdUsuario = unUsuario.IdUsuario;
            this.mIdSesion = respuesta.IdSesion;
            this.mBufferPermisos.Clear();
            return respuesta;
        }

        public string GetIdProceso()
        {
            return UtilesGral.GetFechaStringConFormato();
        }

        public string DameMatrizSystem(string pPrograma)
        {
            // Because this is the System user, every line of the matrix ends in S.
            return this.ArmarMatriz(this.UsuarioGet(IdUsuarioSystem), pPrograma);
        }

        public void UsuarioRealizaAccion(int pIdUsuario, long pIdSesion)
        {
            // First throws InvalidOperationException when the session does not exist or belongs to
            // another user.
            Sesion unaSesion = this.mContexto.Sesion.First(s => s.IdSesion == pIdSesion && s.IdUsuario == pIdUsuario);
            // Reload refreshes the tracked entity from the database, so stale values held by this
            // long-lived context are not written back with the new date.
            this.mContexto.Entry(unaSesion).Reload();
            unaSesion.FechaUltimaAccion = DateTime.Now;
            this.Guardar(unaSesion, false, "Registrar acción");
        }

        public void Desloguear(int pIdUsuario, long pIdSesion, string pPrograma)
        {
            Sesion unaSesion = this.mContexto.Sesion.First(s => s.IdSesion == pIdSesion && s.IdUsuario == pIdUsuario);
            this.mContexto.Entry(unaSesion).Reload();
            unaSesion.FechaFin = DateTime.Now;
            this.Guardar(unaSesion, false, "Terminar sesión de " + pPrograma);
        }

        public bool LimpiarBufferPermisos(int pIdUsuario, long pIdSesion)
        {
            this.mBufferPermisos.Clear();
            this.mIdUsuario = pIdUsuario;
            this.mIdSesion = pIdSesion;
            // Returns true while the session exists and has no FechaFin.
            return !this.SesionTerminada(pIdSesion);
        }

        #endregion Autenticacion y Sesion

        #region Permisos

        public RetornoValidarPermiso UsuarioValidarPermisoAccionSistema(long pIdUsuario, long pIdEmpresa, string pControlador, string pAccion, long pIdSesion)
        {
            // When no action matches, the null action makes ValidarPermiso return an invalid,
            // undetermined answer, except for System.
            AccionEntidad unaAccion = this.mContexto.AccionEntidad.AsNoTracking().FirstOrDefault(a => a.Entidad.Nombre == pControlador && a.Accion == pAccion);
            return this.ValidarPermiso(pIdUsuario, pIdEmpresa, unaAccion, null, pIdSesion);
        }

        public RetornoValidarPermiso UsuarioValidarPermisoDato(long pIdUsuario, long pIdEmpresa, string pEntidad, int pIndice, string pDato)
        {
            // pIndice counts from 1. Example: 1 takes the entity's lowest-id action and 3 skips
            // two actions. An index past the last action gives null.
            AccionEntidad unaAccion = this.mContexto.AccionEntidad.AsNoTracking().Where(a => a.Entidad.Nombre == pEntidad).OrderBy(a => a.IdAccionEntidad).Skip(pIndice - 1).FirstOrDefault();
            // Uses the session stored by Autenticar or LimpiarBufferPermisos instead of one passed
            // in.
            return this.ValidarPermiso(pIdUsuario, pIdEmpresa, unaAccion, pDato, this.mIdSesion);
        }

        /// <summary>
        /// El criterio del dato gana; si no hay, el de la acción; si ninguno dice, no es válido y no está determinado.
        /// </summary>
        private RetornoValidarPermiso ValidarPermiso(long pIdUsuario, long pIdEmpresa, AccionEntidad pAccion, string pDato, long pIdSesion)
        {
            // Example: user 7, company 3, action 12 and data "X" give "7|3|12|X". With no action
            // and a null pDato the key is "7|3||", because null concatenates as an empty string.
            string unaClave = pIdUsuario + "|" + pIdEmpresa + "|" + (pAccion == null ? "" : pAccion.IdAccionEntidad.ToString()) + "|" + pDato;
            RetornoValidarPermiso unPermiso;
            if (!this.mBufferPermisos.TryGetValue(unaClave, out unPermiso))
            {
                bool? criterio = null;
                if (pIdUsuario == IdUsuarioSystem)
                {
                    // System is granted without querying any role.
                    criterio = true;
                }
                else if (pAccion != null)
                {
                    // Joins the user's role in this company with that role's rule for this action,
                    // and loads the rule's data rows with it.
                    AccionEntidadRolEmpresa unaAccionRol = (from eu in this.mContexto.EmpresaUsuario
                                                            join aer in this.mContexto.AccionEntidadRolEmpresa on eu.IdRolEmpresa equals aer.IdRolEmpresa
                                                            where eu.IdUsuario == pIdUsuario && eu.IdEmpresa == pIdEmpresa && aer.IdAccionEntidad == pAccion.IdAccionEntidad
                                                            select aer).Include(aer => aer.AccionEntidadRolEmpresaDato).AsNoTracking().FirstOrDefault();
                    if (unaAccionRol != null)
                    {
                        AccionEntidadRolEmpresaDato unDato = unaAccionRol.AccionEntidadRolEmpresaDato.FirstOrDefault(d => d.Valor == pDato);
                        // A matching data row's criterion takes precedence. When no data row
                        // matches, or its criterion is null, the action rule's own criterion is
                        // used.
                        criterio = (unDato == null ? null : unDato.CriterioAuthPositivo) ?? unaAccionRol.CriterioAuthPositivo;
                    }
                }
                unPermiso = new RetornoValidarPermiso();
                // null gives EsValido false and ValorDeterminado false; false gives false and
                // true; true gives true and true.
                unPermiso.EsValido = criterio == true;
                unPermiso.ValorDeterminado = criterio.HasValue;
                this.mBufferPermisos[unaClave] = unPermiso;
            }
            // Returning a new object keeps callers from altering the cached entry. ExpiroSesion is
            // computed on each call and is not cached.
            RetornoValidarPermiso respuesta = new RetornoValidarPermiso();
            respuesta.EsValido = unPermiso.EsValido;
            respuesta.ValorDeterminado = unPermiso.ValorDeterminado;
            respuesta.ExpiroSesion = this.SesionTerminada(pIdSesion);
            return respuesta;
        }

        /// <summary>
        /// La matriz: una línea Entidad|Accion|Criterio por acción de entidad del programa (S permitido, N denegado, vacío según el dato).
        /// </summary>
        private string ArmarMatriz(Usuario pUsuario, string pPrograma)
        {
            bool esSystem = SoyUsuarioSystem(pUsuario);
            // With no company link the role id is -1, and only rules stored under that id would be
            // applied.
            EmpresaUsuario unaEmpresaUsuario = esSystem ? null : this.GetEmpresaUsuarioDelRol(pUsuario.IdUsuario);
            long idRolEmpresa = unaEmpresaUsuario == null ? -1 : unaEmpresaUsuario.IdRolEmpresa;
            // ToDictionary throws ArgumentException if the role has two rules for the same action.
            Dictionary<long, bool?> criterios = this.mContexto.AccionEntidadRolEmpresa.AsNoTracking().Where(a => a.IdRolEmpresa == idRolEmpresa).ToDictionary(a => a.IdAccionEntidad, a => a.CriterioAuthPositivo);
            List<string> lineas = new List<string>();
            // Actions of entities with no Programa apply to every program. Ordering by entity name
            // and then action id makes the same permissions always produce the same text, which
            // keeps CambiarMatriz false for them.
            foreach (AccionEntidad unaAccion in this.mContexto.AccionEntidad.AsNoTracking().Include(a => a.Entidad).Where(a => a.Entidad.Programa == null || a.Entidad.Programa == pPrograma).OrderBy(a => a.Entidad.Nombre).ThenBy(a => a.IdAccionEntidad))
            {
                bool? criterio = esSystem ? true : criterios.GetValueOrDefault(unaAccion.IdAccionEntidad);
                // Example: entity Cliente, action Alta with criterion true gives "Cliente|Alta|S";
                // with no rule for that action, it gives "Cliente|Alta|".
                lineas.Add(unaAccion.Entidad.Nombre + "|" + unaAccion.Accion + "|" + (criterio == true ? "S" : criterio == false ? "N" : ""));
            }
            return string.Join("\n", lineas);
        }

        private bool SesionTerminada(long pIdSesion)
        {
            Sesion unaSesion = this.mContexto.Sesion.AsNoTracking().FirstOrDefault(s => s.IdSesion == pIdSesion);
            // A session that cannot be found counts as ended.
            return unaSesion == null || unaSesion.FechaFin != null;
        }

        #endregion Permisos

        #region Empresas

        public EmpresaUsuario UsuarioGetEmpresaUsuarioPrincipal(long pIdUsuario)
        {
            // Returns null when the user has no principal company; GetEmpresaUsuarioDelRol then
            // falls back to another company.
            return this.mContexto.EmpresaUsuario.Include(eu => eu.Empresa).Include(eu => eu.RolEmpresa).FirstOrDefault(eu => eu.IdUsuario == pIdUsuario && eu.Principal);
        }

        public IQueryable<Empresa> UsuarioGetEmpresas(long pIdUsuario)
        {
            // Returns an unexecuted, tracked query ordered by company id, which callers can refine
            // further.
            return this.mContexto.EmpresaUsuario.Where(eu => eu.IdUsuario == pIdUsuario).OrderBy(eu => eu.IdEmpresa).Select(eu => eu.Empresa);
        }

        public List<Tuple<long, string>> EmpresasDelUsuario(long pIdUsuario)
        {
            return this.UsuarioGetEmpresas(pIdUsuario).AsNoTracking().AsEnumerable().Select(e => new Tuple<long, string>(e.IdEmpresa, e.Descripcion)).ToList();
        }

        public string GetAutoexec(long pIdEmpresa, long pIdUsuario)
        {
            // First throws when the user is not linked to that company.
            return this.mContexto.EmpresaUsuario.AsNoTracking().First(eu => eu.IdEmpresa == pIdEmpresa && eu.IdUsuario == pIdUsuario).Autoexec;
        }

        public List<Tuple<string, string>> AtributosEmpresa(long pIdEmpresa)
        {
            return this.mContexto.AtributoEmpresa.AsNoTracking().Where(a => a.IdEmpresa == pIdEmpresa).OrderBy(a => a.Nombre).AsEnumerable().Select(a => new Tuple<string, string>(a.Nombre, a.Valor)).ToList();
        }

        public string GetValorAtributo(long pIdEmpresa, string pNombreAtributo)
        {
            AtributoEmpresa unAtributo = this.mContexto.AtributoEmpresa.AsNoTracking().FirstOrDefault(a => a.IdEmpresa == pIdEmpresa && a.Nombre == pNombreAtributo);
            if (unAtributo == null)
                throw new KeyNotFoundException("La empresa " + pIdEmpresa + " no tiene el atributo " + pNombreAtributo);
            return unAtributo.Valor;
        }

        /// <summary>
        /// Con pUsuarioObtenerDatos, el usuario pedido; si no, los usuarios que le siguen en orden.
        /// </summary>
        public List<Tuple<long, string>> LecturaSecuencialPnetUtil(string pUsuarioPSIG, bool pUsuarioObtenerDatos)
        {
            string unUsuarioPsig = pUsuarioPSIG ?? string.Empty;
            // A null name becomes an empty string. Example: "m" with pUsuarioObtenerDatos false
            // returns the users whose names sort after "m", with the comparison done in SQL under
            // the database's string ordering.
            IQueryable<Usuario> usuarios = pUsuarioObtenerDatos ? this.mContexto.Usuario.Where(u => u.UsuarioPsig == unUsuarioPsig) : this.mContexto.Usuario.Where(u => string.Compare(u.UsuarioPsig, unUsuarioPsig) > 0);
            return usuarios.AsNoTracking().OrderBy(u => u.UsuarioPsig).AsEnumerable().Select(u => new Tuple<long, string>(u.IdUsuario, u.UsuarioPsig)).ToList();
        }

        public RetornoEmpresasExcel GetEmpresasDeUsuarioExcel(string pUsuario)
        {
            // Throws KeyNotFoundException for an unknown login. Otherwise it sets mIdUsuario,
            // which ArmarEmpresasExcel copies into the result.
            this.mIdUsuario = this.UsuarioObtenerId(pUsuario);
            return this.ArmarEmpresasExcel(this.UsuarioGetEmpresas(this.mIdUsuario).AsNoTracking());
        }

        public RetornoEmpresasExcel GetEmpresasAtributosConexion()
        {
            // Lists every company. The result's IdUsuario is whatever mIdUsuario currently holds,
            // or -1 if no user was set on this instance.
            return this.ArmarEmpresasExcel(this.mContexto.Empresa.AsNoTracking().OrderBy(e => e.IdEmpresa));
        }

        private RetornoEmpresasExcel ArmarEmpresasExcel(IEnumerable<Empresa> pEmpresas)
        {
            RetornoEmpresasExcel respuesta = new RetornoEmpresasExcel();
            respuesta.IdUsuario = this.mIdUsuario;
            // ToList finishes reading the companies first, because each iteration runs its own
            // attribute query on the same context.
            foreach (Empresa unaEmpresa in pEmpresas.ToList())
            {
                EmpresaExcel unaEmpresaExcel = new EmpresaExcel();
                unaEmpresaExcel.IdEmpresa = unaEmpresa.IdEmpresa;
                unaEmpresaExcel.Descripcion = unaEmpresa.Descripcion;
                // Example: attributes Puerto=1 and Host=a give "Host=a;Puerto=1", because
                // AtributosEmpresa sorts them by name.
                unaEmpresaExcel.AtributosConexion = string.Join(";", this.AtributosEmpresa(unaEmpresa.IdEmpresa).Select(a => a.Item1 + "=" + a.Item2));
                respuesta.ListaEmpresas.Add(unaEmpresaExcel);
            }
            return respuesta;
        }

        /// <summary>
        /// La empresa del usuario de la que se toma el rol: la principal, o la primera si no tiene principal.
        /// </summary>
        private EmpresaUsuario GetEmpresaUsuarioDelRol(long pIdUsuario)
        {
            // The fallback picks the user's link with the lowest company id, and it is null when
            // the user has no companies.
            return this.UsuarioGetEmpresaUsuarioPrincipal(pIdUsuario) ?? this.mContexto.EmpresaUsuario.Include(eu => eu.RolEmpresa).OrderBy(eu => eu.IdEmpresa).FirstOrDefault(eu => eu.IdUsuario == pIdUsuario);
        }

        #endregion Empresas
    }
}
