/*
 * Tests cover how ManejadorPermisos is built and how it fails to build, decryption and masking of
 * connection strings, connection checks, and the lifecycle of its user component, all on the
 * shared "BD" database.
 */
using System;
using System.Linq;
using Xunit;

namespace Psig6Interop.Tests
{
    [Collection("BD")]
    public class ConstruccionYConexionTests
    {
        private BaseDeDatos mBase;

        public ConstruccionYConexionTests(BaseDeDatos pBase)
        {
            this.mBase = pBase;
        }

        [Fact]
        public void LosTresConstructoresDanUnManejadorUsable()
        {
            Assert.Equal(0, this.mBase.NuevoManejador().CrearComponenteUsuario("T").CodigoError);
            // This constructor receives the tracer before the lock, the opposite of the order
            // NuevoManejador passes them in.
            Assert.Equal(0, new ManejadorPermisos(this.mBase.ConnectionString, BaseDeDatos.Tracer, BaseDeDatos.LockMotor, true, false).CrearComponenteUsuario("T").CodigoError);
            Assert.True(new ManejadorPermisos().CheckConnnection(this.mBase.ConnectionString));
        }

        [Fact]
        public void UnDatoVacioHaceFallarAlConstructorYDejaErrorSiHayBase()
        {
            long antes = this.mBase.Escalar("SELECT count(*) FROM \"LogError\" WHERE \"Proceso\" LIKE '%Manejador Permisos'");
            // Each of the three constructions has an empty or blank argument and must throw.
            Assert.ThrowsAny<Exception>(() => new ManejadorPermisos("", BaseDeDatos.LockMotor, BaseDeDatos.Tracer, "T", 0));
            Assert.ThrowsAny<Exception>(() => new ManejadorPermisos(this.mBase.ConnectionString, BaseDeDatos.Tracer, " ", true, false));
            Assert.ThrowsAny<Exception>(() => new ManejadorPermisos(this.mBase.ConnectionString, BaseDeDatos.LockMotor, "", "T", 0));
            // Across the three failures exactly one new LogError row is expected. The first
            // construction has no connection string to log through.
            Assert.Equal(antes + 1, this.mBase.Escalar("SELECT count(*) FROM \"LogError\" WHERE \"Proceso\" LIKE '%Manejador Permisos'"));
        }

        [Theory]
        [InlineData("POSTGRES", "Host=srv;Port=5432;Database=bd;Username=usu;password=*****")]
        [InlineData("SQLSERVER", "Data Source=srv,5432;Initial Catalog=bd;User ID=usu;password=*****")]
        [InlineData("MYSQL", "Server=srv;Port=5432;Database=bd;Uid=usu;Pwd=*****")]
        public void DesencriptarConnectionStringEnmascaraLaClave(string pMotor, string pMostrable)
        {
            string unTexto = "TipoMotor=" + pMotor + ";Servidor=srv;Puerto=5432;BaseDeDatos=bd;Usuario=usu;Clave=secreta;LockMotorBD=Lock";
            RetornoTuplaString respuesta = new ManejadorPermisos().DesencriptarConnectionString(BaseDeDatos.Encriptar(unTexto));
            Assert.Equal(0, respuesta.CodigoError);
            // Expected values in TuplaValores order: the full connection string in the engine's
            // own syntax, the same string with the password shown as *****, then database,
            // password, lock, port, server, engine type and user. For POSTGRES the first value is
            // "Host=srv;Port=5432;Database=bd;Username=usu;password=secreta".
            string[] esperado = { pMostrable.Replace("*****", "secreta"), pMostrable, "bd", "secreta", "Lock", "5432", "srv", pMotor, "usu" };
            Assert.Equal(esperado, respuesta.TuplaValores.Select(t => t.Item2).ToArray());
            // Text that does not decrypt to a connection string gives CodigoError 1.
            Assert.Equal(1, new ManejadorPermisos().DesencriptarConnectionString("no es un connection string").CodigoError);
        }

        [Fact]
        public void CheckConnnectionDistingueUnaBaseQueNoExiste()
        {
            string otraBase = BaseDeDatos.Encriptar("TipoMotor=POSTGRES;Servidor=localhost;Puerto=5432;BaseDeDatos=no_existe;Usuario=postgres;Clave=postgres");
            // A database name that does not exist on the server must give false.
            Assert.False(new ManejadorPermisos().CheckConnnection(otraBase));
        }

        [Fact]
        public void ElComponenteUsuarioSeCreaUnaVezYDespuesAbreYCierraLaConexion()
        {
            ManejadorPermisos unManejador = this.mBase.NuevoManejador();
            // Before CrearComponenteUsuario, opening and closing the connection give 1.
            Assert.Equal(1, unManejador.AbrirConexion().CodigoError);
            Assert.Equal(1, unManejador.CerrarConexion().CodigoError);
            Assert.Equal(0, unManejador.CrearComponenteUsuario("T").CodigoError);
            // A second creation on the same manager gives 14.
            Assert.Equal(14, unManejador.CrearComponenteUsuario("T").CodigoError);
            Assert.Equal(0, unManejador.AbrirConexion().CodigoError);
            Assert.Equal(0, unManejador.CerrarConexion().CodigoError);
            unManejador.Dispose();
            // After Dispose, opening gives 1 again.
            Assert.Equal(1, unManejador.AbrirConexion().CodigoError);
        }
    }
}
