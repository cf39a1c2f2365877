/*
 * Tests role and action listings, per-value permissions, all-data permissions and permission
 * validation through ManejadorPermisos, plus direct removal of data rows through
 * ComponenteAccionEntidadRolEmpresa. Permiso builds a PermisoPsig6 with a VER item then a BORRAR
 * item, each with a nullable criterion. Criterios reads the criteria back for one role in the
 * order they are returned, so expected arrays read as [VER, BORRAR]. Each test registers its
 * entity with exactly those two actions, so a role's permission on it covers two action rows.
 */
using SevenAuthComponente;
using SevenDatos;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Psig6Interop.Tests
{
    [Collection("BD")]
    public class PermisosTests
    {
        private BaseDeDatos mBase;

        public PermisosTests(BaseDeDatos pBase)
        {
            this.mBase = pBase;
        }

        /// <summary>
        /// Items are added VER first and BORRAR second, the order Criterios compares against; a
        /// null criterion is passed through as is and later read back as null.
        /// </summary>
        private static PermisoPsig6 Permiso(long pIdRolEmpresa, bool? pVer, bool? pBorrar)
        {
            PermisoPsig6 unPermiso = new PermisoPsig6();
            unPermiso.IdRolEmpresa = pIdRolEmpresa;
            unPermiso.listaPermisoItem.Add(new PermisoPsig6Item() { CodigoAccion = "VER", Criterio = pVer });
            unPermiso.listaPermisoItem.Add(new PermisoPsig6Item() { CodigoAccion = "BORRAR", Criterio = pBorrar });
            return unPermiso;
        }

        /// <summary>
        /// Single fails the test if the response holds no entry for the role, or more than one.
        /// </summary>
        private static bool?[] Criterios(RetornoGetPermisos pRespuesta, long pIdRolEmpresa)
        {
            return pRespuesta.ListaPermisoPsig6.Single(p => p.IdRolEmpresa == pIdRolEmpresa).listaPermisoItem.Select(i => i.Criterio).ToArray();
        }

        [Fact]
        public void GetAccionesYGetRoles()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("roles");
            long otroRol = this.mBase.Escalar("INSERT INTO \"RolEmpresa\" (\"IdEmpresa\", \"NombreRol\") VALUES (" + idEmpresa + ", 'Consulta') RETURNING \"IdRolEmpresa\"");
            this.mBase.CrearEntidad("ACCIONES", null, "VER", "BORRAR");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            // Actions must come back in the order they were given to CrearEntidad.
            Assert.Equal(new[] { "VER", "BORRAR" }, unManejador.GetAcciones("ACCIONES").ListaAcciones.Select(a => a.Item2).ToArray());
            // Roles come back as (id, name) pairs, with the fixture's role, named Rol plus the
            // company name, first.
            Assert.Equal(new[] { Tuple.Create(idRol, "Rol roles"), Tuple.Create(otroRol, "Consulta") }, unManejador.GetRoles(idEmpresa).ListaRoles);

            // A manager built on an encrypted connection string that selects the SQLSERVER engine
            // must return 1 from both queries.
            ManejadorPermisos unManejadorSqlServer = new ManejadorPermisos(BaseDeDatos.Encriptar("TipoMotor=SQLSERVER;Servidor=localhost;Puerto=1433;BaseDeDatos=psig;Usuario=sa;Clave=clave"), BaseDeDatos.LockMotor, BaseDeDatos.Tracer, "TERM1", 1);
            Assert.Equal(1, unManejadorSqlServer.GetAcciones("ACCIONES").CodigoError);
            Assert.Equal(1, unManejadorSqlServer.GetRoles(idEmpresa).CodigoError);
        }

        [Fact]
        public void PermisosDeUnDatoSeAgreganCambianYQuitan()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("datos");
            long otroRol = this.mBase.Escalar("INSERT INTO \"RolEmpresa\" (\"IdEmpresa\", \"NombreRol\") VALUES (" + idEmpresa + ", 'Otro') RETURNING \"IdRolEmpresa\"");
            this.mBase.CrearEntidad("CLIENTE", null, "VER", "BORRAR");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();

            Assert.Equal(0, unManejador.AddPermisos("CLIENTE", "C1", Permiso(idRol, true, false)).CodigoError);
            // Adding data permissions creates the role's two action rows, one per action, with
            // CriterioAuthPositivo left null; the true and false criteria belong to the value C1.
            Assert.Equal(2, this.mBase.Escalar("SELECT count(*) FROM \"AccionEntidadRolEmpresa\" WHERE \"IdRolEmpresa\" = " + idRol + " AND \"CriterioAuthPositivo\" IS NULL"));
            // The expected failures are 4 for the same role and value again, 2 for an unknown
            // entity, and 1 both for a null value and for a role id that does not exist.
            Assert.Equal(4, unManejador.AddPermisos("CLIENTE", "C1", Permiso(idRol, true, true)).CodigoError);
            Assert.Equal(2, unManejador.AddPermisos("NO_EXISTE", "C1", Permiso(idRol, true, true)).CodigoError);
            Assert.Equal(1, unManejador.AddPermisos("CLIENTE", null, Permiso(idRol, true, true)).CodigoError);
            Assert.Equal(1, unManejador.AddPermisos("CLIENTE", "C1", Permiso(otroRol + 1000, true, true)).CodigoError);
            RetornoGetPermisos permisos = unManejador.GetPermisos(idEmpresa, "CLIENTE", "C1");
            Assert.Equal(new bool?[] { true, false }, Criterios(permisos, idRol));
            // The other role never got a permission, so it is left out of the listing.
            Assert.DoesNotContain(permisos.ListaPermisoPsig6, p => p.IdRolEmpresa == otroRol);

            Assert.Equal(0, unManejador.UpdatePermisos("CLIENTE", "C1", Permiso(idRol, false, null)).CodigoError);
            Assert.Equal(new bool?[] { false, null }, Criterios(unManejador.GetPermisos(idEmpresa, "CLIENTE", "C1"), idRol));
            // Updating a role that has no permission on C1 returns 5, and updating a value that
            // has no permissions returns 6.
            Assert.Equal(5, unManejador.UpdatePermisos("CLIENTE", "C1", Permiso(otroRol, true, true)).CodigoError);
            Assert.Equal(6, unManejador.UpdatePermisos("CLIENTE", "C2", Permiso(idRol, true, true)).CodigoError);

            Assert.Equal(0, unManejador.RemovePermisos("CLIENTE", "C1", idRol).CodigoError);
            Assert.Empty(unManejador.GetPermisos(idEmpresa, "CLIENTE", "C1").ListaPermisoPsig6);
            // Removing the same permission again returns 6.
            Assert.Equal(6, unManejador.RemovePermisos("CLIENTE", "C1", idRol).CodigoError);
        }

        [Fact]
        public void EliminarDatoQuitaCadaDatoCargadoEnLaAccion()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("eliminar");
            long idEntidad = this.mBase.CrearEntidad("PROVEEDOR", null, "VER", "BORRAR");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            unManejador.AddPermisos("PROVEEDOR", "P1", Permiso(idRol, true, true));
            unManejador.AddPermisos("PROVEEDOR", "P2", Permiso(idRol, true, true));

            // The component takes the raw connection string and is disposed when the using block
            // ends.
            using (ComponenteAccionEntidadRolEmpresa unComponente = new ComponenteAccionEntidadRolEmpresa(this.mBase.ConnectionString))
            {
                List<AccionEntidadRolEmpresa> unaLista = unComponente.AccionEntidadRolEmpresaGet(idRol, idEntidad);
                foreach (AccionEntidadRolEmpresa unaAccion in unaLista)
                {
                    // The data rows for P1 and P2 are read for every action before the delete; the
                    // results are not kept here.
                    unComponente.AccionEntidadRolEmpresaDatoGet(unaAccion.IdAccionEntidadRolEmpresa, "P1");
                    unComponente.AccionEntidadRolEmpresaDatoGet(unaAccion.IdAccionEntidadRolEmpresa, "P2");
                }
                List<Tuple<string, Exception>> unaListaErrores = new List<Tuple<string, Exception>>();
                // Failures are reported as (text, exception) pairs in the list passed in, so an
                // empty list is the success condition.
                unComponente.EliminarDatoEnAccionEntidadRolEmpresa(unaLista, unaListaErrores);
                Assert.Empty(unaListaErrores);
            }
            // No data row may remain for any of the role's actions, whether for P1 or P2.
            Assert.Equal(0, this.mBase.Escalar("SELECT count(*) FROM \"AccionEntidadRolEmpresaDato\" d JOIN \"AccionEntidadRolEmpresa\" a USING (\"IdAccionEntidadRolEmpresa\") WHERE a.\"IdRolEmpresa\" = " + idRol));
        }

        [Fact]
        public void PermisosParaTodosLosDatos()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("todos");
            this.mBase.CrearEntidad("PRODUCTO", null, "VER", "BORRAR");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();

            // Before any all-data permission exists, update and remove both return 5.
            Assert.Equal(5, unManejador.UpdatePermisoTodos("PRODUCTO", Permiso(idRol, true, true)).CodigoError);
            Assert.Equal(5, unManejador.RemovePermisoTodos("PRODUCTO", idRol).CodigoError);
            Assert.Equal(0, unManejador.AddPermisoTodos("PRODUCTO", Permiso(idRol, true, false)).CodigoError);
            Assert.Equal(new bool?[] { true, false }, Criterios(unManejador.GetPermisoTodos(idEmpresa, "PRODUCTO"), idRol));
            // A second AddPermisoTodos for the same role returns 7.
            Assert.Equal(7, unManejador.AddPermisoTodos("PRODUCTO", Permiso(idRol, true, true)).CodigoError);
            Assert.Equal(0, unManejador.UpdatePermisoTodos("PRODUCTO", Permiso(idRol, false, true)).CodigoError);
            Assert.Equal(new bool?[] { false, true }, Criterios(unManejador.GetPermisoTodos(idEmpresa, "PRODUCTO"), idRol));
            // Counts Modificacion audit rows whose Claves name one of this role's action rows,
            // written as IdAccionEntidadRolEmpresa=<id>.
            string modificaciones = "SELECT count(*) FROM \"LogEntidad\" WHERE \"Operacion\" = 'Modificacion' AND \"Claves\" IN (SELECT 'IdAccionEntidadRolEmpresa=' || \"IdAccionEntidadRolEmpresa\" FROM \"AccionEntidadRolEmpresa\" WHERE \"IdRolEmpresa\" = " + idRol + ")";
            // With two action rows, the add and the update give 4 so far, two per action row.
            Assert.Equal(4, this.mBase.Escalar(modificaciones));
            Assert.Equal(0, unManejador.RemovePermisoTodos("PRODUCTO", idRol).CodigoError);
            // The remove resets both criteria to null and keeps the role's entry, which Single
            // still finds; it also logs one more modification per row, so 4 + 2 = 6.
            Assert.Equal(new bool?[] { null, null }, Criterios(unManejador.GetPermisoTodos(idEmpresa, "PRODUCTO"), idRol));
            Assert.Equal(6, this.mBase.Escalar(modificaciones));
        }

        [Fact]
        public void ValidarPermisoSigueLaReglaDelDatoYLaAccion()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("valida");
            this.mBase.CrearEntidad("FACTURA", null, "VER", "BORRAR");
            ManejadorPermisos unAdministrador = this.mBase.NuevoManejador();
            // All data gets VER true while F1 alone gets VER false; BORRAR is null in both.
            unAdministrador.AddPermisoTodos("FACTURA", Permiso(idRol, true, null));
            unAdministrador.AddPermisos("FACTURA", "F1", Permiso(idRol, false, null));

            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            RetornoAutenticacion unaAutenticacion = unManejador.Autenticar("valida", "clave", "TERM1", "Linux", null, "PSIG", null);
            // Projects a validation result onto (EsValido, ValorDeterminado, ExpiroSesion) so each
            // case compares in one line.
            Func<RetornoValidarPermiso, (bool, bool, bool)> valores = r => (r.EsValido, r.ValorDeterminado, r.ExpiroSesion);
            // With action 1, F1 takes its own false and F2, which has no entry of its own, takes
            // the all-data true, and both results count as determined; with action 2 the result is
            // neither valid nor determined.
            Assert.Equal((false, true, false), valores(unManejador.UsuarioValidarPermisoDato(idEmpresa, "FACTURA", 1, "F1")));
            Assert.Equal((true, true, false), valores(unManejador.UsuarioValidarPermisoDato(idEmpresa, "FACTURA", 1, "F2")));
            Assert.Equal((false, false, false), valores(unManejador.UsuarioValidarPermisoDato(idEmpresa, "FACTURA", 2, "F1")));
            Assert.Equal((true, true, false), valores(unManejador.UsuarioValidarPermisoAccionSistema(idEmpresa, "FACTURA", "VER", unaAutenticacion.IdSesion)));

            unAdministrador.UpdatePermisos("FACTURA", "F1", Permiso(idRol, true, null));
            // The administrator's update is not seen yet; it shows only after
            // LimpiarBufferPermisos clears this user's permission buffer for the session.
            Assert.False(unManejador.UsuarioValidarPermisoDato(idEmpresa, "FACTURA", 1, "F1").EsValido);
            unManejador.LimpiarBufferPermisos((int)idUsuario, unaAutenticacion.IdSesion);
            Assert.True(unManejador.UsuarioValidarPermisoDato(idEmpresa, "FACTURA", 1, "F1").EsValido);

            unManejador.Desloguear((int)idUsuario, unaAutenticacion.IdSesion, "PSIG");
            // After logging out, the same session id must report ExpiroSesion.
            Assert.True(unManejador.UsuarioValidarPermisoAccionSistema(idEmpresa, "FACTURA", "VER", unaAutenticacion.IdSesion).ExpiroSesion);

            // This manager is built with the other constructor with its last flag true, and it
            // allows BORRAR with session 0 even though the role's BORRAR criterion is null.
            ManejadorPermisos unSystem = new ManejadorPermisos(this.mBase.ConnectionString, BaseDeDatos.Tracer, BaseDeDatos.LockMotor, false, true);
            unSystem.CrearComponenteUsuario("TERM1");
            Assert.True(unSystem.UsuarioValidarPermisoAccionSistema(idEmpresa, "FACTURA", "BORRAR", 0).EsValido);
        }
    }
}
