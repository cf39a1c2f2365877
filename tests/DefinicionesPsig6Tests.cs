/*
 * Exercises the permission manager's create, modify and delete operations for menus, padnom
 * entries, system actions with their definitions, and audited entity changes, checking each
 * outcome through the returned error code and by counting rows with direct SQL. Each test creates
 * its own company, role and user or entity through the shared BaseDeDatos fixture and gets a fresh
 * ManejadorPermisos. The calls then run in a fixed order: each delete depends on the earlier
 * inserts, and deleting the same key a second time must fail. DarDatoAlRol attaches a data
 * permission before a delete, so the test can confirm that the delete also removes the permission
 * rows for that value.
 */
using System.Collections.Generic;
using UtilesEF;
using Utilidades;
using Xunit;

namespace Psig6Interop.Tests
{
    /// <summary>
    /// Joining the "BD" collection stops these tests from running in parallel with the other
    /// classes in it, which all write to the same database through the one BaseDeDatos instance
    /// xUnit passes to the constructor.
    /// </summary>
    [Collection("BD")]
    public class DefinicionesPsig6Tests
    {
        private BaseDeDatos mBase;

        public DefinicionesPsig6Tests(BaseDeDatos pBase)
        {
            this.mBase = pBase;
        }

        /// <summary>
        /// Quotes the table name so the mixed-case name is matched exactly, and pastes the
        /// condition in as raw SQL, so callers quote column names and literals themselves;
        /// Contar("Menu", "\"Codigo\" = 'M1'") runs SELECT count(*) FROM "Menu" WHERE "Codigo" =
        /// 'M1'.
        /// </summary>
        private long Contar(string pTabla, string pCondicion)
        {
            return this.mBase.Escalar("SELECT count(*) FROM \"" + pTabla + "\" WHERE " + pCondicion);
        }

        /// <summary>
        /// Grants the role a single USAR action with a true criterion on one value of the entity,
        /// and fails the test at once unless AddPermisos returns 0, so the delete that follows
        /// starts from a known permission row.
        /// </summary>
        private void DarDatoAlRol(ManejadorPermisos pManejador, string pEntidad, string pDato, long pIdRolEmpresa)
        {
            PermisoPsig6 unPermiso = new PermisoPsig6() { IdRolEmpresa = pIdRolEmpresa };
            unPermiso.listaPermisoItem.Add(new PermisoPsig6Item() { CodigoAccion = "USAR", Criterio = true });
            Assert.Equal(0, pManejador.AddPermisos(pEntidad, pDato, unPermiso).CodigoError);
        }

        [Fact]
        public void MenusSeDanDeAltaModificanYDanDeBajaConSusPermisos()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("menus");
            // Registers MENU with the single USAR action that DarDatoAlRol grants later.
            this.mBase.CrearEntidad("MENU", null, "USAR");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            // This filter pins the menu row to this test's company, because the fixture database
            // is shared with other tests.
            string elMenu = "\"IdEmpresa\" = " + idEmpresa + " AND \"Codigo\" = 'M1'";

            Assert.Equal(0, unManejador.AltaMenu("M1", "Ventas", idEmpresa).CodigoError);
            // A new menu must start at VersionFila 1, and its alta must leave one audit row whose
            // Valores contain Codigo=M1; with the separator.
            Assert.Equal(1, this.Contar("Menu", elMenu + " AND \"Descripcion\" = 'Ventas' AND \"VersionFila\" = 1"));
            Assert.Equal(1, this.Contar("LogEntidad", "\"Entidad\" = 'Menu' AND \"Operacion\" = 'Alta' AND \"Valores\" LIKE '%Codigo=M1;%'"));
            // Adding the same code again for the same company must return 4.
            Assert.Equal(4, unManejador.AltaMenu("M1", "Otra", idEmpresa).CodigoError);
            Assert.Equal(0, unManejador.ModificarMenu("M1", "Compras", idEmpresa).CodigoError);
            Assert.Equal(1, this.Contar("Menu", elMenu + " AND \"Descripcion\" = 'Compras'"));
            // Modifying a code that does not exist is expected to succeed and create it; the next
            // assertion finds exactly one M2 row.
            Assert.Equal(0, unManejador.ModificarMenu("M2", "Nuevo", idEmpresa).CodigoError);
            Assert.Equal(1, this.Contar("Menu", "\"IdEmpresa\" = " + idEmpresa + " AND \"Codigo\" = 'M2'"));

            // Gives the role a permission on M1, so the delete below has dependent permission rows
            // to remove.
            this.DarDatoAlRol(unManejador, "MENU", "M1", idRol);
            Assert.Equal(0, unManejador.BajaMenu("M1", idEmpresa).CodigoError);
            Assert.Equal(0, this.Contar("Menu", elMenu));
            Assert.Equal(0, this.Contar("AccionEntidadRolEmpresaDato", "\"Valor\" = 'M1'"));
            // By now the menu is gone, so a second delete must return 6.
            Assert.Equal(6, unManejador.BajaMenu("M1", idEmpresa).CodigoError);
        }

        [Fact]
        public void PadnomSeDaDeAltaModificaYDaDeBajaConSusPermisos()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("padnom");
            // The padnom test repeats the menu sequence, but padnom only takes a code and a
            // company.
            this.mBase.CrearEntidad("PADNOM", null, "USAR");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();

