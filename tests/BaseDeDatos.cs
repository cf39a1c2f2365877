/*
 * A test fixture, created once for the xUnit collection "BD", drops and recreates a local
 * PostgreSQL database, loads the system schema and the condition tables, and exposes an encrypted
 * connection string for it. Its helpers run SQL and seed companies, users and entities.
 * ColeccionBaseDeDatos ties the fixture to that collection, so every class marked
 * [Collection("BD")] shares one instance and one database, and their tests do not run in parallel
 * with each other.
 */
using Npgsql;
using SevenAuthComponente;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UtilesGenerales;
using Xunit;

namespace Psig6Interop.Tests
{
    /// <summary>
    /// Crea una base nueva con el schema del sistema (y las tablas de condiciones de stubs/) y da su connection string encriptado.
    /// </summary>
    public class BaseDeDatos
    {
        public const string Nombre = "psig_pruebas";
        /// <summary>
        /// Full class names given to ManejadorPermisos. The lock name is also written into the
        /// encrypted connection string.
        /// </summary>
        public const string Tracer = "UtilesTracer.TracerNoWeb";
        public const string LockMotor = "SevenDatos.LockMotorPostgres";
        /// <summary>
        /// Server settings without a database name. The name is appended at each use: postgres to
        /// drop and create, Nombre for everything else.
        /// </summary>
        private const string Servidor = "Host=localhost;Port=5432;Username=postgres;Password=postgres;Database=";

        public string ConnectionString { get; private set; }

        public BaseDeDatos()
        {
            string raiz = AppContext.BaseDirectory;
            // Walks up from the test output folder to the repository root that holds the schema.
            // If no folder has it, GetDirectoryName ends in null and Path.Combine throws.
            while (!File.Exists(Path.Combine(raiz, "src/trunk/SevenDatos/schema.sql")))
                raiz = Path.GetDirectoryName(raiz);
            using (NpgsqlConnection unaConexion = new NpgsqlConnection(Servidor + "postgres"))
            {
                unaConexion.Open();
                // WITH (FORCE) drops the database even if connections from an earlier run are
                // still open.
                new NpgsqlCommand("DROP DATABASE IF EXISTS " + Nombre + " WITH (FORCE)", unaConexion).ExecuteNonQuery();
                new NpgsqlCommand("CREATE DATABASE " + Nombre, unaConexion).ExecuteNonQuery();
            }
            // Both scripts run as one command text, with the system schema first and the condition
            // tables after it.
            this.Ejecutar(File.ReadAllText(Path.Combine(raiz, "src/trunk/SevenDatos/schema.sql")) + File.ReadAllText(Path.Combine(raiz, "stubs/condiciones.sql")));
            // Uses the Servidor, Puerto, BaseDeDatos, Usuario and Clave keys, the same ones
            // CondicionesTests stores as company attributes.
            this.ConnectionString = Encriptar("TipoMotor=POSTGRES;Servidor=localhost;Puerto=5432;BaseDeDatos=" + Nombre + ";Usuario=postgres;Clave=postgres;LockMotorBD=" + LockMotor);
        }

        /// <summary>
        /// Encrypts with AES-CBC and PKCS7 padding, using the key and IV from UtilesGral read as
        /// hex, and returns Base64. The tests use it to build input that ManejadorPermisos can
        /// decrypt.
        /// </summary>
        public static string Encriptar(string pTexto)
        {
            using (Aes unAes = Aes.Create())
            {
                unAes.Key = Convert.FromHexString(UtilesGral.ClaveEncriptacion);
                return Convert.ToBase64String(unAes.EncryptCbc(Encoding.UTF8.GetBytes(pTexto), Convert.FromHexString(UtilesGral.VectorEncriptacion), PaddingMode.PKCS7));
            }
        }

        public void Ejecutar(string pSql)
        {
            // Runs the statement through Escalar and ignores the result.
            this.Escalar(pSql);
        }

        public long Escalar(string pSql)
        {
            using (NpgsqlConnection unaConexion = new NpgsqlConnection(Servidor + Nombre))
            {
                unaConexion.Open();
                // Opens a new connection for each call. A statement that returns no row gives null
                // from ExecuteScalar, which becomes 0. RETURNING ids and count(*) results become
                // long.
                return Convert.ToInt64(new NpgsqlCommand(pSql, unaConexion).ExecuteScalar() ?? 0L);
            }
        }

        /// <summary>
        /// Crea una empresa con un rol y un usuario de contraseña "clave" que trabaja en ella; devuelve (IdEmpresa, IdRolEmpresa, IdUsuario).
        /// </summary>
        public (long, long, long) CrearEmpresaConUsuario(string pNombre, bool pPrincipal = true)
        {
            // pNombre is placed inside single-quoted SQL literals, so it must not contain a quote.
            long idEmpresa = this.Escalar("INSERT INTO \"Empresa\" (\"Descripcion\") VALUES ('" + pNombre + "') RETURNING \"IdEmpresa\"");
            long idRol = this.Escalar("INSERT INTO \"RolEmpresa\" (\"IdEmpresa\", \"NombreRol\") VALUES (" + idEmpresa + ", 'Rol " + pNombre + "') RETURNING \"IdRolEmpresa\"");
            long idUsuario = this.Escalar("INSERT INTO \"Usuario\" (\"UsuarioPsig\", \"Password\", \"Cultura\") VALUES ('" + pNombre + "', '" + ComponenteUsuario.HashPassword("clave") + "', 'es-UY') RETURNING \"IdUsuario\"");
            // pPrincipal is written as True or False, which PostgreSQL reads as a boolean.
            // Autoexec becomes AUTO followed by the name.
            this.Ejecutar("INSERT INTO \"EmpresaUsuario\" (\"IdEmpresa\", \"IdUsuario\", \"IdRolEmpresa\", \"Principal\", \"Autoexec\") VALUES (" + idEmpresa + ", " + idUsuario + ", " + idRol + ", " + pPrincipal + ", 'AUTO" + pNombre + "')");
            return (idEmpresa, idRol, idUsuario);
        }

        public long CrearEntidad(string pNombre, string pPrograma, params string[] pAcciones)
        {
            // A null program is written as SQL NULL, and any other value is quoted.
            long idEntidad = this.Escalar("INSERT INTO \"Entidad\" (\"Nombre\", \"Programa\") VALUES ('" + pNombre + "', " + (pPrograma == null ? "NULL" : "'" + pPrograma + "'") + ") RETURNING \"IdEntidad\"");
            foreach (string unaAccion in pAcciones)
                this.Ejecutar("INSERT INTO \"AccionEntidad\" (\"IdEntidad\", \"Accion\") VALUES (" + idEntidad + ", '" + unaAccion + "')");
            return idEntidad;
        }

        public ManejadorPermisos NuevoManejador()
        {
            return new ManejadorPermisos(this.ConnectionString, LockMotor, Tracer, "TERM1", 1);
        }
    }

    [CollectionDefinition("BD")]
    public class ColeccionBaseDeDatos : ICollectionFixture<BaseDeDatos>
    {
    }
}
