/*
 * xUnit tests drive ManejadorPermisos against the PostgreSQL database shared by the "BD"
 * collection. They cover login, auditing of failed logins, the system matrix, session tracking,
 * password change and user lookup. Every test that needs a user creates its own company, role and
 * user with a distinct name through BaseDeDatos, because all classes in the collection use one
 * database. Each test checks both the returned objects and the rows written to the tables.
 */
using System;
using System.Linq;
using Xunit;

namespace Psig6Interop.Tests
{
    [Collection("BD")]
    public class AutenticacionTests
    {
        private BaseDeDatos mBase;

        public AutenticacionTests(BaseDeDatos pBase)
        {
            this.mBase = pBase;
        }

        private RetornoAutenticacion Autenticar(ManejadorPermisos pManejador, string pUsuario, string pPassword)
        {
            // Terminal "TERM1", system "Linux" and program "PSIG" are the values that the Sesion
            // row is checked against further down.
            return pManejador.Autenticar(pUsuario, pPassword, "TERM1", "Linux", null, "PSIG", null);
        }

        [Fact]
        public void AutenticarDaSesionEmpresasRolYMatriz()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("auten");
            (long otraEmpresa, long otroRol, long otroUsuario) = this.mBase.CrearEmpresaConUsuario("auten2", false);
            // Gives the user a second, non-principal company through that company's role.
            // ListaEmpresas is then expected to hold both ids, the principal one first.
            this.mBase.Ejecutar("INSERT INTO \"EmpresaUsuario\" (\"IdEmpresa\", \"IdUsuario\", \"IdRolEmpresa\") VALUES (" + otraEmpresa + ", " + idUsuario + ", " + otroRol + ")");
            // An entity with no program and two actions, VER and BORRAR.
            long idEntidad = this.mBase.CrearEntidad("AUTENT", null, "VER", "BORRAR");
            // Adds one row per action of the entity for the user's role. The criterion is the
            // boolean result of Accion = 'VER', so VER gets true and BORRAR gets false.
            this.mBase.Ejecutar("INSERT INTO \"AccionEntidadRolEmpresa\" (\"IdAccionEntidad\", \"IdRolEmpresa\", \"CriterioAuthPositivo\") SELECT \"IdAccionEntidad\", " + idRol + ", \"Accion\" = 'VER' FROM \"AccionEntidad\" WHERE \"IdEntidad\" = " + idEntidad);

            RetornoAutenticacion respuesta = this.Autenticar(this.mBase.NuevoManejador(), "auten", "clave");

            Assert.Equal(0, respuesta.Codigo);
            Assert.True(respuesta.SeLogueo);
            Assert.Equal(idUsuario, respuesta.IdUsuario);
            Assert.Equal("auten", respuesta.UsuarioPsig);
            Assert.Equal("es-UY", respuesta.Cultura);
            Assert.Equal("Rol auten", respuesta.Rol);
            // The login is expected to return a process id and a session id whose Sesion row is
            // still open.
            Assert.False(string.IsNullOrEmpty(respuesta.IdProceso));
            Assert.Equal(new[] { idEmpresa, otraEmpresa }, respuesta.ListaEmpresas.Select(e => e.Item1).ToArray());
            Assert.Equal(1, this.mBase.Escalar("SELECT count(*) FROM \"Sesion\" WHERE \"IdSesion\" = " + respuesta.IdSesion + " AND \"IdUsuario\" = " + idUsuario + " AND \"Terminal\" = 'TERM1' AND \"SistemaOperativo\" = 'Linux' AND \"Programa\" = 'PSIG' AND \"FechaFin\" IS NULL"));
            // The matrix is expected to list the actions line by line as entity|action|flag, where
            // true becomes S and false becomes N: VER gives S and BORRAR gives N.
            Assert.Contains("AUTENT|VER|S\nAUTENT|BORRAR|N", respuesta.Matriz);
            Assert.True(respuesta.CambiarMatriz);
            // The first login reports CambiarMatriz true. A second login for the same user is
            // expected to report false even with a fresh manager.
            Assert.False(this.Autenticar(this.mBase.NuevoManejador(), "auten", "clave").CambiarMatriz);
        }

        [Fact]
        public void AutenticarFallidoResponde1YAuditaEnLaEmpresaPrincipal()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("fallido");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            // A wrong password for an existing user and an unknown user name are expected to give
            // the same code 1 and the same message.
            foreach (RetornoAutenticacion respuesta in new[] { this.Autenticar(unManejador, "fallido", "otra"), this.Autenticar(unManejador, "nadie", "clave") })
            {
                Assert.Equal(1, respuesta.Codigo);
                Assert.False(respuesta.SeLogueo);
                Assert.Equal("Usuario y/o contraseña incorrecta", respuesta.Descripcion);
            }
            // The wrong-password attempt is expected to be logged exactly once under the user's
            // principal company. The unknown-name attempt has no user id, so it cannot match this
            // filter.
            Assert.Equal(1, this.mBase.Escalar("SELECT count(*) FROM \"LogError\" WHERE \"IdEmpresa\" = " + idEmpresa + " AND \"IdUsuario\" = " + idUsuario + " AND \"Codigo\" = 'Usuario y/o contraseña incorrecta'"));