            Assert.Equal(0, unManejador.AltaPadnom("P1", idEmpresa).CodigoError);
            Assert.Equal(4, unManejador.AltaPadnom("P1", idEmpresa).CodigoError);
            Assert.Equal(0, unManejador.ModificarPadnom("P1", idEmpresa).CodigoError);
            // There is no description to change, so the modification is checked only through the
            // Modificacion audit row for this company.
            Assert.Equal(1, this.Contar("LogEntidad", "\"Entidad\" = 'Padnom' AND \"Operacion\" = 'Modificacion' AND \"IdEmpresa\" = " + idEmpresa));
            this.DarDatoAlRol(unManejador, "PADNOM", "P1", idRol);
            Assert.Equal(0, unManejador.BajaPadnom("P1", idEmpresa).CodigoError);
            // Counting by company alone works because this test's company holds only P1.
            Assert.Equal(0, this.Contar("Padnom", "\"IdEmpresa\" = " + idEmpresa));
            Assert.Equal(0, this.Contar("AccionEntidadRolEmpresaDato", "\"Valor\" = 'P1'"));
            Assert.Equal(6, unManejador.BajaPadnom("P1", idEmpresa).CodigoError);
        }

        [Fact]
        public void LinsComYDefsComCreanAccionesDelSistemaYSusDefiniciones()
        {
            // No company is created here: LinsCom actions and DefsCom definitions are counted
            // without any IdEmpresa filter.
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            // The alta stores Ejecutar in FuncionesEjecutar as a JSON array,
            // ["LISTADO1","LISTADO2"].
            PsigLinscom unLinscom = new PsigLinscom() { Accion = "LISTAR", Descripcion = "Listar", EntidadBase = "CLIENTE", Ejecutar = new List<string>() { "LISTADO1", "LISTADO2" } };

            Assert.Equal(0, unManejador.AltaLinsCom(unLinscom).CodigoError);
            Assert.Equal(1, this.Contar("AccionSistema", "\"AccionPsig\" = 'LISTAR' AND \"EntidadBase\" = 'CLIENTE' AND \"FuncionesEjecutar\" = '[\"LISTADO1\",\"LISTADO2\"]'"));
            Assert.Equal(4, unManejador.AltaLinsCom(unLinscom).CodigoError);
            // ModificarLinsCom takes no arguments and is expected to return 1, and so is
            // ModificarDefsCom further down.
            Assert.Equal(1, unManejador.ModificarLinsCom().CodigoError);

            // The definition takes its EntidadBase from the action named in the third argument, so
            // D1 gets CLIENTE from LISTAR.
            Assert.Equal(0, unManejador.AltaDefsCom("D1", "Definición", "LISTAR").CodigoError);
            Assert.Equal(1, this.Contar("Defscom", "\"Codigo\" = 'D1' AND \"EntidadBase\" = 'CLIENTE'"));
            Assert.Equal(4, unManejador.AltaDefsCom("D1", "Definición", "LISTAR").CodigoError);
            // A definition that points to an unknown action must return 1, even though D1 already
            // exists and a plain duplicate returns 4.
            Assert.Equal(1, unManejador.AltaDefsCom("D1", "Definición", "NO_EXISTE").CodigoError);
            Assert.Equal(1, unManejador.ModificarDefsCom().CodigoError);
            Assert.Equal(0, unManejador.BajaDefsCom("D1").CodigoError);
            Assert.Equal(0, this.Contar("Defscom", "\"Codigo\" = 'D1'"));
            Assert.Equal(6, unManejador.BajaDefsCom("D1").CodigoError);

            // The action is removed only after its definition, so D1 no longer refers to LISTAR
            // when BajaLinsCom runs.
            Assert.Equal(0, unManejador.BajaLinsCom("LISTAR").CodigoError);
            Assert.Equal(0, this.Contar("AccionSistema", "\"AccionPsig\" = 'LISTAR'"));
            Assert.Equal(6, unManejador.BajaLinsCom("LISTAR").CodigoError);
        }

        [Fact]
        public void LosCambiosDeEntidadesDejanSuFilaSiSeAuditan()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("notifica");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            // Logging in as the fixture user makes the later changes carry its IdUsuario, and the
            // audit rows below are matched on that id.
            unManejador.Autenticar("notifica", "clave", "TERM1", "Linux", null, "PSIG", null);
            // Keys and changed fields are flattened into Claves and Valores as Name=Value text,
            // giving NUMERO=7 and NOMBRE=Ana.
            List<PkEntidad> claves = new List<PkEntidad>() { new PkEntidad() { NombreCampo = "NUMERO", Valor = "7" } };
            List<ModificacionesCamposEntidades> campos = new List<ModificacionesCamposEntidades>() { new ModificacionesCamposEntidades() { NombreCampo = "NOMBRE", Valor = "Ana" } };

            // The last argument decides whether the change is audited: it is true for the alta and
            // the modification and false for the baja, so only the first two leave a LogEntidad
            // row.
            Assert.Equal(0, unManejador.AltaEntidad("CLIENTE6", claves, campos, "PROG6", idEmpresa, true).CodigoError);
            Assert.Equal(0, unManejador.ModificarEntidad("CLIENTE6", claves, campos, "PROG6", idEmpresa, true).CodigoError);
            Assert.Equal(0, unManejador.BajaEntidad("CLIENTE6", claves, campos, "PROG6", idEmpresa, false).CodigoError);
            string fila = "\"Entidad\" = 'CLIENTE6' AND \"Claves\" = 'NUMERO=7' AND \"Valores\" = 'NOMBRE=Ana' AND \"Programa\" = 'PROG6' AND \"IdUsuario\" = " + idUsuario + " AND \"IdEmpresa\" = " + idEmpresa;
            Assert.Equal(1, this.Contar("LogEntidad", fila + " AND \"Operacion\" = 'Alta'"));
            Assert.Equal(1, this.Contar("LogEntidad", fila + " AND \"Operacion\" = 'Modificacion'"));
            Assert.Equal(0, this.Contar("LogEntidad", fila + " AND \"Operacion\" = 'Baja'"));
        }
    }
}
