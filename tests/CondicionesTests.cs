/*
 * One test runs the condition flow end to end. A PSIG 6 condition in condicion6 is added, changed
 * and removed as a PSIG 7 condition in the condicion table of the company database, which is
 * reached through the company's connection attributes.
 */
using Xunit;

namespace Psig6Interop.Tests
{
    [Collection("BD")]
    public class CondicionesTests
    {
        private BaseDeDatos mBase;

        public CondicionesTests(BaseDeDatos pBase)
        {
            this.mBase = pBase;
        }

        [Fact]
        public void LasCondicionesDePsig6PasanAPsig7EnLaBaseDeLaEmpresa()
        {
            (long idEmpresa, long idRol, long idUsuario) = this.mBase.CrearEmpresaConUsuario("condiciones");
            // These attributes point the company database at the test database itself, so
            // condicion6 and condicion live next to the system tables.
            this.mBase.Ejecutar("INSERT INTO \"AtributoEmpresa\" (\"IdEmpresa\", \"Nombre\", \"Valor\") VALUES (" + idEmpresa + ", 'Servidor', 'localhost'), (" + idEmpresa + ", 'Puerto', '5432'), (" + idEmpresa + ", 'BaseDeDatos', '" + BaseDeDatos.Nombre + "'), (" + idEmpresa + ", 'Usuario', 'postgres'), (" + idEmpresa + ", 'Clave', 'postgres')");
            this.mBase.Ejecutar("INSERT INTO condicion6 VALUES ('C1', 'Clientes activos', 'ACTIVO = 1'), ('C2', 'Sin PSIG 7', 'X = 1')");
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            string laCondicion = "FROM condicion WHERE idempresa = " + idEmpresa + " AND codigo = 'C1'";

            Assert.Equal(0, unManejador.AltaCondicion(idEmpresa, "C1").CodigoError);
            Assert.Equal(1, this.mBase.Escalar("SELECT count(*) " + laCondicion + " AND expresion = 'ACTIVO = 1'"));
            // A second alta of the same code is expected to give 4 and add no row.
            Assert.Equal(4, unManejador.AltaCondicion(idEmpresa, "C1").CodigoError);

            this.mBase.Ejecutar("UPDATE condicion6 SET expresion = 'ACTIVO = 2' WHERE codigo = 'C1'");
            // After the PSIG 6 expression is edited, ModificarCondicion is expected to copy the
            // new value.
            Assert.Equal(0, unManejador.ModificarCondicion(idEmpresa, "C1").CodigoError);
            Assert.Equal(1, this.mBase.Escalar("SELECT count(*) " + laCondicion + " AND expresion = 'ACTIVO = 2'"));
            // C2 exists only in condicion6, so modifying it is expected to give 6.
            Assert.Equal(6, unManejador.ModificarCondicion(idEmpresa, "C2").CodigoError);

            Assert.Equal(0, unManejador.EliminarCondicion(idEmpresa, "C1").CodigoError);
            Assert.Equal(0, this.mBase.Escalar("SELECT count(*) " + laCondicion));
            // Deleting the same code again also gives 6.
            Assert.Equal(6, unManejador.EliminarCondicion(idEmpresa, "C1").CodigoError);
            // A code missing from condicion6 gives 1 on alta.
            Assert.Equal(1, unManejador.AltaCondicion(idEmpresa, "SIN_PSIG6").CodigoError);
        }
    }
}