            // A user row with only a name: no password and no company link.
            this.mBase.Ejecutar("INSERT INTO \"Usuario\" (\"UsuarioPsig\") VALUES ('sinempresa')");
            // This login is expected to fail with CodigoError 32, a different code from the 1
            // given for a wrong password.
            Assert.Equal(32, this.Autenticar(unManejador, "sinempresa", "clave").CodigoError);
        }

        [Fact]
        public void DameMatrizSystemPermiteTodoLoDelPrograma()
        {
            // MATRIZSYS belongs to program CONTA and OTROPROG to VENTAS, each with an ALTA action.
            this.mBase.CrearEntidad("MATRIZSYS", "CONTA", "ALTA");
            this.mBase.CrearEntidad("OTROPROG", "VENTAS", "ALTA");
            RetornoMatrizSystem respuesta = this.mBase.NuevoManejador().DameMatrizSystem("CONTA", "TERM1");
            Assert.Equal(0, respuesta.CodigoError);
            // Asking for CONTA is expected to grant ALTA as S and to leave the other program's
            // entity out of the matrix.
            Assert.Contains("MATRIZSYS|ALTA|S", respuesta.matriz.Split('\n'));
            Assert.DoesNotContain("OTROPROG", respuesta.matriz);
        }

        [Fact]
        public void LaSesionRegistraAccionesTerminalYFin()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("sesiones");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            RetornoAutenticacion unaAutenticacion = this.Autenticar(unManejador, "sesiones", "clave");
            // The shared FROM and WHERE part of the count queries below, all aimed at the session
            // opened by this login.
            string sesion = "FROM \"Sesion\" WHERE \"IdSesion\" = " + unaAutenticacion.IdSesion;

            RetornoString unProceso = unManejador.GetIdProceso();
            Assert.Equal(0, unProceso.CodigoError);
            // GetIdProceso is expected to give a new value, not the process id returned at login.
            Assert.NotEqual(unaAutenticacion.IdProceso, unProceso.Valor);
            Assert.Equal(0, unManejador.UsuarioRealizaAccion((int)idUsuario, unaAutenticacion.IdSesion).CodigoError);
            // Recording an action is expected to fill FechaUltimaAccion on the session.
            Assert.Equal(1, this.mBase.Escalar("SELECT count(*) " + sesion + " AND \"FechaUltimaAccion\" IS NOT NULL"));
            Assert.Equal(0, unManejador.UpdateTerminalTarea("TAREA9").CodigoError);
            // The terminal set by UpdateTerminalTarea is expected to reach the session row as
            // TerminalPsig on the next action. That is why the action is recorded again before the
            // check.
            Assert.Equal(0, unManejador.UsuarioRealizaAccion((int)idUsuario, unaAutenticacion.IdSesion).CodigoError);
            Assert.Equal(1, this.mBase.Escalar("SELECT count(*) " + sesion + " AND \"TerminalPsig\" = 'TAREA9'"));
            Assert.True(unManejador.LimpiarBufferPermisos((int)idUsuario, unaAutenticacion.IdSesion).UsuarioActivo);
            // A second manager with its own user component ends the session through Desloguear.
            // The first manager's next action still succeeds, and only then are FechaFin and the
            // inactive user checked.
            ManejadorPermisos otroManejador = this.mBase.NuevoManejador();
            otroManejador.CrearComponenteUsuario("TERM2");
            otroManejador.LimpiarBufferPermisos((int)idUsuario, unaAutenticacion.IdSesion);
            Assert.Equal(0, otroManejador.Desloguear((int)idUsuario, unaAutenticacion.IdSesion, "PSIG").CodigoError);
            Assert.Equal(0, unManejador.UsuarioRealizaAccion((int)idUsuario, unaAutenticacion.IdSesion).CodigoError);
            Assert.Equal(1, this.mBase.Escalar("SELECT count(*) " + sesion + " AND \"FechaFin\" IS NOT NULL"));
            Assert.False(unManejador.LimpiarBufferPermisos((int)idUsuario, unaAutenticacion.IdSesion).UsuarioActivo);
        }

        [Fact]
        public void UsuarioChangePasswordValidaLaAnteriorYLaNueva()
        {
            this.mBase.CrearEmpresaConUsuario("cambia");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            unManejador.CrearComponenteUsuario("TERM1");

            // A wrong old password gets the failed-login message. An empty new password gets its
            // own message. Both give CodigoError 1.
            Retorno unaAnteriorMal = unManejador.UsuarioChangePassword("cambia", "mal", "nueva");
            Assert.Equal(1, unaAnteriorMal.CodigoError);
            Assert.Equal("Usuario y/o contraseña incorrecta", unaAnteriorMal.Descripcion);
            Retorno unaNuevaVacia = unManejador.UsuarioChangePassword("cambia", "clave", "");
            Assert.Equal(1, unaNuevaVacia.CodigoError);
            Assert.Equal("La nueva contraseña no puede ser vacía", unaNuevaVacia.Descripcion);

            // After the change, each login uses a new manager and is expected to work with the new
            // password and fail with the old one.
            Assert.Equal(0, unManejador.UsuarioChangePassword("cambia", "clave", "nueva").CodigoError);
            Assert.Equal(0, this.Autenticar(this.mBase.NuevoManejador(), "cambia", "nueva").Codigo);
            Assert.Equal(1, this.Autenticar(this.mBase.NuevoManejador(), "cambia", "clave").Codigo);
        }

        [Fact]
        public void UsuarioObtenerIdYUsuarioPsig()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("buscado");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            unManejador.CrearComponenteUsuario("TERM1");
            Assert.Equal(idUsuario, unManejador.UsuarioObtenerId("buscado").IdUsuario);
            Assert.Equal("buscado", unManejador.UsuarioObtenerUsuarioPsig(idUsuario).Valor);
            // An unknown name and a negative id are both expected to give CodigoError 1.
            Assert.Equal(1, unManejador.UsuarioObtenerId("desconocido").CodigoError);
            Assert.Equal(1, unManejador.UsuarioObtenerUsuarioPsig(-5).CodigoError);
        }
    }
}
