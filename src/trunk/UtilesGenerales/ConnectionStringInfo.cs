/*
 * Holds the parts of a connection string parsed by UtilesGral.DesencriptarConnectionString, plus
 * the rebuilt engine-specific string when one was requested.
 */
namespace UtilesGenerales
{
    public class ConnectionStringInfo
    {
        public string ConnectionStringDesencriptado { get; set; }
        public string TipoMotor { get; set; }
        public string Servidor { get; set; }
        public string Puerto { get; set; }
        public string BaseDeDatos { get; set; }
        public string Usuario { get; set; }
        public string Clave { get; set; }
        public string LockMotorBD { get; set; }
    }
}
