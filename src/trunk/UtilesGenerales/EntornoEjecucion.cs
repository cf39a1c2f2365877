/*
 * Settings stored once through Init and then read from anywhere in the process. The private
 * setters mean only Init can change them.
 */
namespace UtilesGenerales
{
    /// <summary>
    /// Datos del sistema con que se inicializó el proceso.
    /// </summary>
    public static class EntornoEjecucion
    {
        public static string ConnectionStringSistema { get; private set; }
        public static string TracerFullClassName { get; private set; }
        public static string FullClassNameLockMotor { get; private set; }
        public static string NivelTracer { get; private set; }
        public static int NivelLogBD { get; private set; }

        /// <summary>
        /// Each call overwrites every value. Before the first call, the string properties are null
        /// and NivelLogBD is 0.
        /// </summary>
        public static void Init(string pConnectionStringSistema, string pTracerFullClassName, string pFullClassNameLockMotor, string pNivelTracer, int pNivelLogBD)
        {
            ConnectionStringSistema = pConnectionStringSistema;
            TracerFullClassName = pTracerFullClassName;
            FullClassNameLockMotor = pFullClassNameLockMotor;
            NivelTracer = pNivelTracer;
            NivelLogBD = pNivelLogBD;
        }
    }
}
