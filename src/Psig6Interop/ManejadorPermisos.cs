/*
 * Wraps the authorization, company, menu, permission, messaging and updater components behind one
 * object, and mostly turns each outcome into a Retorno-style object whose CodigoError is 0 on
 * success, instead of letting exceptions escape. A constructor stores the system connection
 * string, lock-engine class name and tracer class name, then initialises the shared execution
 * environment. Autenticar or CrearComponenteUsuario create the long-lived user component that most
 * session methods call, and CrearComponenteActualizador does the same for updater calls. User,
 * session and process ids learned on the way are kept in fields and reused by later traces, audits
 * and permission checks.
 */
using GenericClases;
using Interfaces;
using SevenAuthComponente;
using SevenAuthComponente.Mensajes;
using SevenAuthComponente.TipoRetornoNegocio;
using SevenDatos;
using SevenInterfaces;
using SevenUtilidades;
using SevenUtilidades.AuthComponente;
using Utilidades;
using UtilesEF;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;
using UtilesTracer;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Psig6Interop
{
    /// <summary>
    /// Holds up to two long-lived components, mComponenteUsuario and mComponenteActualizador, which
    /// Dispose releases; the components created inside single methods are handled by those methods,
    /// not by Dispose.
    /// </summary>
    public class ManejadorPermisos : IDisposable
    {
        #region Atributos

        /// <summary>
        /// Class name of the database lock engine; it is passed to almost every component
        /// constructor and to the audit call, so it must be set before any of them run.
        /// </summary>
        private string mFullClassNameLockMotorSistema;
        /// <summary>
        /// Connection string of the system database; every component is opened against it, and a
        /// null value (as left by the parameterless constructor) makes those constructions fail.
        /// </summary>
        private string mConnectionStringSistema;
        /// <summary>
        /// Class name of the tracer; GetInstanciaTracer resolves it each time a component needs a
        /// notification object.
        /// </summary>
        private string mTracerParaNotificacionSistema;
        /// <summary>
        /// Session id of the current user; set by Autenticar and LimpiarBufferPermisos, read by
        /// UpdateTerminalTarea, AuxCondicion and every audit entry. Until one of those runs it is
        /// 0.
        /// </summary>
        private long mIdSesion;
        /// <summary>
        /// Current user id; -1 means no user is known yet. Autenticar, LimpiarBufferPermisos,
        /// GetIdSesionParaActualizador and the company-list methods overwrite it, and permission
        /// checks, traces and audits read whatever value it holds at that moment.
        /// </summary>
        private long mIdUsuario;
        /// <summary>
        /// Process id used in traces; filled by Autenticar, DameMatrizSystem and GetIdProceso.
        /// Several trace builders substitute "1" while it is still empty.
        /// </summary>
        private string mIdProceso;
        /// <summary>
        /// Terminal name used in traces and audits; some trace builders fall back to
        /// UtilesGral.GetTerminal() when it is empty.
        /// </summary>
        private string mTerminalPsig;
        /// <summary>
        /// PSIG user name returned by the last successful Autenticar call.
        /// </summary>
        private string mUsuarioPsig;
        /// <summary>
        /// Database log level passed to the execution environment and to every audit entry; the
        /// second constructor leaves it at 0.
        /// </summary>
        private int mNivelLogBD;
        /// <summary>
        /// Session-level user component. Most user, permission and connection methods call it with
        /// no null check, so a NullReferenceException is caught by their generic catch and comes
        /// back as CodigoError 1 if neither CrearComponenteUsuario nor Autenticar ran first.
        /// </summary>
        private ComponenteUsuario mComponenteUsuario;
        /// <summary>
        /// Updater component; GetEstadoLogico and the Actualizador* methods depend on
        /// CrearComponenteActualizador having set it, otherwise they return CodigoError 1.
        /// </summary>
        private ComponenteActualizador mComponenteActualizador;
        /// <summary>
        /// Tracer level handed to EntornoEjecucion.Init by both constructors.
        /// </summary>
        private const string NivelTracer = "Mensaje";

        #endregion Atributos

        #region Constructores

        /// <summary>
        /// Leaves the connection string, lock engine and tracer names null, so only methods that
        /// take their own connection string, such as CheckConnnection, can work on an instance
        /// built this way.
        /// </summary>
        public ManejadorPermisos()
        {
            // -1 marks that no user has been identified; UpdateInstalacion tests for exactly this
            // value.
            this.mIdUsuario = -1;
        }

        /// <summary>
        /// Validates the three required names, then stores the terminal and log level and
        /// initialises the execution environment. A failed check is audited and rethrown, so the
        /// caller receives the exception rather than a return code.
        /// </summary>
        public ManejadorPermisos(string pConnectionStringSistema, string pFullClassNameLockMotorSistema, string pTracerFullClassNameSistema, string pTerminalPsig, int pNivelLogBD)
        {
            // Each check throws before its field is assigned, so the fields are filled in order
            // until the first empty value; the audit in the catch therefore runs with whatever
            // fields were already set.
            try
            {
                // Only null and "" are rejected here; a whitespace-only name passes, unlike in the
                // other constructor.
                if (string.IsNullOrEmpty(pFullClassNameLockMotorSistema))
                    throw new Exception("pFullClassNameLockMotor es null o espacios");
                this.mFullClassNameLockMotorSistema = pFullClassNameLockMotorSistema;

                if (string.IsNullOrEmpty(pConnectionStringSistema))
                    throw new Exception("pConnectionStringSistema es null o espacios");
                this.mConnectionStringSistema = pConnectionStringSistema;

                if (string.IsNullOrEmpty(pTracerFullClassNameSistema))
                    throw new Exception("pTracerFullClassName es null o espacios");
                this.mTracerParaNotificacionSistema = pTracerFullClassNameSistema;

                // Starts with no user; a later Autenticar replaces it.
                this.mIdUsuario = -1;
            }
            catch (System.Exception ex)
            {
                // The audit gets a fixed creation-error description plus the full exception text,
                // and the original exception is rethrown so the object is never handed out
                // half-built.
                string mensaje = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoManejadorPermisos);
                AuditarError("Usuario", " Error Creando el Manejador Permisos", mensaje, ex.GetWholeMessage());
                throw ex;
            }

            // These two values are assigned after validation succeeds, because mNivelLogBD must be
            // in place before it is passed to Init on the next line.
            this.mTerminalPsig = pTerminalPsig;
            this.mNivelLogBD = pNivelLogBD;
            // Initialises the process-wide execution environment with the validated values, the
            // "Mensaje" tracer level and the given database log level.
            UtilesGenerales.EntornoEjecucion.Init(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema, NivelTracer, this.mNivelLogBD);
        }

        /// <summary>
        /// Variant for service or background use: it can install the Entity Framework interceptor
        /// configuration and can bind the instance to the system user without authenticating.
        /// Validation failures are audited and rethrown as in the other constructor.
        /// </summary>
        public ManejadorPermisos(string pConnectionStringSistema, string pTracerFullClassName, string pFullClassNameLockMotor, bool InicializarInterceptor, bool pSoyServiceBroker)
        {
            // Every step sits in one try, so a failure in SetConfiguration is audited and rethrown
            // in the same way as a missing name.
            try
            {
                // Entity Framework 6 accepts DbConfiguration.SetConfiguration once per application
                // domain and only before the configuration is first used, so a caller should pass
                // true only on the first construction; a later call throws and reaches the catch
                // below.
                if (InicializarInterceptor)
                    DbConfiguration.SetConfiguration(new MyConfiguration());

                // Rejects null, empty and whitespace-only names; IsNullOrWhiteSpace already covers
                // the empty case.
                if (string.IsNullOrWhiteSpace(pFullClassNameLockMotor) || string.IsNullOrEmpty(pFullClassNameLockMotor))
                    throw new Exception("pFullClassNameLockMotor es null o espacios");
                this.mFullClassNameLockMotorSistema = pFullClassNameLockMotor;

                if (string.IsNullOrWhiteSpace(pConnectionStringSistema) || string.IsNullOrEmpty(pConnectionStringSistema))
                    throw new Exception("pConnectionStringSistema es null o espacios");
                this.mConnectionStringSistema = pConnectionStringSistema;

                if (string.IsNullOrWhiteSpace(pTracerFullClassName) || string.IsNullOrEmpty(pTracerFullClassName))
                    throw new Exception("pTracerFullClassName es null o espacios");
                this.mTracerParaNotificacionSistema = pTracerFullClassName;

                // With pSoyServiceBroker true the instance acts as the system user from the start,
                // so traces, audits and permission checks use IdUsuarioSystem until something
                // overwrites mIdUsuario.
                if (pSoyServiceBroker)
                {
                    this.mIdUsuario = ComponenteUsuario.IdUsuarioSystem;
                }
                else
                {
                    this.mIdUsuario = -1;
                }
            }
            catch (System.Exception ex)
            {
                // Audits the failure with the fixed creation-error text and rethrows, as the first
                // constructor does.
                string mensaje = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoManejadorPermisos);
                AuditarError("Usuario", " Error Creando el Manejador Permisos", mensaje, ex.GetWholeMessage());
                throw ex;
            }
            // This constructor has no log level parameter, so the environment is initialised with
            // 0 and mNivelLogBD also stays 0 for later audits.
            UtilesGenerales.EntornoEjecucion.Init(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema, NivelTracer, 0);
        }

        #endregion Constructores

        #region Metodos Publicos

        /// <summary>
        /// Decrypts an encrypted connection string and returns its parts as name/value pairs,
        /// including a copy with the password masked for display. Any failure, including an unknown
        /// engine type, is audited and returned as CodigoError 1 with an unset TuplaValores.
        /// </summary>
        public RetornoTuplaString DesencriptarConnectionString(string pConnectionStringSistema)
        {
            // Starts as success; the catch below overwrites the code and description.
            RetornoTuplaString respuesta = new RetornoTuplaString();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                // The shared utility does the decryption and parsing; only the decrypted string,
                // the engine type and the listed properties are read from its result.
                UtilesGenerales.ConnectionStringInfo connectionStringInfo = UtilesGral.DesencriptarConnectionString(true, string.Empty, string.Empty, true, pConnectionStringSistema);
                // Splitting on ';' yields the key=value segments; a ';' inside a value would also
                // split it, and such a segment is then treated as a separate entry.
                string[] vectorConnectionString = connectionStringInfo.ConnectionStringDesencriptado.Split(';');
                string connectionStringEnmascarado = string.Empty;
                //Si es SQL necesito enmascarar la contraseña
                if (connectionStringInfo.TipoMotor == "SQLSERVER")
                {
                    // Replaces the value of the first segment that starts with "password=" by five
                    // asterisks and stops; later password segments are left as they are.
                    for (int i = 0; i < vectorConnectionString.Count(); i++)
                    {
                        // StartsWith is case-sensitive, so only the exact lowercase key is found;
                        // "Password=abc" would stay visible in the display copy.
                        if (vectorConnectionString[i].StartsWith("password="))
                        {
                            // 9 is the length of "password=", so the key is kept and only the
                            // value is replaced. Example: "server=db;password=abc" becomes
                            // "server=db;password=*****".
                            vectorConnectionString[i] = vectorConnectionString[i].Substring(0, 9) + "*****";
                            break;
                        }
                    }
                    // Rejoining with ';' rebuilds the string in its original segment order; with
                    // no password segment the result equals the decrypted string.
                    connectionStringEnmascarado = string.Join(";", vectorConnectionString);
                }
                else if (connectionStringInfo.TipoMotor == "POSTGRES")
                {
                    for (int i = 0; i < vectorConnectionString.Count(); i++)
                    {
                        if (vectorConnectionString[i].StartsWith("password="))
                        {
                            vectorConnectionString[i] = vectorConnectionString[i].Substring(0, 9) + "*****";
                            break;
                        }
                    }
                    connectionStringEnmascarado = string.Join(";", vectorConnectionString);
                }
                else if (connectionStringInfo.TipoMotor == "MYSQL")
                {
                    for (int i = 0; i < vectorConnectionString.Count(); i++)
                    {
                        if (vectorConnectionString[i].StartsWith("Pwd="))
                        {
                            // 4 is the length of "Pwd=". Example: "Server=h;Pwd=secret" becomes
                            // "Server=h;Pwd=*****".
                            vectorConnectionString[i] = vectorConnectionString[i].Substring(0, 4) + "*****";
                            break;
                        }
                    }
                    connectionStringEnmascarado = string.Join(";", vectorConnectionString);
                }
                else
                    throw new NotImplementedException("No llegó un motor esperado");

                // The list is built only after masking succeeds, so callers see either all nine
                // pairs or none.
                respuesta.TuplaValores = new List<Tuple<string, string>>();
                respuesta.TuplaValores.Add(new Tuple<string, string>("ConnectionStringDesencriptado", connectionStringInfo.ConnectionStringDesencriptado));
                // This is the only entry with the password hidden; the other entries come straight
                // from the decryption result.
                respuesta.TuplaValores.Add(new Tuple<string, string>("ConnectionStringMostrable", connectionStringEnmascarado));
                respuesta.TuplaValores.Add(new Tuple<string, string>("BaseDeDatos", connectionStringInfo.BaseDeDatos));
                respuesta.TuplaValores.Add(new Tuple<string, string>("Clave", connectionStringInfo.Clave));
                respuesta.TuplaValores.Add(new Tuple<string, string>("LockMotorBD", connectionStringInfo.LockMotorBD));
                respuesta.TuplaValores.Add(new Tuple<string, string>("Puerto", connectionStringInfo.Puerto));
                respuesta.TuplaValores.Add(new Tuple<string, string>("Servidor", connectionStringInfo.Servidor));
                respuesta.TuplaValores.Add(new Tuple<string, string>("TipoMotor", connectionStringInfo.TipoMotor));
                respuesta.TuplaValores.Add(new Tuple<string, string>("Usuario", connectionStringInfo.Usuario));
            }
            catch (Exception ex)
            {
                // Failures return code 1 with the generic description for 1, and the exception
                // text goes only to the audit.
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "DesencriptarConnectionString", ex.Message, ex.GetWholeMessage());
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Builds a user component directly from the given connection string and reports whether it
        /// can connect; no field of this instance is read or changed.
        /// </summary>
        public bool CheckConnnection(string pConnectionString)
        {
            ComponenteUsuario miComponenteUsuario = new ComponenteUsuario(pConnectionString);
            return miComponenteUsuario.CheckConnnection();
        }

        /// <summary>
        /// Creates the session-level user component once per instance; a second call is refused
        /// with ErrorComponenteUsuarioExiste instead of replacing it. Creation errors are audited
        /// and returned as ErrorCreandoComponenteUsuario.
        /// </summary>
        public Retorno CrearComponenteUsuario(string pTerminal)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            try
            {
                // Guards against overwriting a component that may already hold an open session;
                // Autenticar, by contrast, disposes and replaces it.
                if (this.mComponenteUsuario != null)
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorComponenteUsuarioExiste;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorComponenteUsuarioExiste);
                    AuditarError("Usuario", "CrearComponenteUsuario", respuesta.Descripcion, respuesta.Descripcion);
                    return respuesta;
                }
                // The trace uses the current mIdUsuario (usually -1 here) and mIdProceso, which is
                // still null unless another call set it.
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteUsuario", "CrearComponenteUsuario", "", pTerminal, mIdProceso, mConnectionStringSistema);
                // Created with the system connection string and lock engine; the terminal argument
                // reaches only the trace, not the component.
                this.mComponenteUsuario = new ComponenteUsuario(this.mConnectionStringSistema,this.mFullClassNameLockMotorSistema,true);
                // The notification couples the new component to the tracer and to the trace built
                // above.
                this.mComponenteUsuario.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponenteUsuario;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponenteUsuario);
                AuditarError("Usuario", "CrearComponenteUsuario", respuesta.Descripcion, ex.GetWholeMessage());
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Authenticates a user in two phases: first it builds a fresh user component with a trace
        /// for that user, then it runs the authentication and copies the business result into the
        /// return object and into this instance's fields. Each phase has its own catch, so a
        /// failure in either returns early with its own codes.
        /// </summary>
        public RetornoAutenticacion Autenticar(string pUsuario, string pPassword, string pTerminal, string pSistemaOperativo, string pIdProceso, string pPrograma, long? pIdSesion)
        {
            RetornoAutenticacion respuesta = new RetornoAutenticacion();
            respuesta.Codigo = 0;
            string idProceso;
            // Without a caller-supplied process id, a formatted date string from UtilesGral is
            // used as the process id for the trace and the authentication call.
            if (!string.IsNullOrEmpty(pIdProceso))
                idProceso = pIdProceso;
            else
                idProceso = UtilesGral.GetFechaStringConFormato();
            try
            {
                // A throwaway component is used only to resolve the user's id for the trace, so
                // the trace carries the right user before the real component exists.
                ComponenteUsuario auxiliar = new ComponenteUsuario(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                long idUsuarioAuxiliar;
                // An unknown user name gives -1, so the trace is built without a user rather than
                // failing here; the authentication itself then reports the unknown user.
                if (auxiliar.UsuarioExiste(pUsuario))
                    idUsuarioAuxiliar = auxiliar.UsuarioObtenerId(pUsuario);
                else
                    idUsuarioAuxiliar = -1;
                // The temporary component is released before the session component is built, so
                // only one of them is open at a time.
                auxiliar.Dispose();

                var unaTraza = Utiles.ArmarTraza(idUsuarioAuxiliar, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "Autenticar", "Autenticar", "", pTerminal, idProceso, mConnectionStringSistema);
                // Re-authenticating on the same instance disposes the previous session component
                // first, so calls made afterwards use only the new user's component.
                if (this.mComponenteUsuario != null)
                {
                    this.mComponenteUsuario.Dispose();
                }
                this.mComponenteUsuario = new ComponenteUsuario(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                this.mComponenteUsuario.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (PsigException e)
            {
                respuesta.Codigo = e.Codigo;
                respuesta.CodigoError = e.Codigo;
                respuesta.Descripcion = e.Message;
                AuditarError("Usuario", "Autenticar", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            catch (Exception ex)
            {
                respuesta.Codigo = CtesRespuestasDadas.ErrorCreandoComponenteUsuario;
                respuesta.Descripcion = ex.Message;
                AuditarError("Usuario", "Autenticar", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                // pIdProceso is passed as given and idProceso as resolved above, so the component
                // receives both the raw value and the fallback.
                SevenAuthComponente.TipoRetornoNegocio.RetornoAutenticacion retornoNegocio = this.mComponenteUsuario.Autenticar(pUsuario, pPassword, pTerminal, pSistemaOperativo, pIdProceso, pPrograma, pIdSesion, idProceso);
                respuesta.IdUsuario = retornoNegocio.IdUsuario;
                respuesta.Cultura = retornoNegocio.Cultura;
                respuesta.SeLogueo = retornoNegocio.SeLogueo;
                respuesta.Codigo = retornoNegocio.Codigo;
                respuesta.Descripcion = retornoNegocio.Mensaje;
                respuesta.IdProceso = retornoNegocio.IdProceso;
                respuesta.IdSesion = retornoNegocio.IdSesion;
                respuesta.ListaEmpresas = retornoNegocio.ListaEmpresas;
                respuesta.CambiarMatriz = retornoNegocio.CambiarMatriz;
                respuesta.Matriz = retornoNegocio.Matriz;
                respuesta.UsuarioPsig = retornoNegocio.UsuarioPsig;
                respuesta.Rol = retornoNegocio.Rol;
                // On any completed call, whatever its result code, the session, user, process and
                // user name from the result become this instance's state, so later permission
                // checks, traces and audits use them.
                this.mIdSesion = respuesta.IdSesion;
                this.mIdUsuario = respuesta.IdUsuario;
                this.mIdProceso = respuesta.IdProceso;
                this.mUsuarioPsig = respuesta.UsuarioPsig;
                // The terminal is remembered only here, after the authentication call returns.
                this.mTerminalPsig = pTerminal;

                // Codigo 1 is the failed-login result; for it, the failure is also audited under
                // the user's principal company and own id.
                if (respuesta.Codigo == 1)
                {
                    // GetEmpresaPrincipal returns null for an unknown user, which skips the audit
                    // below; for a known user with no company and no principal company it throws a
                    // PsigException that lands in the catch after this block.
                    Empresa unaEmpresaPrincipal = GetEmpresaPrincipal(pUsuario);
                    SevenDatos.Usuario unUsuario = this.mComponenteUsuario.UsuarioGet(pUsuario);
                    if (unaEmpresaPrincipal != null)
                    {
                        // The company id is required for this audit, so a user without a principal
                        // company and without any company list entry is not audited here.
                        AuditarErrorAutenticacion("Usuario", "Autenticar", respuesta.Descripcion, "", unaEmpresaPrincipal.IdEmpresa, unUsuario.IdUsuario);
                    }
                }
            }
            catch (PsigException e)
            {
                respuesta.CodigoError = e.Codigo;
                respuesta.Descripcion = e.Message;
                // Codigo is forced to 1 so the caller reads any exception in this phase as a
                // failed login, while CodigoError carries the exception's own code.
                respuesta.Codigo = 1;
                AuditarError("Usuario", "Autenticar", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            catch (Exception e)
            {
                // Non-PSIG exceptions report 1 in both codes, with the exception message as
                // description.
                respuesta.CodigoError = 1;
                respuesta.Descripcion = e.Message;
                respuesta.Codigo = 1;
                AuditarError("Usuario", "Autenticar", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Finds the company to audit a user under: the user's principal company if one is set,
        /// otherwise the first company of the user. Returns null for an unknown user, or for the
        /// system user when no principal company exists.
        /// </summary>
        private Empresa GetEmpresaPrincipal(string pUsuarioPsig)
        {
            bool existe = this.mComponenteUsuario.UsuarioExiste(pUsuarioPsig);
            Empresa empresaPrincipalDelUsuario = null;
            if (existe)
            {
                Usuario usuario = this.mComponenteUsuario.UsuarioGet(pUsuarioPsig);
                // Uses the session component's data, so Autenticar must have created
                // mComponenteUsuario before this is called.
                EmpresaUsuario unaEmpresaUsuario = this.mComponenteUsuario.UsuarioGetEmpresaUsuarioPrincipal(usuario.IdUsuario);
                if (unaEmpresaUsuario != null)
                {
                    empresaPrincipalDelUsuario = unaEmpresaUsuario.Empresa;
                }
                else
                {
                    // The system user may have no companies, so the fallback and the exception
                    // below apply only to other users.
                    if (ComponenteUsuario.SoyUsuarioSystem(usuario) == false)
                    {
                        List<Empresa> listaEmpresas = this.mComponenteUsuario.UsuarioGetEmpresas(usuario.IdUsuario).ToList();
                        if (listaEmpresas.Count > 0)
                        {
                            // Takes the first element of the list as returned; the order depends
                            // on UsuarioGetEmpresas.
                            empresaPrincipalDelUsuario = listaEmpresas.First();
                        }
                        else
                        {
                            // A regular user with no principal and no company at all is an error,
                            // reported with ConstantesEmpresa.UsuarioSinEmpresa as its code.
                            throw new PsigException(ConstantesEmpresa.GetDescripcion(ConstantesEmpresa.UsuarioSinEmpresa), ConstantesEmpresa.UsuarioSinEmpresa);
                        }
                    }
                }
            }
            return empresaPrincipalDelUsuario;
        }

        /// <summary>
        /// Returns the system user's matrix for a program using a short-lived user component that
        /// the using block disposes; as a side effect it stores that component's process id in
        /// mIdProceso. Errors are audited; PSIG errors keep their own code and others use
        /// ErrorGetMatrizSystem.
        /// </summary>
        public RetornoMatrizSystem DameMatrizSystem(string pPrograma, string pTerminalPsig)
        {
            RetornoMatrizSystem respuesta = new RetornoMatrizSystem();
            respuesta.CodigoError = 0;
            try
            {
                using (ComponenteUsuario auxiliar = new ComponenteUsuario(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true))
                {
                    // The trace is built for the system user with a date-based process id,
                    // independent of any user this instance holds.
                    var unaTraza = Utiles.ArmarTraza(ComponenteUsuario.IdUsuarioSystem, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "DameMatrizSystem", "DameMatrizSystem", "", pTerminalPsig, UtilesGral.GetFechaStringConFormato(), mConnectionStringSistema);
                    auxiliar.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
                    // Read before the matrix call, so later traces of this instance reuse this
                    // process id even if DameMatrizSystem then fails.
                    mIdProceso = auxiliar.GetIdProceso();
                    respuesta.matriz = auxiliar.DameMatrizSystem(pPrograma);
                }
            }
            catch (PsigException e)
            {
                respuesta.CodigoError = e.Codigo;
                respuesta.Descripcion = e.Message;
                AuditarError("Usuario", "DameMatrizSystem", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorGetMatrizSystem;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorGetMatrizSystem);
                AuditarError("Usuario", "DameMatrizSystem", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Thin wrapper over the session component; any exception, including a missing component,
        /// becomes CodigoError 1 and is audited with the company id.
        /// </summary>
        public RetornoString GetAutoexec(long pIdEmpresa, long pIdUsuario)
        {
            RetornoString respuesta = new RetornoString();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                // Passes the user id given by the caller, not mIdUsuario.
                respuesta.Valor = this.mComponenteUsuario.GetAutoexec(pIdEmpresa, pIdUsuario);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "GetAutoexec", ex.Message, UtilesGral.GetWholeMessage(ex), pIdEmpresa);
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Reads a named attribute of a company through the session component; on error the
        /// attribute name is appended to the audited detail to identify which lookup failed.
        /// </summary>
        public RetornoString GetValorAtributo(long pIdEmpresa, string pNombreAtributo)
        {
            RetornoString respuesta = new RetornoString();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                respuesta.Valor = this.mComponenteUsuario.GetValorAtributo(pIdEmpresa, pNombreAtributo);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "GetValorAtributo", ex.Message, UtilesGral.GetWholeMessage(ex) + "Parámetro: " + pNombreAtributo, pIdEmpresa);
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Asks the session component for its process id and keeps it in mIdProceso, so traces
        /// built afterwards use it.
        /// </summary>
        public RetornoString GetIdProceso()
        {
            RetornoString respuesta = new RetornoString();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                respuesta.Valor = this.mComponenteUsuario.GetIdProceso();
                // Stored only on success; after a failure the previous process id stays.
                this.mIdProceso = respuesta.Valor;
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "GetIdProceso", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Returns the company's connection attributes as name/value pairs from the session
        /// component; errors give CodigoError 1 with an unset list.
        /// </summary>
        public RetornoTuplaString DatosConexionEmpresa(long pIdEmpresa)
        {
            RetornoTuplaString respuesta = new RetornoTuplaString();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                respuesta.TuplaValores = this.mComponenteUsuario.AtributosEmpresa(pIdEmpresa);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "DatosConexionEmpresa", ex.Message, UtilesGral.GetWholeMessage(ex), pIdEmpresa);
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Lists the companies of the given user as id/name pairs through the session component.
        /// </summary>
        public RetornoTuplaLongStr EmpresasDelUsuario(long pIdUsuario)
        {
            RetornoTuplaLongStr respuesta = new RetornoTuplaLongStr();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                respuesta.TuplaValores = this.mComponenteUsuario.EmpresasDelUsuario(pIdUsuario);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "EmpresasDelUsuario", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Lists installations as id/name pairs through a component created for this call. A
        /// creation error returns ErrorCreandoComponenteInstalacion; a read error returns
        /// CodigoError 1.
        /// </summary>
        public RetornoTuplaLongStr GetInstalaciones()
        {
            RetornoTuplaLongStr respuesta = new RetornoTuplaLongStr();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteInstalacion componenteInstalacion;
            try
            {
                // When no terminal or process is known yet, the trace falls back to
                // UtilesGral.GetTerminal() and the literal "1", so it can be built on an instance
                // that has not authenticated.
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteParamInstalacion", "_Create", "", string.IsNullOrEmpty(mTerminalPsig) ? UtilesGral.GetTerminal() : mTerminalPsig, string.IsNullOrEmpty(mIdProceso) ? "1" : mIdProceso, mConnectionStringSistema);
                componenteInstalacion = new ComponenteInstalacion(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema);
                componenteInstalacion.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponenteInstalacion;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponenteInstalacion);
                AuditarError("Instalacion", "GetInstalaciones", ex.Message, UtilesGral.GetWholeMessage(ex) + " MConnectionStringSistema: " + this.mConnectionStringSistema);
                return respuesta;
            }
            try
            {
                // Reached only after the component was created, since the catch above returns.
                respuesta.TuplaValores = componenteInstalacion.InstalacionGetAllTupla();
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "EmpresasDelUsuario", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Passes the PSIG user name and the data flag to the session component and returns its
        /// id/name pairs unchanged.
        /// </summary>
        public RetornoTuplaLongStr LecturaSecuencialPnetUtil(string pUsuarioPSIG, bool pUsuarioObtenerDatos)
        {
            RetornoTuplaLongStr respuesta = new RetornoTuplaLongStr();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                respuesta.TuplaValores = this.mComponenteUsuario.LecturaSecuencialPnetUtil(pUsuarioPSIG,pUsuarioObtenerDatos);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "EmpresasDelUsuario", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }


        /// <summary>
        /// Checks whether the current user may run a controller action in a company and session.
        /// The user is always mIdUsuario, so a prior Autenticar, LimpiarBufferPermisos or similar
        /// call decides whose permission is checked.
        /// </summary>
        public RetornoValidarPermiso UsuarioValidarPermisoAccionSistema(long pIdEmpresa, string pControlador, string pAccion, long pIdSesion)
        {
            RetornoValidarPermiso respuesta = new RetornoValidarPermiso();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                SevenAuthComponente.TipoRetornoNegocio.RetornoValidarPermiso retornoNegocio = this.mComponenteUsuario.UsuarioValidarPermisoAccionSistema(this.mIdUsuario, pIdEmpresa, pControlador, pAccion, pIdSesion);
                // Only the validity, session-expiry and determined-value flags are copied; when an
                // exception occurs, all three keep their defaults and CodigoError is 1.
                respuesta.EsValido = retornoNegocio.EsValido;
                respuesta.ExpiroSesion = retornoNegocio.ExpiroSesion;
                respuesta.ValorDeterminado = retornoNegocio.ValorDeterminado;
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "UsuarioValidarPermisoAccionSistema", ex.Message, UtilesGral.GetWholeMessage(ex), pIdEmpresa);
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Checks the current user's permission on one datum of an entity, identified by entity
        /// name, index and value, with the same user rule and result mapping as
        /// UsuarioValidarPermisoAccionSistema.
        /// </summary>
        public RetornoValidarPermiso UsuarioValidarPermisoDato(long pIdEmpresa, string pEntidad, int pIndice, string pDato)
        {
            RetornoValidarPermiso respuesta = new RetornoValidarPermiso();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                SevenAuthComponente.TipoRetornoNegocio.RetornoValidarPermiso retornoNegocio = this.mComponenteUsuario.UsuarioValidarPermisoDato(this.mIdUsuario, pIdEmpresa, pEntidad, pIndice, pDato);
                respuesta.EsValido = retornoNegocio.EsValido;
                respuesta.ExpiroSesion = retornoNegocio.ExpiroSesion;
                respuesta.ValorDeterminado = retornoNegocio.ValorDeterminado;
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "UsuarioValidarPermisoDato", ex.Message, UtilesGral.GetWholeMessage(ex), pIdEmpresa);
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Refreshes the permission buffer for a user and session and reports whether the user is
        /// still active; on success the instance adopts that user and session.
        /// </summary>
        public RespuestaLimpiarBuffer LimpiarBufferPermisos(int pIdUsuario, long pIdSesion)
        {
            RespuestaLimpiarBuffer respuesta = new RespuestaLimpiarBuffer();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                respuesta.UsuarioActivo = this.mComponenteUsuario.LimpiarBufferPermisos(pIdUsuario, pIdSesion);
                // Assigned only after the component call returns, so a failure leaves the previous
                // user and session in place. The int user id widens to the long field.
                this.mIdUsuario = pIdUsuario;
                this.mIdSesion = pIdSesion;
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "LimpiarBufferPermisos", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Logs the given user and session out through the session component; the instance's user
        /// and session fields are not cleared.
        /// </summary>
        public Retorno Desloguear(int pIdUsuario, long pIdSesion, string pPrograma)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                this.mComponenteUsuario.Desloguear(pIdUsuario, pIdSesion, pPrograma);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "Desloguear", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Records activity for the given user and session through the session component.
        /// </summary>
        public Retorno UsuarioRealizaAccion(int pIdUsuario, long pIdSesion)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                this.mComponenteUsuario.UsuarioRealizaAccion(pIdUsuario, pIdSesion);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "UsuarioRealizaAccion", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Resolves a user name to its id; an exception returns CodigoError 1, leaving IdUsuario at
        /// its default.
        /// </summary>
        public RetornoIdUsuario UsuarioObtenerId(string pUsuario)
        {
            RetornoIdUsuario respuesta = new RetornoIdUsuario();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                respuesta.IdUsuario = this.mComponenteUsuario.UsuarioObtenerId(pUsuario);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "UsuarioObtenerId", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Resolves a user id to its PSIG user name through the session component.
        /// </summary>
        public RetornoString UsuarioObtenerUsuarioPsig(long pIdUsuario)
        {
            RetornoString respuesta = new RetornoString();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                respuesta.Valor = this.mComponenteUsuario.UsuarioObtenerUsuarioPsig(pIdUsuario);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "UsuarioObtenerId", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Changes a password through the session component and reports failure whenever the
        /// component returns false or fills the validation list. Validation messages are returned
        /// when present; otherwise a false result returns the generic description for code 1.
        /// </summary>
        public Retorno UsuarioChangePassword(string pUsuarioPsig, string pOldPassword, string pNewPassword)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                // The component fills this list with validation messages; UtilesGral decides which
                // entries count as validation errors.
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                bool retorno = this.mComponenteUsuario.UsuarioChangePassword(pUsuarioPsig, pNewPassword, pOldPassword, ListaErrores, true);
                if (retorno == false)
                {
                    // false with validation errors: the joined validation messages are returned so
                    // the caller sees why the change was rejected.
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                    else
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                    }
                }
                else
                {
                    // Even when the component returns true, validation entries in the list still
                    // turn the result into CodigoError 1.
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "UsuarioChangePassword", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Sends an insert notification for an entity described by its keys and field values; no
        /// entity is saved here, the data only feed the notification hooks (see
        /// InsertUpdateDeleteEntidad).
        /// </summary>
        public Retorno AltaEntidad(string pNombreEntidad, List<PkEntidad> pListaPkEntidad, List<ModificacionesCamposEntidades> pListaCamposValores, string pPrograma, long pIdEmpresa, bool pAuditaEnSistema)
        {
            // The flag pair (true, false) selects AfterInsert; the process label names the
            // operation in the trace.
            return InsertUpdateDeleteEntidad(pNombreEntidad, pListaPkEntidad, pListaCamposValores, pPrograma, "AltaEntidades6.9", pIdEmpresa, pAuditaEnSistema, true, false);
        }

        public Retorno BajaEntidad(string pNombreEntidad, List<PkEntidad> pListaPkEntidad, List<ModificacionesCamposEntidades> pListaCamposValores, string pPrograma, long pIdEmpresa, bool pAuditaEnSistema)
        {
            // The flag pair (false, false) selects AfterDelete.
            return InsertUpdateDeleteEntidad(pNombreEntidad, pListaPkEntidad, pListaCamposValores, pPrograma, "BajaEntidades6.9", pIdEmpresa, pAuditaEnSistema, false, false);
        }

        public Retorno ModificarEntidad(string pNombreEntidad, List<PkEntidad> pListaPkEntidad, List<ModificacionesCamposEntidades> pListaCamposValores, string pPrograma, long pIdEmpresa, bool pAuditaEnSistema)
        {
            // The flag pair (false, true) selects AfterUpdate.
            return InsertUpdateDeleteEntidad(pNombreEntidad, pListaPkEntidad, pListaCamposValores, pPrograma, "Modintidades6.9", pIdEmpresa, pAuditaEnSistema, false, true);
        }

        #endregion Metodos Publicos

        #region MQL

        /// <summary>
        /// Creates a menu for a company unless one with the same code exists there, which returns
        /// ErrorExisteDato. Component creation and insert failures both return CodigoError 1.
        /// </summary>
        public Retorno AltaMenu(string pCodigo, string pDescripcion, long pIdEmpresa)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteMenu unComponenteMenu;
            try
            {
                // This trace carries the company id, unlike the session-level traces.
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteMenu", "CrearComponenteMenu", "", mTerminalPsig, mIdProceso, mConnectionStringSistema, pIdEmpresa);
                unComponenteMenu = new ComponenteMenu(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteMenu.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Menu", "AltaMenu", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                // Existence is checked by code and company, so the same code can exist once per
                // company.
                if (unComponenteMenu.MenuGet(pCodigo, pIdEmpresa) == null)
                {
                    SevenDatos.Menu unMenu = new SevenDatos.Menu();
                    unMenu.Codigo = pCodigo;
                    unMenu.Descripcion = pDescripcion;
                    unMenu.IdEmpresa = pIdEmpresa;
                    // New rows start at version 1.
                    unMenu.VersionFila = 1;
                    // The component reports problems through ListaErrores instead of throwing, so
                    // the list is inspected right after.
                    unComponenteMenu.Insert(unMenu, ListaErrores, "Agregar Menú");
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                }
                else
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorExisteDato);
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Menu", "AltaMenu", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Updates a menu's description, or creates the menu through AltaMenu when no menu with
        /// that code exists in the company, so the call behaves as insert-or-update.
        /// </summary>
        public Retorno ModificarMenu(string pCodigo, string pDescripcion, long pIdEmpresa)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteMenu unComponenteMenu;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteMenu", "CrearComponenteMenu", "", mTerminalPsig, mIdProceso, mConnectionStringSistema, pIdEmpresa);
                unComponenteMenu = new ComponenteMenu(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteMenu.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Menu", "AltaMenu", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                var MenuBuscado = unComponenteMenu.MenuGet(pCodigo, pIdEmpresa);
                if (MenuBuscado != null)
                {
                    // The company id is rewritten with the same value used for the lookup, so only
                    // the description actually changes.
                    MenuBuscado.Descripcion = pDescripcion;
                    MenuBuscado.IdEmpresa = pIdEmpresa;
                    // The Empresa reference is read before Detach and put back afterwards, so the
                    // object passed to Update still carries it even if detaching drops it.
                    var unaEmpresa = MenuBuscado.Empresa;
                    unComponenteMenu.Detach(MenuBuscado);
                    MenuBuscado.Empresa = unaEmpresa;
                    unComponenteMenu.Update(MenuBuscado, ListaErrores, "Entidad");
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                }
                else
                {
                    // AltaMenu builds its own component and trace; its result replaces this
                    // response entirely.
                    respuesta = AltaMenu(pCodigo, pDescripcion, pIdEmpresa);
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Menu", "AltaMenu", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Deletes a menu after first removing every role permission that refers to its code. A
        /// failing removal returns that result immediately and the menu stays; a missing menu
        /// returns ErrorNOExisteDato.
        /// </summary>
        public Retorno BajaMenu(string pCodigo, long pIdEmpresa)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteMenu unComponenteMenu;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteMenu", "CrearComponenteMenu", "", mTerminalPsig, mIdProceso, mConnectionStringSistema, pIdEmpresa);
                unComponenteMenu = new ComponenteMenu(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteMenu.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Menu", "AltaMenu", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                ComponenteRolEmpresa componenteRolEmpresa = new ComponenteRolEmpresa(this.mConnectionStringSistema);
                // Roles are looked up by the menu code only, not by company.
                List<RolEmpresa> ListaRoles = componenteRolEmpresa.RolEmpresaGetAll(pCodigo);
                foreach (RolEmpresa unRolEmpresa in ListaRoles)
                {
                    // Menus are permission data of the "MENU" entity; each role's datum equal to
                    // the code is removed.
                    Retorno respuestaRemovePermiso = RemovePermisos("MENU", pCodigo, unRolEmpresa.IdRolEmpresa);
                    if (respuestaRemovePermiso.CodigoError != 0)
                    {
                        // Any non-zero result, including ErrorNOExisteDato when that role's
                        // actions hold no row for this code, ends the method before the menu is
                        // deleted; roles processed before it have already lost the datum.
                        return respuestaRemovePermiso;
                    }
                }
                // Looked up after the permission cleanup, so ErrorNOExisteDato here is returned
                // even though role data may already have been removed.
                var MenuABorrar = unComponenteMenu.MenuGet(pCodigo, pIdEmpresa);
                if (MenuABorrar != null)
                {
                    unComponenteMenu.Delete(MenuABorrar, ListaErrores, "Eliminar Menú");
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                }
                else
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorNOExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNOExisteDato);
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Menu", "AltaMenu", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Creates a Padnom record for a company unless one with the same code exists there,
        /// following the same pattern as AltaMenu but without a description.
        /// </summary>
        public Retorno AltaPadnom(string pCodigo, long pIdEmpresa)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponentePadnom unComponentePadnom;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponentePadnom", "CrearComponentePadnom", "", mTerminalPsig, mIdProceso, mConnectionStringSistema, pIdEmpresa);
                unComponentePadnom = new ComponentePadnom(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponentePadnom.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Padnom", "AltaPadnom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                // Duplicate check by code and company; an existing record returns ErrorExisteDato
                // and nothing is inserted.
                if (unComponentePadnom.PadnomGet(pCodigo, pIdEmpresa) == null)
                {
                    SevenDatos.Padnom unPadnom = new SevenDatos.Padnom();
                    unPadnom.Codigo = pCodigo;
                    unPadnom.IdEmpresa = pIdEmpresa;
                    unPadnom.VersionFila = 1;
                    unComponentePadnom.Insert(unPadnom, ListaErrores, "Agregar Padnom");
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                }
                else
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorExisteDato);
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Padnom", "AltaPadnom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Re-saves an existing Padnom record, or creates it through AltaPadnom when missing. The
        /// only value written is the company id used to find it, so on an existing record this
        /// amounts to an Update call with unchanged data.
        /// </summary>
        public Retorno ModificarPadnom(string pCodigo, long pIdEmpresa)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponentePadnom unComponentePadnom;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponentePadnom", "CrearComponentePadnom", "", mTerminalPsig, mIdProceso, mConnectionStringSistema, pIdEmpresa);
                unComponentePadnom = new ComponentePadnom(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponentePadnom.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Padnom", "ModificarPadnom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                var PadnomBuscado = unComponentePadnom.PadnomGet(pCodigo, pIdEmpresa);
                if (PadnomBuscado != null)
                {
                    PadnomBuscado.IdEmpresa = pIdEmpresa;
                    // The Empresa reference is kept across Detach and reassigned before Update, as
                    // in ModificarMenu.
                    var unaEmpresa = PadnomBuscado.Empresa;
                    unComponentePadnom.Detach(PadnomBuscado);
                    PadnomBuscado.Empresa = unaEmpresa;
                    unComponentePadnom.Update(PadnomBuscado, ListaErrores, "Entidad");
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                }
                else
                {
                    // Insert-or-update: a missing record is delegated to AltaPadnom and its
                    // response returned.
                    respuesta = AltaPadnom(pCodigo, pIdEmpresa);
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Padnom", "ModificarPadnom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Deletes a Padnom record after removing each role's "PADNOM" permission datum for its
        /// code; the first failing removal aborts the delete, as in BajaMenu.
        /// </summary>
        public Retorno BajaPadnom(string pCodigo, long pIdEmpresa)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponentePadnom unComponentePadnom;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponentePadnom", "CrearComponentePadnom", "", mTerminalPsig, mIdProceso, mConnectionStringSistema, pIdEmpresa);
                unComponentePadnom = new ComponentePadnom(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponentePadnom.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Padnom", "BajaPadnom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                ComponenteRolEmpresa componenteRolEmpresa = new ComponenteRolEmpresa(this.mConnectionStringSistema);
                List<RolEmpresa> ListaRoles = componenteRolEmpresa.RolEmpresaGetAll(pCodigo);
                foreach (RolEmpresa unRolEmpresa in ListaRoles)
                {
                    // Each role found for this code must hold the datum under its "PADNOM"
                    // actions, otherwise RemovePermisos returns an error and the loop stops here.
                    Retorno respuestaRemovePermiso = RemovePermisos("PADNOM", pCodigo, unRolEmpresa.IdRolEmpresa);
                    if (respuestaRemovePermiso.CodigoError != 0)
                    {
                        return respuestaRemovePermiso;
                    }
                }
                var PadnomABorrar = unComponentePadnom.PadnomGet(pCodigo, pIdEmpresa);
                if (PadnomABorrar != null)
                {
                    unComponentePadnom.Delete(PadnomABorrar, ListaErrores, "Eliminar Padnom");
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                }
                else
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorNOExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNOExisteDato);
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Padnom", "BajaPadnom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Sets the terminal of the current session, identified by mIdSesion, to the given value. A
        /// session that cannot be found returns ErrorNOExisteDato.
        /// </summary>
        public Retorno UpdateTerminalTarea(string pTerminalTarea)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteSesion unComponenteSesion;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteSesion", "CrearComponenteSesion", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                // This component is built with -1 as its third argument, unlike the company-bound
                // session component in GetIdSesionParaActualizador.
                unComponenteSesion = new ComponenteSesion(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, -1, true);
                unComponenteSesion.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Sesion", "UpdateTerminalTarea", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                // Uses the stored session id, so Autenticar or LimpiarBufferPermisos must have
                // run; before that the id is 0.
                var SesionBuscada = unComponenteSesion.SesionGet(mIdSesion);
                if (SesionBuscada != null)
                {
                    SesionBuscada.TerminalPsig = pTerminalTarea;
                    // Empresa is kept across Detach and restored before Update, as in the menu and
                    // Padnom updates.
                    var unaEmpresa = SesionBuscada.Empresa;
                    unComponenteSesion.Detach(SesionBuscada);
                    SesionBuscada.Empresa = unaEmpresa;
                    unComponenteSesion.Update(SesionBuscada, ListaErrores, "ActualizarTerminal");
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                }
                else
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorNOExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNOExisteDato);
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Sesion", "UpdateTerminalTarea", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Creates a DefsCom entry under the system action that matches a PSIG action code. Each of
        /// the two components needs its own creation step; a missing action and an existing entry
        /// are both refused.
        /// </summary>
        public Retorno AltaDefsCom(string pCodigo, string pDescripcion, string pAccionPsig)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteDefsCom unComponenteDefsCom;
            ComponenteAccionSistema unComponenteAccionSistema;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteDefsCom", "CrearComponenteDefsCom", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteDefsCom = new ComponenteDefsCom(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteDefsCom.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Defscom", "AltaDefsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                // The second component has its own trace naming its creation; both traces use the
                // current user, terminal and process.
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteAccionSistema", "CrearComponenteAccionSistema", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteAccionSistema = new ComponenteAccionSistema(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteAccionSistema.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionSistema", "AltaDefsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                SevenDatos.Defscom unDefscom = null;
                // Only the first action that matches the PSIG code is used; any further matches
                // are ignored.
                var AccionSistemaEncontrada = unComponenteAccionSistema.AccionSistemaGetAccionPsig(pAccionPsig).FirstOrDefault();
                if (AccionSistemaEncontrada != null)
                {
                    // Uniqueness is per action and code, so the same code may exist under other
                    // actions.
                    if (unComponenteDefsCom.DefsComGet(AccionSistemaEncontrada.IdAccionSistema, pCodigo) == null)
                    {
                        unDefscom = new Defscom();
                        unDefscom.Codigo = pCodigo;
                        unDefscom.Descripcion = pDescripcion;
                        unDefscom.IdAccionSistema = AccionSistemaEncontrada.IdAccionSistema;
                        // The new entry copies the action's base entity so the two stay aligned.
                        unDefscom.EntidadBase = AccionSistemaEncontrada.EntidadBase;
                        unComponenteDefsCom.Insert(unDefscom, ListaErrores, "Agregar DefsCom");
                        if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                        {
                            respuesta.CodigoError = 1;
                            respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                        }
                    }
                    else
                    {
                        respuesta.CodigoError = CtesRespuestasDadas.ErrorExisteDato;
                        respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorExisteDato);
                    }

                }
                else
                {
                    // Thrown inside the try, so an unknown action becomes CodigoError 1 with the
                    // generic description; the action code reaches only the audit.
                    throw new Exception("No existe la acción sistema: " + pAccionPsig);
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Defscom", "AltaDefsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Always returns CodigoError 1 with a fixed text; editing is done through BajaDefsCom
        /// followed by AltaDefsCom.
        /// </summary>
        public Retorno ModificarDefsCom()
        {
            Retorno respuesta = new Retorno();
            try
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = "Operación No Implementada. Se acordó resolver todo con el Alta y la Baja de DefsCom";
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Defscom", "ModificarDefsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Deletes every DefsCom entry with the given code, whatever action it belongs to; no match
        /// returns ErrorNOExisteDato.
        /// </summary>
        public Retorno BajaDefsCom(string pCodigo)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteDefsCom unComponenteDefsCom;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteDefsCom", "CrearComponenteDefsCom", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteDefsCom = new ComponenteDefsCom(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteDefsCom.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Defscom", "BajaDefsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                // The query result is materialised first so the deletions below do not run while
                // the query is still being enumerated.
                List<Defscom> ListaDefscom = unComponenteDefsCom.DefsComGet(pCodigo).ToList();
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                if (ListaDefscom.Count != 0)
                {
                    foreach (Defscom unDefscom in ListaDefscom)
                    {
                        // Entries are deleted one by one; the first deletion that leaves
                        // validation errors stops the loop, and entries deleted before it are not
                        // restored by this method.
                        unComponenteDefsCom.Delete(unDefscom, ListaErrores, "Eliminar DefsCom");
                        if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                        {
                            respuesta.CodigoError = 1;
                            respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                            return respuesta;
                        }
                    }
                }
                else
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorNOExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNOExisteDato);
                }

            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Defscom", "BajaDefsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }
        #endregion MQL

        #region Condiciones
        /// <summary>
        /// Creates a condition in a company from its code; see AuxCondicion for how the result code
        /// is derived.
        /// </summary>
        public Retorno AltaCondicion(long pIdEmpresa, string CodigoCondicion)
        {
            return AuxCondicion(pIdEmpresa, "Alta", CodigoCondicion);
        }

        /// <summary>
        /// Updates a condition from its code through AuxCondicion.
        /// </summary>
        public Retorno ModificarCondicion(long pIdEmpresa, string CodigoCondicion)
        {
            return AuxCondicion(pIdEmpresa, "Modificar", CodigoCondicion);
        }

        /// <summary>
        /// Deletes a condition by code through AuxCondicion.
        /// </summary>
        public Retorno EliminarCondicion(long pIdEmpresa, string CodigoCondicion)
        {
            return AuxCondicion(pIdEmpresa, "Eliminar", CodigoCondicion);
        }

        #region Auxiliares
        /// <summary>
        /// Performs a condition operation through the condition handler of the company's execution
        /// environment. Operacion must be "Alta", "Modificar" or "Eliminar"; any other value leaves
        /// laRespuestaNegocio null, the SCodigo read throws, and the method returns CodigoError 1
        /// without writing an audit.
        /// </summary>
        private Retorno AuxCondicion(long pIdEmpresa, string Operacion, string CodigoCondicion)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                // The environment is built from this instance's connection, lock engine, session,
                // user and log level, so the operation runs on behalf of the current user.
                UtilAmbienteDeEjecucion.FuncionesAuxiliares unasFuncionesAuxiliares = new UtilAmbienteDeEjecucion.FuncionesAuxiliares();
                ComponenteEmpresa unComponenteEmpresa = new ComponenteEmpresa(this.mConnectionStringSistema);
                SevenDatos.Empresa unaEmpresa = unComponenteEmpresa.EmpresaGet(pIdEmpresa);
                string IPString = UtilesGral.GetIPString();
                // The fixed names identify this interop layer as the program and class in that
                // environment; the local IP comes from UtilesGral.
                PsigInterfaces.AmbienteDeEjecucion unAmbiente = unasFuncionesAuxiliares.GetAmbienteDeEjecucion(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, this.mIdSesion, this.mIdUsuario, unaEmpresa, "Psig6Interoperabilidad", "ManejadorPermisos", null, this.mNivelLogBD, true, true, "Psig6Interoperabilidad", "Psig6Interoperabilidad", IPString);
                // The handler class is resolved by name from configuration through UtilesGral and
                // the manejador factory, then cast to the condition-handler interface.
                PsigInterfaces.IManejadorCondiciones unIManejadorDeCondiciones = (PsigInterfaces.IManejadorCondiciones)EntidadesBases.FactoryManejadores.GetManejador(unAmbiente, UtilesGral.GetManejadorClass("ManejadorCondiciones"), true);
                GenericClases.RetornoNegocio laRespuestaNegocio = null;
                PSIGDatos.condicion unaCondicionPsig = null;
                switch (Operacion)
                {
                    case "Alta":
                        // Alta and Modificar first convert the given code to the newer condition
                        // object with GetCondicion7FromCondicion6; Eliminar passes the code
                        // itself.
                        unaCondicionPsig = new CondicionesLib.Utils(unAmbiente).GetCondicion7FromCondicion6(CodigoCondicion);
                        laRespuestaNegocio = unIManejadorDeCondiciones.CreateCondicion(pIdEmpresa, unaCondicionPsig);
                        break;

                    case "Modificar":
                        unaCondicionPsig = new CondicionesLib.Utils(unAmbiente).GetCondicion7FromCondicion6(CodigoCondicion);
                        laRespuestaNegocio = unIManejadorDeCondiciones.UpdateCondicion(pIdEmpresa, unaCondicionPsig);
                        break;

                    case "Eliminar":
                        laRespuestaNegocio = unIManejadorDeCondiciones.DeleteCondicion(pIdEmpresa, CodigoCondicion);
                        break;
                }
                // An empty SCodigo counts as success and leaves code 0; a non-empty one is taken
                // as the error code.
                if (!string.IsNullOrEmpty(laRespuestaNegocio.SCodigo))
                {
                    int codigoError;
                    // A numeric code is returned with its own description, for example SCodigo "5"
                    // gives CodigoError 5 and GetDescription(5). A non-numeric code throws below
                    // and ends as CodigoError 1.
                    if (Int32.TryParse(laRespuestaNegocio.SCodigo, out codigoError))
                    {
                        respuesta.CodigoError = codigoError;
                        respuesta.Descripcion = CtesRespuestasDadas.GetDescription(codigoError);
                    }
                    else
                    {
                        throw new System.Exception("El error no corresponde a ninguna de las clases definidas para esta entidad.");
                    }
                    return respuesta;
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                // The audited process name follows the operation, so each public entry point
                // appears under its own name.
                switch (Operacion)
                {
                    case "Alta":
                        AuditarError("Condicion", "AltaCondicion", ex.Message, UtilesGral.GetWholeMessage(ex));
                        break;

                    case "Modificar":
                        AuditarError("Condicion", "ModificarCondicion", ex.Message, UtilesGral.GetWholeMessage(ex));
                        break;

                    case "Eliminar":
                        AuditarError("Condicion", "EliminarCondicion", ex.Message, UtilesGral.GetWholeMessage(ex));
                        break;
                }
                return respuesta;
            }
            return respuesta;
        }
        #endregion Auxiliares
        #endregion Condiciones

        #region LinscomPermisos

        /// <summary>
        /// Registers a new system action from a PSIG action line. An existing action with the same
        /// PSIG code returns ErrorExisteDato; otherwise the action is built from the line's
        /// permissions, its execute functions are loaded, and it is inserted.
        /// </summary>
        public Retorno AltaLinsCom(Utilidades.PsigLinscom pPsigLinsCom)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteAccionSistema unComponenteAccionSistema;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteAccionSistema", "CrearComponenteAccionSistema", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteAccionSistema = new ComponenteAccionSistema(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteAccionSistema.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionSistema", "AltaLinsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                // Only existence is checked, through the first match of the PSIG code; any match
                // blocks the insert.
                var AccionSistemaEncontrada = unComponenteAccionSistema.AccionSistemaGetAccionPsig(pPsigLinsCom.Accion).FirstOrDefault();
                if (AccionSistemaEncontrada != null)
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorExisteDato);
                    return respuesta;
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("linsCom", "AltaLinsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                AyudantePsigLinscom unAyuda = new AyudantePsigLinscom();
                // AyudantePsigLinscom builds the action from the line's permissions and then
                // attaches the functions to run, in that order, before the insert.
                SevenDatos.AccionSistema unaAccionSistema = unAyuda.GetAccionSistema(pPsigLinsCom.GetPsigPermisos());
                unAyuda.CargarFuncionesEjecutarJson(pPsigLinsCom, unaAccionSistema);
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                unComponenteAccionSistema.Insert(unaAccionSistema, ListaErrores, "Agregar LinsCom");
                if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                {
                    respuesta.CodigoError = 1;
                    respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    return respuesta;
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("linsCom", "AltaLinsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Always returns CodigoError 1 with a fixed text; changes are made by BajaLinsCom followed
        /// by AltaLinsCom.
        /// </summary>
        public Retorno ModificarLinsCom()
        {
            Retorno respuesta = new Retorno();
            try
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = "Operación No Implementada. Se acordó resolver todo con el Alta y la Baja de LinsCom";
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Defscom", "ModificarDefsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Deletes the first system action whose PSIG code matches; no match returns
        /// ErrorNOExisteDato and nothing is deleted.
        /// </summary>
        public Retorno BajaLinsCom(string pCodigo)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteAccionSistema unComponenteAccionSistema;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteAccionSistema", "CrearComponenteAccionSistema", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteAccionSistema = new ComponenteAccionSistema(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteAccionSistema.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionSistema", "BajaLinsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                var AccionSistemaABorrar = unComponenteAccionSistema.AccionSistemaGetAccionPsig(pCodigo).FirstOrDefault();
                if (AccionSistemaABorrar != null)
                {
                    List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                    unComponenteAccionSistema.Delete(AccionSistemaABorrar, ListaErrores, "Eliminar LinsCom");
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                        return respuesta;
                    }
                }
                else
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorNOExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNOExisteDato);
                    return respuesta;
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("linsCom", "BajaLinsCom", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }
        #endregion LinscomPermisos

        #region ParametroGlobalEmpresaUsuario
        /// <summary>
        /// Reads a global per-company user parameter, looking it up under the generic company of
        /// the given company's installation rather than under the company itself. A missing
        /// parameter returns ErrorNOExisteDato.
        /// </summary>
        public RetornoString GetParametroGlobalEmpresaUsuario(long pIdEmpresa, string pNombreParametro)
        {
            RetornoString respuesta = new RetornoString();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteEmpresa unComponenteEmpresa;
            SevenDatos.Empresa unaEmpresa;
            ComponenteParametroGlobalEmpresaUsuario unComponenteParametroGlobalEmpresaUsuario;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteEmpresa", "CrearComponenteEmpresa", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteEmpresa = new ComponenteEmpresa(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema);
                unComponenteEmpresa.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponenteEmpresa;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponenteEmpresa);
                AuditarError("Empresa", "GetParametroGlobalEmpresaUsuario", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            // Runs outside any try: an exception from EmpresaGet, and the PsigException thrown
            // below for a missing company, reach the caller instead of being returned as a code.
            unaEmpresa = unComponenteEmpresa.EmpresaGet(pIdEmpresa);
            if (unaEmpresa == null)
            {
                // The company component is disposed before throwing, because the finally block
                // below is not reached from here.
                unComponenteEmpresa.Dispose();
                throw new PsigException(ConstantesEmpresa.GetDescripcion(ConstantesEmpresa.NoExisteEmpresa), ConstantesEmpresa.NoExisteEmpresa);
            }
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteParametroGlobalEmpresaUsuario", "CrearComponenteParametroGlobalEmpresaUsuario", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema);
                unComponenteParametroGlobalEmpresaUsuario.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponenteParametroGlobalEmpresaUsuario;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponenteParametroGlobalEmpresaUsuario);
                AuditarError("ParametroGlobalEmpresaUsuario", "GetParametroGlobalEmpresaUsuario", ex.Message, UtilesGral.GetWholeMessage(ex));
                // The second component failed to build, so only the first one is disposed before
                // returning.
                unComponenteEmpresa.Dispose();
                return respuesta;
            }
            try
            {
                // Parameters are keyed by the installation's generic company id, so every company
                // of one installation sees the same value.
                var ParamGlobalEmpUsu = unComponenteParametroGlobalEmpresaUsuario.ParametroGetPorNombre(unaEmpresa.Instalacion.IdEmpresaGenerica, pNombreParametro);
                if (ParamGlobalEmpUsu != null)
                {
                    respuesta.Valor = ParamGlobalEmpUsu.Valor;
                }
                else
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorNOExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNOExisteDato);
                    // This return still runs the finally block, which disposes both components.
                    return respuesta;
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("ParametroGlobalEmpresaUsuario", "GetParametroGlobalEmpresaUsuario", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            finally
            {
                // Both components were created by this point, so the finally disposes them on
                // every path past the second construction.
                unComponenteEmpresa.Dispose();
                unComponenteParametroGlobalEmpresaUsuario.Dispose();
            }
            return respuesta;
        }
        #endregion ParametroGlobalEmpresaUsuario

        #region Permisos
        /// <summary>
        /// Lists the actions defined for an entity as (IdAccionEntidad, Accion) pairs. The
        /// components are disposed in finally whether or not the lookup fails.
        /// </summary>
        public RetornoGetAcciones GetAcciones(string pEntidad)
        {
            RetornoGetAcciones respuesta = new RetornoGetAcciones();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteEntidad unComponenteEntidad = null;
            ComponenteAccionEntidad unComponenteAccionEntidad = null;
            try
            {
                unComponenteEntidad = new ComponenteEntidad(this.mConnectionStringSistema);
                SevenDatos.Entidad unaEntidadAuxiliar = unComponenteEntidad.EntidadGet(pEntidad);
                unComponenteAccionEntidad = new ComponenteAccionEntidad(this.mConnectionStringSistema);
                // All action-entity rows are read and then filtered to the ones whose IdEntidad
                // matches this entity.
                foreach (AccionEntidad unaAccionEntidad in unComponenteAccionEntidad.AccionEntidadGetAll().Where(ae => ae.IdEntidad == unaEntidadAuxiliar.IdEntidad).ToList())
                {
                    respuesta.ListaAcciones.Add(new Tuple<long, string>(unaAccionEntidad.IdAccionEntidad, unaAccionEntidad.Accion));
                }
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionEntidad", "GetAcciones", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            finally
            {
                // Null checks are needed because a constructor may have thrown before a component
                // was assigned.
                if (unComponenteEntidad != null)
                {
                    unComponenteEntidad.Dispose();
                }
                if (unComponenteAccionEntidad != null)
                {
                    unComponenteAccionEntidad.Dispose();
                }
            }
            return respuesta;
        }

        /// <summary>
        /// Lists a company's roles as (IdRolEmpresa, NombreRol) pairs; the company component is
        /// disposed in finally.
        /// </summary>
        public RetornoGetRoles GetRoles(long pIdEmpresa)
        {
            RetornoGetRoles respuesta = new RetornoGetRoles();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteEmpresa unComponenteEmpresa = null;
            try
            {
                unComponenteEmpresa = new ComponenteEmpresa(this.mConnectionStringSistema);
                foreach (RolEmpresa unRolEmpresa in unComponenteEmpresa.EmpresaGetRoles(pIdEmpresa).ToList())
                {
                    respuesta.ListaRoles.Add(new Tuple<long, string>(unRolEmpresa.IdRolEmpresa, unRolEmpresa.NombreRol));
                }
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("RolEmpresa", "GetRoles", e.Message, UtilesGral.GetWholeMessage(e), pIdEmpresa);
                return respuesta;
            }
            finally
            {
                if (unComponenteEmpresa != null)
                {
                    unComponenteEmpresa.Dispose();
                }
            }
            return respuesta;
        }

        /// <summary>
        /// For each role of the company, reports the permissions the role holds on one datum of an
        /// entity. A role is included only if the datum is present under at least one of its
        /// actions for that entity; it then gets one item per action, with the datum's positive
        /// criterion where a datum row exists.
        /// </summary>
        public RetornoGetPermisos GetPermisos(long pIdEmpresa, string pEntidad, string pDato)
        {
            RetornoGetPermisos respuesta = new RetornoGetPermisos();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteEmpresa unComponenteEmpresa = null;
            ComponenteAccionEntidadRolEmpresa unComponenteAccionEntidadRolEmpresa = null;
            ComponenteEntidad unComponenteEntidad = null;
            try
            {
                unComponenteEmpresa = new ComponenteEmpresa(this.mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa = new ComponenteAccionEntidadRolEmpresa(this.mConnectionStringSistema);
                unComponenteEntidad = new ComponenteEntidad(this.mConnectionStringSistema);

                // The entity is resolved once and its id is reused for every role.
                SevenDatos.Entidad unaEntidad = unComponenteEntidad.EntidadGet(pEntidad);
                foreach (RolEmpresa unRolEmpresa in unComponenteEmpresa.EmpresaGetRoles(pIdEmpresa).ToList())
                {
                    // Action rows of this role on this entity; an empty list means the role has no
                    // link to the entity and it is skipped.
                    List<AccionEntidadRolEmpresa> unaListaAccionEntidadXRol = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaGet(unRolEmpresa.IdRolEmpresa, unaEntidad.IdEntidad);
                    bool EncontreElDato = false;
                    foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in unaListaAccionEntidadXRol)
                    {
                        // Stops at the first action holding the datum; one hit is enough to
                        // include the role.
                        EncontreElDato = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaDatoExiste(unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa, pDato);
                        if (EncontreElDato)
                        {
                            break;
                        }
                    }
                    if (EncontreElDato)
                    {
                        PermisoPsig6 unaRespuestaPermisoPsig6 = new PermisoPsig6();
                        unaRespuestaPermisoPsig6.IdRolEmpresa = unRolEmpresa.IdRolEmpresa;

                        // All of the role's actions are listed, not only the ones holding the
                        // datum. Example: actions ALTA and BAJA, datum "X" only under ALTA with
                        // criterion true, gives items ALTA=true and BAJA with Criterio left unset.
                        foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in unaListaAccionEntidadXRol)
                        {
                            PermisoPsig6Item unItemPermiso = new PermisoPsig6Item();
                            unItemPermiso.CodigoAccion = unaAccionEntidadRolEmpresa.AccionEntidad.Accion;
                            // The datum row decides the per-datum criterion; when absent, the item
                            // keeps its default Criterio.
                            var DatoHeredero = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaDatoGet(unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa, pDato);
                            if (DatoHeredero != null)
                            {
                                unItemPermiso.Criterio = DatoHeredero.CriterioAuthPositivo;
                            }
                            unaRespuestaPermisoPsig6.listaPermisoItem.Add(unItemPermiso);
                        }
                        respuesta.ListaPermisoPsig6.Add(unaRespuestaPermisoPsig6);
                    }
                }
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionEntidadRolEmpresa", "GetPermisos", e.Message, UtilesGral.GetWholeMessage(e), pIdEmpresa);
                return respuesta;
            }
            finally
            {
                if (unComponenteEmpresa != null)
                {
                    unComponenteEmpresa.Dispose();
                }
                if (unComponenteAccionEntidadRolEmpresa != null)
                {
                    unComponenteAccionEntidadRolEmpresa.Dispose();
                }
                if (unComponenteEntidad != null)
                {
                    unComponenteEntidad.Dispose();
                }
            }
            return respuesta;
        }

        /// <summary>
        /// Reports, for each company role linked to the entity, the entity-wide criterion of each
        /// of its actions. Unlike GetPermisos no datum is involved; the criterion comes from the
        /// action-role row itself.
        /// </summary>
        public RetornoGetPermisos GetPermisoTodos(long pIdEmpresa, string pEntidad)
        {
            RetornoGetPermisos respuesta = new RetornoGetPermisos();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteEmpresa unComponenteEmpresa = null;
            ComponenteAccionEntidadRolEmpresa unComponenteAccionEntidadRolEmpresa = null;
            ComponenteEntidad unComponenteEntidad = null;
            try
            {
                unComponenteEmpresa = new ComponenteEmpresa(this.mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa = new ComponenteAccionEntidadRolEmpresa(this.mConnectionStringSistema);
                unComponenteEntidad = new ComponenteEntidad(this.mConnectionStringSistema);

                SevenDatos.Entidad unaEntidad = unComponenteEntidad.EntidadGet(pEntidad);
                foreach (RolEmpresa unRolEmpresa in unComponenteEmpresa.EmpresaGetRoles(pIdEmpresa).ToList())
                {
                    List<AccionEntidadRolEmpresa> unaListaAccionEntidadXRol = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaGet(unRolEmpresa.IdRolEmpresa, unaEntidad.IdEntidad);
                    // Roles with no action rows on the entity are not linked to it and are left
                    // out.
                    if (unaListaAccionEntidadXRol.Count > 0)
                    {
                        PermisoPsig6 unaRespuestaPermisoPsig6 = new PermisoPsig6();
                        unaRespuestaPermisoPsig6.IdRolEmpresa = unRolEmpresa.IdRolEmpresa;
                        foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in unaListaAccionEntidadXRol)
                        {
                            PermisoPsig6Item unItemPermiso = new PermisoPsig6Item();
                            unItemPermiso.CodigoAccion = unaAccionEntidadRolEmpresa.AccionEntidad.Accion;
                            // The entity-wide criterion is nullable; null means no general rule is
                            // set for that action.
                            unItemPermiso.Criterio = unaAccionEntidadRolEmpresa.CriterioAuthPositivo;
                            unaRespuestaPermisoPsig6.listaPermisoItem.Add(unItemPermiso);
                        }
                        respuesta.ListaPermisoPsig6.Add(unaRespuestaPermisoPsig6);
                    }
                }
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionEntidadRolEmpresa", "GetPermisoTodos", e.Message, UtilesGral.GetWholeMessage(e), pIdEmpresa);
                return respuesta;
            }
            finally
            {
                if (unComponenteEmpresa != null)
                {
                    unComponenteEmpresa.Dispose();
                }
                if (unComponenteAccionEntidadRolEmpresa != null)
                {
                    unComponenteAccionEntidadRolEmpresa.Dispose();
                }
                if (unComponenteEntidad != null)
                {
                    unComponenteEntidad.Dispose();
                }
            }
            return respuesta;
        }

        /// <summary>
        /// Grants a role permissions on one datum of an entity. If the role is not yet linked to
        /// the entity, the link is created first; then the datum is added to each of the role's
        /// actions with the criteria from the given line.
        /// </summary>
        public Retorno AddPermisos(string pEntidad, string pDato, PermisoPsig6 pUnaLineaPermiso)
        {
            // An unknown entity name stops the method with ErrorNoExisteEntidad before any change
            // is made.
            SevenDatos.Entidad unaEntidad = GetEntidad(pEntidad);
            if (unaEntidad == null)
            {
                Retorno respuestaErrorEntidadNull = new Retorno();
                respuestaErrorEntidadNull.CodigoError = CtesRespuestasDadas.ErrorNoExisteEntidad;
                respuestaErrorEntidadNull.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNoExisteEntidad);
                AuditarError("AddPermisos", "AddPermisos", respuestaErrorEntidadNull.Descripcion, respuestaErrorEntidadNull.Descripcion);
                return respuestaErrorEntidadNull;

            }
            // A link exists when the role has at least one action row on the entity; creating it
            // adds those rows so the datum has somewhere to go.
            if (!ExisteRelacionRolEntidad(pUnaLineaPermiso.IdRolEmpresa, unaEntidad.IdEntidad))
            {
                Retorno respuestaAddRelacionRolEntidad = AltaRolEmpresaEntidad(pUnaLineaPermiso.IdRolEmpresa, unaEntidad.IdEntidad);
                if (respuestaAddRelacionRolEntidad.CodigoError != 0)
                {
                    // A failed link creation is returned as is and no datum is added.
                    return respuestaAddRelacionRolEntidad;
                }
            }
            // The add itself refuses with ErrorExisteDato when the datum is already present under
            // any of the role's actions.
            return AddPermisoEnAccionesDelRol(unaEntidad.IdEntidad, pDato, pUnaLineaPermiso);
        }

        /// <summary>
        /// Changes the criteria a role holds on one datum of an entity. Unlike AddPermisos, a
        /// missing role-entity link is an error here, as is a datum that is not present.
        /// </summary>
        public Retorno UpdatePermisos(string pEntidad, string pDato, PermisoPsig6 pUnaLineaPermiso)
        {
            SevenDatos.Entidad unaEntidad = GetEntidad(pEntidad);
            if (unaEntidad == null)
            {
                Retorno respuestaErrorEntidadNull = new Retorno();
                respuestaErrorEntidadNull.CodigoError = CtesRespuestasDadas.ErrorNoExisteEntidad;
                respuestaErrorEntidadNull.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNoExisteEntidad);
                AuditarError("UpdatePermisos", "UpdatePermisos", respuestaErrorEntidadNull.Descripcion, respuestaErrorEntidadNull.Descripcion);
                return respuestaErrorEntidadNull;

            }
            if (!ExisteRelacionRolEntidad(pUnaLineaPermiso.IdRolEmpresa, unaEntidad.IdEntidad))
            {
                Retorno Respuesta = new Retorno();
                Respuesta.CodigoError = CtesRespuestasDadas.ErrorNoExisteRelacionEntidadRol;
                Respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNoExisteRelacionEntidadRol);
                AuditarError("UpdatePermisos", "UpdatePermisos", Respuesta.Descripcion, Respuesta.Descripcion);
                return Respuesta;
            }
            return UpdatePermisoEnAccionesDelRol(unaEntidad.IdEntidad, pDato, pUnaLineaPermiso);
        }

        /// <summary>
        /// Removes one datum from all of a role's actions on an entity; the entity must exist, the
        /// role must be linked to it, and the datum must be present.
        /// </summary>
        public Retorno RemovePermisos(string pEntidad, string pDato, long pIdRolEmpresa)
        {
            SevenDatos.Entidad unaEntidad = GetEntidad(pEntidad);
            if (unaEntidad == null)
            {
                Retorno respuestaErrorEntidadNull = new Retorno();
                respuestaErrorEntidadNull.CodigoError = CtesRespuestasDadas.ErrorNoExisteEntidad;
                respuestaErrorEntidadNull.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNoExisteEntidad);
                AuditarError("RemovePermisos", "RemovePermisos", respuestaErrorEntidadNull.Descripcion, respuestaErrorEntidadNull.Descripcion);
                return respuestaErrorEntidadNull;

            }
            if (!ExisteRelacionRolEntidad(pIdRolEmpresa, unaEntidad.IdEntidad))
            {
                Retorno Respuesta = new Retorno();
                Respuesta.CodigoError = CtesRespuestasDadas.ErrorNoExisteRelacionEntidadRol;
                Respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNoExisteRelacionEntidadRol);
                AuditarError("RemovePermisos", "RemovePermisos", Respuesta.Descripcion, Respuesta.Descripcion);
                return Respuesta;
            }
            return RemovePermisoEnAccionesDelRol(unaEntidad.IdEntidad, pDato, pIdRolEmpresa);
        }

        /// <summary>
        /// Sets a role's entity-wide criteria, but only when the role is not yet linked to the
        /// entity: the link is created and the criteria written. An existing link returns
        /// ErrorExistePesosTodos, so later changes go through UpdatePermisoTodos.
        /// </summary>
        public Retorno AddPermisoTodos(string pEntidad, PermisoPsig6 pUnaLineaPermiso)
        {
            SevenDatos.Entidad unaEntidad = GetEntidad(pEntidad);
            if (unaEntidad == null)
            {
                Retorno respuestaErrorEntidadNull = new Retorno();
                respuestaErrorEntidadNull.CodigoError = CtesRespuestasDadas.ErrorNoExisteEntidad;
                respuestaErrorEntidadNull.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNoExisteEntidad);
                AuditarError("AddPermisoTodos", "AddPermisoTodos", respuestaErrorEntidadNull.Descripcion, respuestaErrorEntidadNull.Descripcion);
                return respuestaErrorEntidadNull;

            }
            if (!ExisteRelacionRolEntidad(pUnaLineaPermiso.IdRolEmpresa, unaEntidad.IdEntidad))
            {
                Retorno respuestaAddRelacionRolEntidad = AltaRolEmpresaEntidad(pUnaLineaPermiso.IdRolEmpresa, unaEntidad.IdEntidad);
                if (respuestaAddRelacionRolEntidad.CodigoError != 0)
                {
                    return respuestaAddRelacionRolEntidad;
                }
                // Runs only right after the link was created, so the criteria land on the freshly
                // created action rows.
                return UpdatePesosTodosEnAccionesDelRol(unaEntidad.IdEntidad, pUnaLineaPermiso);
            }
            Retorno Respuesta = new Retorno();
            Respuesta.CodigoError = CtesRespuestasDadas.ErrorExistePesosTodos;
            Respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorExistePesosTodos);
            AuditarError("AddPermisoTodos", "AddPermisoTodos", Respuesta.Descripcion, Respuesta.Descripcion);
            return Respuesta;

        }

        /// <summary>
        /// Rewrites the entity-wide criteria of a role that is already linked to the entity;
        /// otherwise returns ErrorNoExisteRelacionEntidadRol.
        /// </summary>
        public Retorno UpdatePermisoTodos(string pEntidad, PermisoPsig6 pUnaLineaPermiso)
        {
            SevenDatos.Entidad unaEntidad = GetEntidad(pEntidad);
            if (unaEntidad == null)
            {
                Retorno respuestaErrorEntidadNull = new Retorno();
                respuestaErrorEntidadNull.CodigoError = CtesRespuestasDadas.ErrorNoExisteEntidad;
                respuestaErrorEntidadNull.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNoExisteEntidad);
                AuditarError("UpdatePermisoTodos", "UpdatePermisoTodos", respuestaErrorEntidadNull.Descripcion, respuestaErrorEntidadNull.Descripcion);
                return respuestaErrorEntidadNull;

            }
            if (ExisteRelacionRolEntidad(pUnaLineaPermiso.IdRolEmpresa, unaEntidad.IdEntidad))
            {
                return UpdatePesosTodosEnAccionesDelRol(unaEntidad.IdEntidad, pUnaLineaPermiso);
            }
            Retorno Respuesta = new Retorno();
            Respuesta.CodigoError = CtesRespuestasDadas.ErrorNoExisteRelacionEntidadRol;
            Respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNoExisteRelacionEntidadRol);
            AuditarError("UpdatePermisoTodos", "UpdatePermisoTodos", Respuesta.Descripcion, Respuesta.Descripcion);
            return Respuesta;
        }

        /// <summary>
        /// Clears the entity-wide criteria of a linked role by setting each to null; the action
        /// rows and any per-datum entries stay.
        /// </summary>
        public Retorno RemovePermisoTodos(string pEntidad, long pIdRolEmpresa)
        {
            SevenDatos.Entidad unaEntidad = GetEntidad(pEntidad);
            if (unaEntidad == null)
            {
                Retorno respuestaErrorEntidadNull = new Retorno();
                respuestaErrorEntidadNull.CodigoError = CtesRespuestasDadas.ErrorNoExisteEntidad;
                respuestaErrorEntidadNull.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNoExisteEntidad);
                AuditarError("UpdatePermisoTodos", "UpdatePermisoTodos", respuestaErrorEntidadNull.Descripcion, respuestaErrorEntidadNull.Descripcion);
                return respuestaErrorEntidadNull;

            }
            if (ExisteRelacionRolEntidad(pIdRolEmpresa, unaEntidad.IdEntidad))
            {
                return RemovePesosTodosEnAccionesDelRol(unaEntidad.IdEntidad, pIdRolEmpresa);
            }
            Retorno Respuesta = new Retorno();
            Respuesta.CodigoError = CtesRespuestasDadas.ErrorNoExisteRelacionEntidadRol;
            Respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNoExisteRelacionEntidadRol);
            AuditarError("UpdatePermisoTodos", "UpdatePermisoTodos", Respuesta.Descripcion, Respuesta.Descripcion);
            return Respuesta;
        }

        /// <summary>
        /// Removes a datum from every action row of a role on an entity, provided it appears under
        /// at least one of them; otherwise returns ErrorNOExisteDato.
        /// </summary>
        private Retorno RemovePermisoEnAccionesDelRol(long pIdEntidad, string pDato, long pIdRolEmpresa)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteAccionEntidadRolEmpresa unComponenteAccionEntidadRolEmpresa;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "RemovePermisos", "RemovePermisos", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                // The component is created with notification and lock engine so the removal is
                // traced under the "RemovePermisos" process name.
                unComponenteAccionEntidadRolEmpresa = new ComponenteAccionEntidadRolEmpresa(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteAccionEntidadRolEmpresa.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponente;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponente);
                AuditarError("RemovePermisos", "RemovePermisos", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                // The component receives the user row for mIdUsuario, so the removal runs with
                // whichever user this instance currently holds; the helper user component is
                // disposed right after.
                ComponenteUsuario unComponenteUsuario = new ComponenteUsuario(this.mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa.Usuario = unComponenteUsuario.UsuarioGet(this.mIdUsuario);
                unComponenteUsuario.Dispose();
                List<AccionEntidadRolEmpresa> unaListaAccionEntidadXRol = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaGet(pIdRolEmpresa, pIdEntidad);
                bool EncontreElDato = false;
                // The datum is looked for across all of the role's actions; finding it under one
                // is enough to remove it from all.
                foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in unaListaAccionEntidadXRol)
                {
                    EncontreElDato = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaDatoExiste(unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa, pDato);
                    if (EncontreElDato)
                    {
                        break;
                    }
                }
                if (EncontreElDato)
                {
                    List<AccionEntidadRolEmpresa> ListaAccionesSobreDatos = new List<AccionEntidadRolEmpresa>();
                    foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in unaListaAccionEntidadXRol)
                    {
                        // New objects are built holding only the ids and one datum row with the
                        // value, and are handed to the component instead of the tracked rows
                        // themselves.
                        SevenDatos.AccionEntidadRolEmpresa unaAccionSobreDato = new AccionEntidadRolEmpresa();
                        unaAccionSobreDato.IdAccionEntidad = unaAccionEntidadRolEmpresa.IdAccionEntidad;
                        unaAccionSobreDato.IdAccionEntidadRolEmpresa = unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa;
                        unaAccionSobreDato.IdRolEmpresa = unaAccionEntidadRolEmpresa.IdRolEmpresa;
                        unaAccionSobreDato.AccionEntidadRolEmpresaDato.Add(new AccionEntidadRolEmpresaDato()
                        {
                            IdAccionEntidadRolEmpresa = unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa,
                            Valor = pDato
                        });
                        ListaAccionesSobreDatos.Add(unaAccionSobreDato);
                    }
                    List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                    // The component performs the removal for every listed action and reports
                    // problems in ListaErrores rather than throwing.
                    unComponenteAccionEntidadRolEmpresa.EliminarDatoEnAccionEntidadRolEmpresa(ListaAccionesSobreDatos, ListaErrores);
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                }
                else
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorNOExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNOExisteDato);
                    // Returning from the try still runs the finally, so the component is disposed
                    // on this path too.
                    return respuesta;
                }
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionEntidad", "UpdatePermisos", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            finally
            {
                // Disposed on every path after creation, including the early returns above.
                unComponenteAccionEntidadRolEmpresa.Dispose();
            }
            return respuesta;
        }

        /// <summary>
        /// Rewrites the criterion of one datum in each of a role's actions, taking each action's
        /// criterion from the matching item of the line. The datum must already exist under some
        /// action, otherwise ErrorNOExisteDato is returned.
        /// </summary>
        private Retorno UpdatePermisoEnAccionesDelRol(long pIdEntidad, string pDato, PermisoPsig6 pUnaLineaPermiso)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteAccionEntidadRolEmpresa unComponenteAccionEntidadRolEmpresa;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "UpdatePermisos", "UpdatePermisos", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa = new ComponenteAccionEntidadRolEmpresa(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteAccionEntidadRolEmpresa.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponente;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponente);
                AuditarError("UpdatePermisos", "UpdatePermisos", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                ComponenteUsuario unComponenteUsuario = new ComponenteUsuario(this.mConnectionStringSistema);
                // Same user binding as in the other permission helpers: the component gets the
                // user row for mIdUsuario.
                unComponenteAccionEntidadRolEmpresa.Usuario = unComponenteUsuario.UsuarioGet(this.mIdUsuario);
                unComponenteUsuario.Dispose();
                List<AccionEntidadRolEmpresa> unaListaAccionEntidadXRol = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaGet(pUnaLineaPermiso.IdRolEmpresa, pIdEntidad);
                bool EncontreElDato = false;
                foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in unaListaAccionEntidadXRol)
                {
                    EncontreElDato = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaDatoExiste(unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa, pDato);
                    if (EncontreElDato)
                    {
                        break;
                    }
                }
                if (EncontreElDato)
                {
                    List<AccionesSobreDatos> ListaAccionesSobreDatos = new List<AccionesSobreDatos>();
                    foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in unaListaAccionEntidadXRol)
                    {
                        AccionesSobreDatos unaAccionSobreDato = new AccionesSobreDatos();
                        unaAccionSobreDato.IdAccionEntidadRolEmpresa = unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa;
                        // Items are matched to actions by action code. Example: a line with only
                        // ALTA=true on a role with actions ALTA and BAJA gives ALTA true and BAJA
                        // null.
                        var lineaDato = pUnaLineaPermiso.listaPermisoItem.Where(pp => pp.CodigoAccion == unaAccionEntidadRolEmpresa.AccionEntidad.Accion).FirstOrDefault();
                        // An action with no item in the line gets null, so the update also clears
                        // criteria that the line leaves out.
                        bool? criterio = null;
                        if (lineaDato != null)
                        {
                            criterio = lineaDato.Criterio;
                        }
                        unaAccionSobreDato.ListaDatos.Add(new DatoSeleccionado()
                        {
                            Dato = pDato,
                            IsSelected = criterio
                        });
                        ListaAccionesSobreDatos.Add(unaAccionSobreDato);
                    }
                    List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                    // Both the tracked rows and the per-datum selections are passed, so the
                    // component can apply the datum changes to the rows it loaded.
                    unComponenteAccionEntidadRolEmpresa.GuardarCambiosEnAccionEntidadRolEmpresa(unaListaAccionEntidadXRol, ListaAccionesSobreDatos, ListaErrores);
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                }
                else
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorNOExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNOExisteDato);
                    return respuesta;
                }
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionEntidad", "UpdatePermisos", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            finally
            {
                unComponenteAccionEntidadRolEmpresa.Dispose();
            }
            return respuesta;
        }

        /// <summary>
        /// Adds a datum to every action row of a role on an entity with the criteria from the line.
        /// It refuses with ErrorExisteDato when the datum is already present under any of the
        /// role's actions, which prevents duplicates.
        /// </summary>
        private Retorno AddPermisoEnAccionesDelRol(long pIdEntidad, string pDato, PermisoPsig6 pUnaLineaPermiso)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteAccionEntidadRolEmpresa unComponenteAccionEntidadRolEmpresa;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "AddPermisos", "AddPermisos", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa = new ComponenteAccionEntidadRolEmpresa(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteAccionEntidadRolEmpresa.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponente;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponente);
                AuditarError("AddPermisos", "AddPermisos", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                ComponenteUsuario unComponenteUsuario = new ComponenteUsuario(this.mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa.Usuario = unComponenteUsuario.UsuarioGet(this.mIdUsuario);
                unComponenteUsuario.Dispose();
                List<AccionEntidadRolEmpresa> unaListaAccionEntidadXRol = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaGet(pUnaLineaPermiso.IdRolEmpresa, pIdEntidad);
                bool EncontreElDato = false;
                foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in unaListaAccionEntidadXRol)
                {
                    EncontreElDato = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaDatoExiste(unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa, pDato);
                    if (EncontreElDato)
                    {
                        break;
                    }
                }
                // With no action rows at all, the search finds nothing and an empty selection list
                // is still handed to the component.
                if (!EncontreElDato)
                {
                    List<AccionesSobreDatos> ListaAccionesSobreDatos = new List<AccionesSobreDatos>();
                    foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in unaListaAccionEntidadXRol)
                    {
                        AccionesSobreDatos unaAccionSobreDato = new AccionesSobreDatos();
                        unaAccionSobreDato.IdAccionEntidadRolEmpresa = unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa;
                        // Criteria are paired with actions by code as in
                        // UpdatePermisoEnAccionesDelRol; unlisted actions get null.
                        var lineaDato = pUnaLineaPermiso.listaPermisoItem.Where(pp => pp.CodigoAccion == unaAccionEntidadRolEmpresa.AccionEntidad.Accion).FirstOrDefault();
                        bool? criterio = null;
                        if (lineaDato != null)
                        {
                            criterio = lineaDato.Criterio;
                        }
                        unaAccionSobreDato.ListaDatos.Add(new DatoSeleccionado()
                        {
                            Dato = pDato,
                            IsSelected = criterio
                        });
                        ListaAccionesSobreDatos.Add(unaAccionSobreDato);
                    }
                    List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                    unComponenteAccionEntidadRolEmpresa.AgregarDatoEnAccionEntidadRolEmpresa(unaListaAccionEntidadXRol, ListaAccionesSobreDatos, ListaErrores);
                    if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                    {
                        respuesta.CodigoError = 1;
                        respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                    }
                }
                else
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorExisteDato);
                    return respuesta;
                }
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionEntidad", "AddPermisos", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            finally
            {
                unComponenteAccionEntidadRolEmpresa.Dispose();
            }
            return respuesta;
        }

        /// <summary>
        /// Writes the entity-wide criterion of each of the role's action rows from the matching
        /// line item, or null where the line has no item for that action. No per-datum entries are
        /// touched.
        /// </summary>
        private Retorno UpdatePesosTodosEnAccionesDelRol(long pIdEntidad, PermisoPsig6 pUnaLineaPermiso)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteAccionEntidadRolEmpresa unComponenteAccionEntidadRolEmpresa;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "UpdatePermisoTodos", "UpdatePermisoTodos", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa = new ComponenteAccionEntidadRolEmpresa(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteAccionEntidadRolEmpresa.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponente;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponente);
                AuditarError("UpdatePermisoTodos", "UpdatePermisoTodos", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                ComponenteUsuario unComponenteUsuario = new ComponenteUsuario(this.mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa.Usuario = unComponenteUsuario.UsuarioGet(this.mIdUsuario);
                unComponenteUsuario.Dispose();
                // The rows are loaded through the same component that saves them, so changing
                // their properties below is what gets saved.
                List<AccionEntidadRolEmpresa> unaListaAccionEntidadXRol = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaGet(pUnaLineaPermiso.IdRolEmpresa, pIdEntidad);        
                foreach (SevenDatos.AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in unaListaAccionEntidadXRol)
                {
                    bool? criterio = null;
                    var lineaDato = pUnaLineaPermiso.listaPermisoItem.Where(pp => pp.CodigoAccion == unaAccionEntidadRolEmpresa.AccionEntidad.Accion).FirstOrDefault();
                    if (lineaDato != null)
                    {
                        criterio = lineaDato.Criterio;
                    }
                    // Every row is overwritten, so an action missing from the line loses any
                    // criterion it had.
                    unaAccionEntidadRolEmpresa.CriterioAuthPositivo = criterio;
                }
                // An empty selection list limits the save to the row-level criteria changed above.
                List<AccionesSobreDatos> ListaAccionesSobreDatos = new List<AccionesSobreDatos>();
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                unComponenteAccionEntidadRolEmpresa.GuardarCambiosEnAccionEntidadRolEmpresa(unaListaAccionEntidadXRol, ListaAccionesSobreDatos, ListaErrores);
                if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                {
                    respuesta.CodigoError = 1;
                    respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                }
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionEntidad", "UpdatePermisos", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            finally
            {
                unComponenteAccionEntidadRolEmpresa.Dispose();
            }
            return respuesta;
        }

        /// <summary>
        /// Clears the entity-wide criterion of each of the role's action rows by setting it to null
        /// and saving, with no per-datum selections.
        /// </summary>
        private Retorno RemovePesosTodosEnAccionesDelRol(long pIdEntidad, long pIdRolEmpresa)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteAccionEntidadRolEmpresa unComponenteAccionEntidadRolEmpresa;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "RemovePermisoTodos", "RemovePermisoTodos", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa = new ComponenteAccionEntidadRolEmpresa(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteAccionEntidadRolEmpresa.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponente;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponente);
                AuditarError("RemovePermisoTodos", "RemovePermisoTodos", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                ComponenteUsuario unComponenteUsuario = new ComponenteUsuario(this.mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa.Usuario = unComponenteUsuario.UsuarioGet(this.mIdUsuario);
                unComponenteUsuario.Dispose();
                List<AccionEntidadRolEmpresa> unaListaAccionEntidadXRol = unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaGet(pIdRolEmpresa, pIdEntidad);

                foreach (SevenDatos.AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in unaListaAccionEntidadXRol)
                {
                    unaAccionEntidadRolEmpresa.CriterioAuthPositivo = null;
                }
                List<AccionesSobreDatos> ListaAccionesSobreDatos = new List<AccionesSobreDatos>();
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                unComponenteAccionEntidadRolEmpresa.GuardarCambiosEnAccionEntidadRolEmpresa(unaListaAccionEntidadXRol, ListaAccionesSobreDatos, ListaErrores);
                if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                {
                    respuesta.CodigoError = 1;
                    respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                }
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionEntidad", "RemovePermisoTodos", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            finally
            {
                unComponenteAccionEntidadRolEmpresa.Dispose();
            }
            return respuesta;
        }

        /// <summary>
        /// Links a role to an entity by having the component add the entity to the role's entity
        /// set, which creates the role's action rows for it. pCriterioGeneral is the initial
        /// general criterion; the callers in this class never pass it, so links start with null.
        /// </summary>
        private Retorno AltaRolEmpresaEntidad(long pIdRolEmpresa, long pIdEntidad, bool? pCriterioGeneral = null)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteAccionEntidadRolEmpresa unComponenteAccionEntidadRolEmpresa;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "AddPermisos", "AddPermisos", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa = new ComponenteAccionEntidadRolEmpresa(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, true);
                unComponenteAccionEntidadRolEmpresa.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponente;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponente);
                AuditarError("AddPermisos", "AddPermisos", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                ComponenteUsuario unComponenteUsuario = new ComponenteUsuario(this.mConnectionStringSistema);
                unComponenteAccionEntidadRolEmpresa.Usuario = unComponenteUsuario.UsuarioGet(this.mIdUsuario);
                unComponenteUsuario.Dispose();
                List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                // AgregarEntidades takes a list, so the single entity is wrapped in a one-element
                // list.
                List<long> EntidadesSeleccionadas = new List<long>();
                EntidadesSeleccionadas.Add(pIdEntidad);
                unComponenteAccionEntidadRolEmpresa.AgregarEntidades(pIdRolEmpresa, EntidadesSeleccionadas, pCriterioGeneral, ListaErrores);
                if (UtilesGral.ExistenErroresDeValidacion(ListaErrores))
                {
                    respuesta.CodigoError = 1;
                    respuesta.Descripcion = UtilesGral.GetMensajeValidacion(ListaErrores);
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("AccionEntidad", "AddPermisos", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            finally
            {
                unComponenteAccionEntidadRolEmpresa.Dispose();
            }
            return respuesta;
        }

        /// <summary>
        /// Looks up an entity by name with a short-lived component that is disposed even when the
        /// lookup throws; the caller handles a null result.
        /// </summary>
        private SevenDatos.Entidad GetEntidad(string pEntidad)
        {
            ComponenteEntidad unComponenteEntidad = new ComponenteEntidad(this.mConnectionStringSistema);
            try
            {
                return unComponenteEntidad.EntidadGet(pEntidad);
            }
            finally
            {
                unComponenteEntidad.Dispose();
            }
        }

        /// <summary>
        /// A role counts as linked to an entity when at least one action-role row exists for the
        /// pair; all the permission entry points use this test.
        /// </summary>
        private bool ExisteRelacionRolEntidad(long pIdRolEmpresa, long pIdEntidad)
        {
            var unComponenteAccionEntidadRolEmpresa = new ComponenteAccionEntidadRolEmpresa(this.mConnectionStringSistema);
            try
            {
                if (unComponenteAccionEntidadRolEmpresa.AccionEntidadRolEmpresaGet(pIdRolEmpresa, pIdEntidad).Count > 0)
                {
                    return true;
                }
                return false;
            }
            finally
            {
                unComponenteAccionEntidadRolEmpresa.Dispose();
            }
        }
        #endregion Permisos

        #region Notificacion MQL
        /// <summary>
        /// Resolves the tracer from the stored class name; every notification object in this class
        /// is built with it.
        /// </summary>
        private ITracerNoWeb GetInstanciaTracer()
        {
            return Utiles.GetITracerNoWeb(mTracerParaNotificacionSistema);
        }

        /// <summary>
        /// Queues a message described by an XML parameter: strips the XML prologue, loads the
        /// document, reads an optional IdEmpresa tag for auditing, and hands the document to the
        /// message component with the current user. Load and queue problems are returned as codes,
        /// and the component is disposed in finally.
        /// </summary>
        public Retorno GenerarMensaje(string parametroXml)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);

            // Stays null when the XML has no IdEmpresa tag, so audits are written without a
            // company.
            long? IdEmpresa = null;
            ComponenteMensajeGeneradoPsig unComponenteMGP;
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "GenerarMensaje", "GenerarMensaje", "", string.IsNullOrEmpty(mTerminalPsig) ? UtilesGral.GetTerminal() : mTerminalPsig, string.IsNullOrEmpty(mIdProceso) ? "1" : mIdProceso, mConnectionStringSistema);
                unComponenteMGP = new ComponenteMensajeGeneradoPsig(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema);
                unComponenteMGP.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoManejarMsgGen;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoManejarMsgGen);
                AuditarError("MensajeGeneradoPsig", "GenerarMensaje", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            try
            {
                // Saco el prologo del xml.
                parametroXml = SevenUtilidades.ManejadorXml.UtilesXML.QuitarPrologo(parametroXml);
                // Cargo el parámetro XML.
                XmlDocument ParamXml;
                // The response is replaced by the load result; on success that object carries
                // CodigoError 0 with no description, and on failure ErrorCargandoXmlMensaje.
                respuesta = CargarParamXml(parametroXml, out ParamXml);
                //Obtengo el IdEmpresa si existe tag
                if (ParamXml.GetElementsByTagName("IdEmpresa").Item(0) != null)
                    IdEmpresa = Convert.ToInt64(ParamXml.GetElementsByTagName("IdEmpresa").Item(0).InnerText);
                else
                    IdEmpresa = null;
                // Nothing is queued unless the XML loaded.
                if (respuesta.CodigoError == 0)
                {
                    List<Tuple<string, Exception>> ListaErrores = new List<Tuple<string, Exception>>();
                    // The current mIdUsuario is passed to the queue, so it records whichever user
                    // this instance holds.
                    unComponenteMGP.EncolarMensaje(ParamXml, ListaErrores, this.mIdUsuario);
                    if (ListaErrores.Count > 0)
                    {
                        respuesta.CodigoError = CtesRespuestasDadas.ErrorFormatoXmlMensaje;
                        respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorFormatoXmlMensaje);
                        string mensajeDeValidacion = null;
                        foreach (Tuple<string, Exception> unError in ListaErrores)
                        {
                            // Builds one line per error from its text; starting from null is fine
                            // because concatenation treats null as empty.
                            mensajeDeValidacion = mensajeDeValidacion + unError.Item1 + System.Environment.NewLine;
                            if (unError.Item2 != null)
                            {
                                // Exception details are appended only to the audited description;
                                // the caller later gets just the list of error texts.
                                respuesta.Descripcion = respuesta.Descripcion + " " + unError.Item2.GetWholeMessage();
                            }
                        }
                        AuditarError("MensajeGeneradoPsig", "GenerarMensaje", respuesta.Descripcion, respuesta.Descripcion, IdEmpresa);
                        // Replaces the description after auditing, so the caller sees only the
                        // validation lines, one per error.
                        respuesta.Descripcion = mensajeDeValidacion;
                    }
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                // On unexpected errors the XML sent is appended to both the returned description
                // and the audit message.
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1) + "\n XML MANDADO: " + parametroXml;
                AuditarError("MensajeGeneradoPsig", "GenerarMensaje", ex.Message + "\n XML MANDADO: " + parametroXml + "\n", UtilesGral.GetWholeMessage(ex), IdEmpresa);
                return respuesta;
            }
            finally
            {
                unComponenteMGP.Dispose();
            }
            return respuesta;
        }

        /// <summary>
        /// Carga parámetro XML
        /// </summary>
        /// <param name="pParamXml">XML a cargar</param>
        /// <param name="pDocParamXml">doc XML</param>
        private Retorno CargarParamXml(string pParamXml, out XmlDocument pDocParamXml)
        {
            Retorno respuesta = new Retorno();
            // Created before the try, so the out parameter holds a document even when loading
            // fails; GenerarMensaje relies on that.
            pDocParamXml = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            pDocParamXml.XmlResolver = null;
            try
            {
                // Every '&' becomes "&amp;" before parsing, so ampersands are read as literal
                // text; for example a text node "A&B" loads as "A&B" instead of failing the parse.
                // The text is encoded as UTF-8 and read from a memory stream.
                System.IO.MemoryStream mStream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(pParamXml.Replace("&", "&amp;")));
                pDocParamXml.Load(mStream);
                return new Retorno() { CodigoError = 0 };
            }
            catch (Exception e)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCargandoXmlMensaje;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCargandoXmlMensaje);
                AuditarError("MensajeGeneradoPsig", "GenerarMensaje", respuesta.Descripcion, e.GetWholeMessage() + System.Environment.NewLine + "Xml Enviado" + System.Environment.NewLine + pParamXml);
                return respuesta;
            }
        }

        #endregion Notificacion MQL

        #region Actualizador

        /// <summary>
        /// Loads a PSIG configuration XML into the database with XMLPM, giving it the installation,
        /// per-company user parameter and global parameter components created here. Each creation
        /// failure returns its own error code; a load failure returns 1. The three components are
        /// disposed in finally once all three exist.
        /// </summary>
        public Retorno GuardarXML(string pXmlParsys, string pPrograma)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            ComponenteInstalacion unComponenteInstalacion;
            ComponenteParametroGlobalEmpresaUsuario unComponenteParametroGlobalEmpresaUsuario;
            ComponenteParametroGlobal unComponenteParametroGlobal;
            try
            {
                // Each component gets its own trace; the terminal and process fall back to the
                // local terminal and "1" when not yet known.
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteParamInstalacion", "_Create", "", string.IsNullOrEmpty(mTerminalPsig) ? UtilesGral.GetTerminal() : mTerminalPsig, string.IsNullOrEmpty(mIdProceso) ? "1" : mIdProceso, mConnectionStringSistema);
                unComponenteInstalacion = new ComponenteInstalacion(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema);
                unComponenteInstalacion.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponenteInstalacion;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponenteInstalacion);
                AuditarError("Instalacion", "GuardarXML", ex.Message, UtilesGral.GetWholeMessage(ex) + " MConnectionStringSistema: " + this.mConnectionStringSistema + " pXmlParsys: " + pXmlParsys);
                return respuesta;
            }
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteParametroGlobalEmpresaUsuario", "CrearComponenteParametroGlobalEmpresaUsuario", "", string.IsNullOrEmpty(mTerminalPsig) ? UtilesGral.GetTerminal() : mTerminalPsig, string.IsNullOrEmpty(mIdProceso) ? "1" : mIdProceso, mConnectionStringSistema);
                unComponenteParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema);
                unComponenteParametroGlobalEmpresaUsuario.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponenteParametroGlobalEmpresaUsuario;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponenteParametroGlobalEmpresaUsuario);
                AuditarError("ParametroGlobalEmpresaUsuario", "GuardarXML", ex.Message, UtilesGral.GetWholeMessage(ex) + " MConnectionStringSistema: " + this.mConnectionStringSistema + " pXmlParsys: " + pXmlParsys);
                return respuesta;
            }
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteParametroGlobal", "CrearComponenteParametroGlobal", "", string.IsNullOrEmpty(mTerminalPsig) ? UtilesGral.GetTerminal() : mTerminalPsig, string.IsNullOrEmpty(mIdProceso) ? "1" : mIdProceso, mConnectionStringSistema);
                unComponenteParametroGlobal = new ComponenteParametroGlobal(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema);
                unComponenteParametroGlobal.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponenteParametroGlobal;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponenteParametroGlobal);
                AuditarError("ParametroGlobal", "GuardarXML", ex.Message, UtilesGral.GetWholeMessage(ex) + " MConnectionStringSistema: " + this.mConnectionStringSistema + " pXmlParsys: " + pXmlParsys);
                return respuesta;
            }
            try
            {
                XMLPM laComponenteXMLPM = new XMLPM(this.mConnectionStringSistema);
                // XMLPM does the parsing and writing through the three components passed in.
                laComponenteXMLPM.AddXmlPM(pXmlParsys, unComponenteInstalacion, unComponenteParametroGlobalEmpresaUsuario, unComponenteParametroGlobal, pPrograma);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("ParametroGlobal", "GuardarXML", ex.Message, UtilesGral.GetWholeMessage(ex) + " MConnectionStringSistema: " + this.mConnectionStringSistema + " pXmlParsys: " + pXmlParsys);
                return respuesta;
            }
            finally
            {
                // Reached only after all three constructions succeeded, since each creation
                // failure returns before this try.
                unComponenteInstalacion.Dispose();
                unComponenteParametroGlobalEmpresaUsuario.Dispose();
                unComponenteParametroGlobal.Dispose();
            }
            return respuesta;
        }

        /// <summary>
        /// Metodo que actualiza la Estructura Sql de configuracion de PSIG en el nuevo oden y ultimo delta sumado o en la actualizacion de la misma.
        /// </summary>
        /// <param name="pXmlParsys">Path del XML</param>
        /// <param name="pPrograma">Programa cargando en Bd</param>
        /// <param name="pIdInstalacion">Id de la instalacion existente</param>
        /// <returns></returns>
        public Retorno UpdateInstalacion(string pXmlParsys, string pPrograma, long pIdInstalacion)
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);

            // de forma temporal le seteo el usuario super Admin para poder escribir en la tabla Traza.
            long idUsuarioTraza = mIdUsuario == -1 ? ComponenteUsuario.IdUsuarioSystem : mIdUsuario;

            ComponenteInstalacion unComponenteInstalacion;
            ComponenteParametroGlobalEmpresaUsuario unComponenteParametroGlobalEmpresaUsuario;
            ComponenteParametroGlobal unComponenteParametroGlobal;


            // Instancio el ComponenteInstalacion.
            try
            {
                var unaTraza = Utiles.ArmarTraza(idUsuarioTraza, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteParamInstalacion", "_Create", "", string.IsNullOrEmpty(mTerminalPsig) ? UtilesGral.GetTerminal() : mTerminalPsig, string.IsNullOrEmpty(mIdProceso) ? "1" : mIdProceso, mConnectionStringSistema);
                unComponenteInstalacion = new ComponenteInstalacion(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema);
                unComponenteInstalacion.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponenteInstalacion;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponenteInstalacion);
                AuditarError("Instalacion", "UpdateXML", ex.Message, UtilesGral.GetWholeMessage(ex) + " MConnectionStringSistema: " + this.mConnectionStringSistema + " pXmlParsys: " + pXmlParsys);
                return respuesta;
            }

            // Instancio el ComponenteParametroGlobalEmpresaUsuario.
            try
            {
                var unaTraza = Utiles.ArmarTraza(idUsuarioTraza, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteParametroGlobalEmpresaUsuario", "CrearComponenteParametroGlobalEmpresaUsuario", "", string.IsNullOrEmpty(mTerminalPsig) ? UtilesGral.GetTerminal() : mTerminalPsig, string.IsNullOrEmpty(mIdProceso) ? "1" : mIdProceso, mConnectionStringSistema);
                unComponenteParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema);
                unComponenteParametroGlobalEmpresaUsuario.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponenteParametroGlobalEmpresaUsuario;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponenteParametroGlobalEmpresaUsuario);
                AuditarError("ParametroGlobalEmpresaUsuario", "UpdateXML", ex.Message, UtilesGral.GetWholeMessage(ex) + " MConnectionStringSistema: " + this.mConnectionStringSistema + " pXmlParsys: " + pXmlParsys);
                return respuesta;
            }

            // Instancio el ComponenteParametroGlobal.
            try
            {
                var unaTraza = Utiles.ArmarTraza(idUsuarioTraza, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteParametroGlobal", "CrearComponenteParametroGlobal", "", string.IsNullOrEmpty(mTerminalPsig) ? UtilesGral.GetTerminal() : mTerminalPsig, string.IsNullOrEmpty(mIdProceso) ? "1" : mIdProceso, mConnectionStringSistema);
                unComponenteParametroGlobal = new ComponenteParametroGlobal(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema);
                unComponenteParametroGlobal.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponenteParametroGlobal;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponenteParametroGlobal);
                AuditarError("ParametroGlobal", "UpdateXML", ex.Message, UtilesGral.GetWholeMessage(ex) + " MConnectionStringSistema: " + this.mConnectionStringSistema + " pXmlParsys: " + pXmlParsys);
                return respuesta;
            }
            try
            {
                XMLPM laComponenteXMLPM = new XMLPM(this.mConnectionStringSistema);
                // Same flow as GuardarXML, but XMLPM updates the existing installation identified
                // by pIdInstalacion.
                laComponenteXMLPM.UpdateInstalacion(pXmlParsys, unComponenteInstalacion, unComponenteParametroGlobalEmpresaUsuario, unComponenteParametroGlobal, pPrograma, pIdInstalacion);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("ParametroGlobal", "UpdateXML", ex.Message, UtilesGral.GetWholeMessage(ex) + " MConnectionStringSistema: " + this.mConnectionStringSistema + " pXmlParsys: " + pXmlParsys);
                return respuesta;
            }
            finally
            {
                unComponenteInstalacion.Dispose();
                unComponenteParametroGlobalEmpresaUsuario.Dispose();
                unComponenteParametroGlobal.Dispose();
            }
            return respuesta;
        }

        /// <summary>
        /// Returns the module text stored under a key for the installation of the given company.
        /// pIdEmpresa arrives as a string and is converted to long, so a non-numeric value ends as
        /// CodigoError 1.
        /// </summary>
        public RetornoString GetModulo(string pClave, string pIdEmpresa)
        {
            RetornoString respuesta = new RetornoString();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                SevenAuthComponente.ComponenteEmpresa unComponenteEmpresa = new ComponenteEmpresa(this.mConnectionStringSistema);
                SevenDatos.Empresa unaEmpresa = unComponenteEmpresa.EmpresaGet(Convert.ToInt64(pIdEmpresa));
                // The XMLPM reader is bound to the installation's generic company, so all
                // companies of one installation share the same module data.
                XMLPM laComponenteXMLPM = new XMLPM(this.mConnectionStringSistema, unaEmpresa.Instalacion.IdEmpresaGenerica);
                Tuple<bool, string> resultadoDevuelto = laComponenteXMLPM.GetModuloString(pClave);
                // Item1 tells whether the key was found; when it is false the value is returned as
                // null with ErrorNOExisteDato.
                if (resultadoDevuelto.Item1 == true)
                {
                    respuesta.Valor = resultadoDevuelto.Item2;
                }
                else
                {
                    respuesta.Valor = null;
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorNOExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNOExisteDato);
                }
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "GetModulo", e.Message, UtilesGral.GetWholeMessage(e) + " MConnectionStringSistema: " + this.mConnectionStringSistema + " pClave: " + pClave);
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Lists the updater entries of a company's installation as (Actus, Pasad) pairs. pClave is
        /// used only in the audit text; an empty result returns ErrorNOExisteDato.
        /// </summary>
        public RetornoTuplaStrLong GetActualizadoresParsys(string pClave, string pIdEmpresa)
        {
            RetornoTuplaStrLong respuesta = new RetornoTuplaStrLong();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                SevenDatos.Empresa unaEmpresa = new SevenAuthComponente.ComponenteEmpresa(this.mConnectionStringSistema).EmpresaGet(Convert.ToInt64(pIdEmpresa));
                XMLPM laComponenteXMLPM = new XMLPM(this.mConnectionStringSistema, unaEmpresa.Instalacion.IdEmpresaGenerica);
                respuesta.TuplaValores = new System.Collections.Generic.List<Tuple<string, long>>();
                foreach (SevenAuthComponente.ActusPM unActuPm in laComponenteXMLPM.GetActualizadoresPM())
                {
                    Tuple<string, long> unaTupla = new Tuple<string, long>(unActuPm.Actus, unActuPm.Pasad);
                    respuesta.TuplaValores.Add(unaTupla);
                }
                // No updaters is reported as a missing-data code rather than a success with an
                // empty list; the empty list is still returned.
                if (respuesta.TuplaValores.Count == 0)
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorNOExisteDato;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorNOExisteDato);
                }
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "GetActualizadoresParsys", e.Message, UtilesGral.GetWholeMessage(e) + " MConnectionStringSistema: " + this.mConnectionStringSistema + " pClave: " + pClave);
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Gets a session id for an updater run from an IP, using a session component bound to the
        /// installation's generic company. On success this instance switches to the system user, so
        /// later traces, audits and permission calls run as that user.
        /// </summary>
        public RetornoIdSesion GetIdSesionParaActualizador(string pIp, string pIdEmpresa)
        {
            RetornoIdSesion respuesta = new RetornoIdSesion();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                using (ComponenteEmpresa unComponenteEmpresa = new ComponenteEmpresa(this.mConnectionStringSistema))
                {
                    SevenDatos.Empresa unaEmpresa = unComponenteEmpresa.EmpresaGet(Convert.ToInt64(pIdEmpresa));
                    // Both components live in nested using blocks and are disposed before the user
                    // switch below.
                    using (ComponenteSesion unComponenteSesion = new ComponenteSesion(this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, unaEmpresa.Instalacion.IdEmpresaGenerica, true))
                    {
                        respuesta.IdSesion = unComponenteSesion.GetIdSesionParaActualizador(pIp);
                    }
                }
                // Set only after the session id was obtained; a failure leaves the previous user.
                this.mIdUsuario = ComponenteUsuario.IdUsuarioSystem;
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorObteniendoIdSesion;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorObteniendoIdSesion);
                AuditarError("Sesion", "GetIdSesionParaActualizador", respuesta.Descripcion, ex.GetWholeMessage());
            }
            return respuesta;
        }

        /// <summary>
        /// Creates the updater component once; a second call returns
        /// ErrorComponenteActualizadorExiste and keeps the existing one.
        /// </summary>
        public Retorno CrearComponenteActualizador()
        {
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                if (this.mComponenteActualizador != null)
                {
                    respuesta.CodigoError = CtesRespuestasDadas.ErrorComponenteActualizadorExiste;
                    respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorComponenteActualizadorExiste);
                    AuditarError("Actualizador", "CrearComponenteActualizador", respuesta.Descripcion, respuesta.Descripcion);
                    return respuesta;
                }
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), "CrearComponenteActualizador", "CrearComponenteActualizador", "", mTerminalPsig, mIdProceso, mConnectionStringSistema);
                // This component also receives the tracer class name, unlike the user component.
                this.mComponenteActualizador = new ComponenteActualizador(this.mConnectionStringSistema, this.mTracerParaNotificacionSistema, this.mFullClassNameLockMotorSistema, true);
                this.mComponenteActualizador.Notificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
                return respuesta;
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = CtesRespuestasDadas.ErrorCreandoComponenteActualizador;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(CtesRespuestasDadas.ErrorCreandoComponenteActualizador);
                AuditarError("Actualizador", "CrearComponenteActualizador", respuesta.Descripcion, ex.GetWholeMessage());
                return respuesta;
            }


        }

        /// <summary>
        /// Asks the updater component for an updater's logical state in a company; requires
        /// CrearComponenteActualizador first.
        /// </summary>
        public RetornoBool GetEstadoLogico(long pIdEmpresa, long pIdActualizador)
        {
            RetornoBool respuesta = new RetornoBool();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                respuesta.Valor = this.mComponenteActualizador.GetEstadoLogico(pIdEmpresa, pIdActualizador);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Actualizador", "GetEstadoLogico", ex.Message, UtilesGral.GetWholeMessage(ex), pIdEmpresa);
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Returns every updater as a list; a missing updater component gives CodigoError 1.
        /// </summary>
        public RetornoGetActualizador ActualizadorGetAll()
        {
            RetornoGetActualizador respuesta = new RetornoGetActualizador();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                respuesta.ListaActualizadores = this.mComponenteActualizador.ActualizadorGetAll().ToList();
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Actualizador", "ActualizadorGetAll", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Returns the updater component's flag for the given company-updater id.
        /// </summary>
        public RetornoBool ActualizadorGetBajar(long pIdEmpresaActualizador)
        {
            RetornoBool respuesta = new RetornoBool();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                respuesta.Valor = this.mComponenteActualizador.ActualizadorGetBajar(pIdEmpresaActualizador);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Actualizador", "ActualizadorGetAll", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Flattens the company links of every ActualizadorXEmpresa entry for the updater into one
        /// list.
        /// </summary>
        public RetornoGetActualizadorEmp ActualizadorGetEmpresas(long pIdActualizador)
        {
            RetornoGetActualizadorEmp respuesta = new RetornoGetActualizadorEmp();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                List<ActualizadorXEmpresa> ListaConActData = this.mComponenteActualizador.ActualizadorGetEmpresas(pIdActualizador).ToList();
                respuesta.ListaEmpActu = new System.Collections.Generic.List<EmpresaActualizador>();
                foreach (ActualizadorXEmpresa unActData in ListaConActData)
                {
                    // AddRange appends each entry's EmpresaActualizador collection in order, so
                    // the result concatenates them in the order the component returns.
                    respuesta.ListaEmpActu.AddRange(unActData.EmpresaActualizador);
                }
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Actualizador", "ActualizadorGetEmpresas", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        #endregion Actualizador

        #region Administrador de Empresas
        /// <summary>
        /// Lists a user's companies with their connection attributes for a spreadsheet, copying
        /// each business entry into the interop type, and adopts the returned user id as this
        /// instance's user.
        /// </summary>
        public RetornoEmpresasExcel GetEmpresasDeUsuarioExcel(string pUsuario)
        {
            RetornoEmpresasExcel respuesta = new RetornoEmpresasExcel();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                SevenAuthComponente.TipoRetornoNegocio.RetornoEmpresasExcel retornoNegocio = this.mComponenteUsuario.GetEmpresasDeUsuarioExcel(pUsuario);
                respuesta.IdUsuario = retornoNegocio.IdUsuario;
                foreach (SevenAuthComponente.TipoRetornoNegocio.EmpresaExcel unaLineaLeida in retornoNegocio.ListaEmpresas)
                {
                    EmpresaExcel unaEmpresaExcelAux = new EmpresaExcel();
                    unaEmpresaExcelAux.AtributosConexion = unaLineaLeida.AtributosConexion;
                    unaEmpresaExcelAux.Descripcion = unaLineaLeida.Descripcion;
                    unaEmpresaExcelAux.IdEmpresa = unaLineaLeida.IdEmpresa;
                    respuesta.ListaEmpresas.Add(unaEmpresaExcelAux);
                }
                // Set only after every entry was copied; after a failure the previous user stays.
                this.mIdUsuario = respuesta.IdUsuario;
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "GetEmpresasDeUsuarioExcel", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Lists all companies with their connection attributes through the session component and
        /// adopts the user id carried by the result as this instance's user.
        /// </summary>
        public RetornoEmpresasExcel GetEmpresasAtributosConexion()
        {
            RetornoEmpresasExcel respuesta = new RetornoEmpresasExcel();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                SevenAuthComponente.TipoRetornoNegocio.RetornoEmpresasExcel retornoNegocio = this.mComponenteUsuario.GetEmpresasAtributosConexion();
                respuesta.IdUsuario = retornoNegocio.IdUsuario;
                foreach (SevenAuthComponente.TipoRetornoNegocio.EmpresaExcel unaLineaLeida in retornoNegocio.ListaEmpresas)
                {
                    EmpresaExcel unaEmpresaExcelAux = new EmpresaExcel();
                    unaEmpresaExcelAux.AtributosConexion = unaLineaLeida.AtributosConexion;
                    unaEmpresaExcelAux.Descripcion = unaLineaLeida.Descripcion;
                    unaEmpresaExcelAux.IdEmpresa = unaLineaLeida.IdEmpresa;
                    respuesta.ListaEmpresas.Add(unaEmpresaExcelAux);
                }
                this.mIdUsuario = respuesta.IdUsuario;
            }
            catch (Exception e)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("Usuario", "GetEmpresasAtributosConexion", e.Message, UtilesGral.GetWholeMessage(e));
                return respuesta;
            }
            return respuesta;
        }
        #endregion Administrador de Empresas


        #region Manejo de conexiones por partes

        /// <summary>
        /// Abre la conexion con el componente
        /// </summary>
        /// <returns></returns>
        public Retorno AbrirConexion()
        {
            // Opens the session component's connection; requires mComponenteUsuario and is meant
            // to be paired with CerrarConexion.
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                this.mComponenteUsuario.AbrirConexion();
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("No aplica", "AbrirConexion", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Cierra la conexion con el componente
        /// </summary>
        /// <returns></returns>
        public Retorno CerrarConexion()
        {
            // Closes the connection opened by AbrirConexion on the same session component.
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                this.mComponenteUsuario.CerrarConexion();
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("No aplica", "CerrarConexion", ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        #endregion Manejo de conexiones por partes

        #region Auditar
        /// <summary>
        /// Writes an error audit stamped with this instance's connection, lock engine, session,
        /// user, log level and terminal, so the entry reflects the state at the moment of the
        /// failure. Every entry carries the ErrorNoControlado code and its description and names
        /// this class.
        /// </summary>
        private void AuditarError(string pEntidadBase, string pProceso, string pMensaje, string pMensajeInterno, long? pIdEmpresa = null)
        {
            UtilesAudit.Utiles.AuditarError(pEntidadBase, pProceso, pMensaje, pMensajeInterno, pIdEmpresa, this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, this.mIdSesion, this.mIdUsuario, this.mNivelLogBD, this.mTerminalPsig, MsjErrorPermisos.GetDescription(MsjErrorPermisos.ErrorNoControlado), MsjErrorPermisos.ErrorNoControlado, "ManejadorPermisos");
        }

        /// <summary>
        /// Audits a failed login. When the message equals the wrong-password constant, the entry is
        /// written under the user who tried to log in and with that constant's code; otherwise it
        /// is written under mIdUsuario with ErrorNoControlado.
        /// </summary>
        private void AuditarErrorAutenticacion(string pEntidadBase, string pProceso, string pMensaje, string pMensajeInterno, long? pIdEmpresa, long pIdUsuario)
        {
            if (pMensaje == MsjErrorPermisos.UsuarioPasswordIncorrecto)
            {
                // pIdUsuario is the user found by name, which can differ from mIdUsuario after a
                // failed attempt.
                UtilesAudit.Utiles.AuditarError(pEntidadBase, pProceso, pMensaje, pMensajeInterno, pIdEmpresa, this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, this.mIdSesion, pIdUsuario, this.mNivelLogBD, this.mTerminalPsig, MsjErrorPermisos.GetDescription(MsjErrorPermisos.UsuarioPasswordIncorrecto), MsjErrorPermisos.UsuarioPasswordIncorrecto, "ManejadorPermisos");
            }
            else
            {
                UtilesAudit.Utiles.AuditarError(pEntidadBase, pProceso, pMensaje, pMensajeInterno, pIdEmpresa, this.mConnectionStringSistema, this.mFullClassNameLockMotorSistema, this.mIdSesion, this.mIdUsuario, this.mNivelLogBD, this.mTerminalPsig, MsjErrorPermisos.GetDescription(MsjErrorPermisos.ErrorNoControlado), MsjErrorPermisos.ErrorNoControlado, "ManejadorPermisos");
            }
        }
        #endregion Auditar

        #region InsertUpdateDelete
        /// <summary>
        /// Llama al metodo Create entidades generico
        /// </summary>
        /// <returns>Retorno con el resultado de la operacion</returns>
        private Retorno InsertUpdateDeleteEntidad(string pNombreEntidad, List<PkEntidad> pListaPkEntidad, List<ModificacionesCamposEntidades> pListaCamposValores, string pPrograma, string pProceso, long pIdEmpresa, bool pAuditaEnSistema, bool pAlta, bool pModificacion)
        {
            // Builds a notification bound to a trace of the given process and company, lets
            // AfterInsertUpdateDelete fill and dispatch the change records, and returns code 0 or,
            // on any exception, 1. No entity is stored by this method.
            Retorno respuesta = new Retorno();
            respuesta.CodigoError = 0;
            respuesta.Descripcion = CtesRespuestasDadas.GetDescription(0);
            try
            {
                var unaTraza = Utiles.ArmarTraza(mIdUsuario, (int)NivelDebug.Sin_Traza, CtesRespuestasDadas.GetDescription(0), pProceso, pProceso, "", mTerminalPsig, mIdProceso, mConnectionStringSistema, pIdEmpresa);
                NotificacionEntidadNoWeb unaNotificacion = new NotificacionEntidadNoWeb(this.GetInstanciaTracer(), unaTraza);
                // Starts empty; CargarDatosEntidadADiccionario fills it from the keys and field
                // values.
                List<ModificacionesEntidades> diccionario = new List<ModificacionesEntidades>();
                AfterInsertUpdateDelete(pNombreEntidad, pListaPkEntidad, pListaCamposValores, diccionario, pPrograma, this.mIdUsuario, unaNotificacion, pAuditaEnSistema, pAlta, pModificacion);
            }
            catch (Exception ex)
            {
                respuesta.CodigoError = 1;
                respuesta.Descripcion = CtesRespuestasDadas.GetDescription(1);
                AuditarError("No aplica", pProceso, ex.Message, UtilesGral.GetWholeMessage(ex));
                return respuesta;
            }
            return respuesta;
        }

        /// <summary>
        /// Acciones despues de ejecutar una operacion
        /// </summary>
        private void AfterInsertUpdateDelete(String pNombreEntidad, List<PkEntidad> pListaPkEntidad, List<ModificacionesCamposEntidades> pListaCamposValores, List<ModificacionesEntidades> pDiccionario, string pPrograma, long pIdUsuario, INotificacionEntidad pNotificacion, bool pAuditaEnSistema, bool pAlta, bool pModificacion)
        {
            // Fills the list first; every record it adds then gets exactly one After* call below.
            this.CargarDatosEntidadADiccionario(pNombreEntidad, pListaPkEntidad, pListaCamposValores, pDiccionario, pPrograma, pIdUsuario);//Agrega los datos al diccionario para enviar a las notificaciones
            foreach (ModificacionesEntidades unaModificacion in pDiccionario)//Llama a notificacion
            {
                // pAlta is tested before pModificacion, so the pair (true, true) is treated as an
                // insert, and (false, false) as a delete.
                if (pAlta)
                {
                    pNotificacion.AfterInsert(unaModificacion, null, null, pAuditaEnSistema);
                }
                else if (pModificacion)
                {
                    pNotificacion.AfterUpdate(unaModificacion, null, null, pAuditaEnSistema);
                }
                else
                {
                    pNotificacion.AfterDelete(unaModificacion, null, null, pAuditaEnSistema);
                }
            }
        }

        /// <summary>
        /// Delegates to UtilesEF to turn entity name, keys and field values into change records;
        /// being virtual, a subclass can change how the records are built.
        /// </summary>
        protected virtual void CargarDatosEntidadADiccionario(string pNombreEntidad, List<PkEntidad> pListaPkEntidad, List<ModificacionesCamposEntidades> pListaCamposValores, List<ModificacionesEntidades> pDiccionario, string pPrograma, long pIdUsuario)
        {
            UtilesEF.UtilesEF.CargarDatosEntidadADiccionario(pNombreEntidad, pListaPkEntidad, pListaCamposValores, pDiccionario, pPrograma, pIdUsuario);
        }
        #endregion InsertUpdateDelete

        #region IDisposable
        /// <summary>
        /// Disposes the two long-lived components if they exist. The fields are not cleared, so
        /// afterwards CrearComponenteUsuario and CrearComponenteActualizador still see them as
        /// present and refuse to create new ones.
        /// </summary>
        public void Dispose()
        {
            if (this.mComponenteUsuario != null)
            {
                this.mComponenteUsuario.Dispose();
            }
            if (this.mComponenteActualizador != null)
            {
                this.mComponenteActualizador.Dispose();
            }
        }
        #endregion IDisposable
    }
}
