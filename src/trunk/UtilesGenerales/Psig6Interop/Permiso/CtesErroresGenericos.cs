/*
 * Maps result codes to Spanish description texts. CtesRespuestasDadas pairs integer codes 0 to 22
 * with messages, and MsjErrorPermisos does the same for two string keys used for permission
 * errors. Neither class holds state: a caller passes a code to GetDescription and gets text back,
 * or an empty string when nothing matches.
 */
namespace Psig6Interop
{
    /// <summary>
    /// Integer result codes numbered in sequence from 0 to 22. They must stay distinct, because C#
    /// rejects duplicate case labels in the switch below.
    /// </summary>
    public static class CtesRespuestasDadas
    {
        /// <summary>
        /// Zero is the success code, and every nonzero code here is a failure.
        /// </summary>
        public const int Exito = 0;
        public const int ErrorInesperado = 1;
        public const int ErrorNoExisteEntidad = 2;
        public const int ErrorCreandoComponente = 3;
        public const int ErrorExisteDato = 4;
        public const int ErrorNoExisteRelacionEntidadRol = 5;
        public const int ErrorNOExisteDato = 6;
        public const int ErrorExistePesosTodos = 7;
        public const int ErrorCreandoComponenteUsuario = 8;
        public const int ErrorGetMatrizSystem = 9;
        public const int ErrorCreandoManejarMsgGen = 10;
        public const int ErrorCargandoXmlMensaje = 11;
        public const int ErrorFormatoXmlMensaje = 12;
        public const int ErrorCreandoParamSistema = 13;
        public const int ErrorComponenteUsuarioExiste = 14;
        public const int ErrorObteniendoIdSesion = 15;
        public const int ErrorComponenteActualizadorExiste = 16;
        public const int ErrorCreandoComponenteActualizador = 17;
        public const int ErrorCreandoManejadorPermisos = 18;
        public const int ErrorCreandoComponenteInstalacion = 19;
        public const int ErrorCreandoComponenteParametroGlobalEmpresaUsuario = 20;
        public const int ErrorCreandoComponenteParametroGlobal = 21;
        public const int ErrorCreandoComponenteEmpresa = 22;

        /// <summary>
        /// Finds the text for a code by switching on the constants. For example, 2 matches
        /// ErrorNoExisteEntidad and returns "No existe la Entidad". Any value outside 0 to 22, such
        /// as -1 or 23, returns an empty string rather than throwing, so a caller can only spot an
        /// unknown code by checking for empty text.
        /// </summary>
        public static string GetDescription(int p_codigo)
        {
            switch (p_codigo)
            {
                case Exito:
                    return "Operacion Exitosa";
                case ErrorInesperado:
                    return "Error accediendo a la base de datos";
                case ErrorNoExisteEntidad:
                    return "No existe la Entidad";
                case ErrorCreandoComponente:
                    return "Error creando el componente para Insertar Permos";
                case ErrorExisteDato:
                    return "El dato ya existe";
                case ErrorNoExisteRelacionEntidadRol:
                    return "La entidad no está relacionada al rol que se quiere modificar el dato";
                case ErrorNOExisteDato:
                    return "El dato NO existe";
                case ErrorExistePesosTodos:
                    return "Ya existe la definición para todos los datos";
                case ErrorCreandoComponenteUsuario:
                    return "Error creando el componente Usuario";
                case ErrorGetMatrizSystem:
                    return "Error obteniendo la matriz de System";
                case ErrorCreandoManejarMsgGen:
                    return "Error creando el componente ManejarMensajesGenerados";
                case ErrorCargandoXmlMensaje:
                    return "Error Cargando el Xml del mensaje Generado";
                case ErrorFormatoXmlMensaje:
                    return "Error de formato en el Xml del mensaje Generado desde Psig6";
                case ErrorCreandoParamSistema:
                    return "Error creando el componente ParametrosSistema";
                case ErrorComponenteUsuarioExiste:
                    return "Ya existe una instancia del ComponenteUsuario";
                case ErrorObteniendoIdSesion:
                    return "Error obteniendo IdSesion para el actualizador";
                case ErrorComponenteActualizadorExiste:
                    return "Ya existe una instancia del ComponenteActualizador";
                case ErrorCreandoComponenteActualizador:
                    return "Error creando el componente Actualizador";
                case ErrorCreandoManejadorPermisos:
                    return "Error creando el Manejador Permisos";
                case ErrorCreandoComponenteInstalacion:
                    return "Error creando el componente Instalación";
                case ErrorCreandoComponenteParametroGlobalEmpresaUsuario:
                    return "Error creando el Componente Parámetro Global Empresa Usuario";
                case ErrorCreandoComponenteParametroGlobal:
                    return "Error creando el Componente Parámetro Global";
                case ErrorCreandoComponenteEmpresa:
                    return "Error creando el Componente Empresa";
                                            
                // Unmatched codes end here. A new constant added above also needs its own case, or
                // its description will come back empty.
                default:
                    return "";
            }
        }
    }

    /// <summary>
    /// String-keyed counterpart of the integer table: each constant's value is itself the lookup
    /// key passed to GetDescription.
    /// </summary>
    public static class MsjErrorPermisos
    {
        public const string ErrorNoControlado = "PerErr3000000001";
        /// <summary>
        /// The value of this constant is a readable message, and it also acts as the exact key
        /// matched in GetDescription.
        /// </summary>
        public const string UsuarioPasswordIncorrecto = "Usuario y/o contraseña incorrecta";



        /// <summary>
        /// A switch on a string compares values exactly, ordinally and with case sensitivity. A key
        /// that differs only in letter case, has extra spaces, or is null goes to the default
        /// branch and returns an empty string.
        /// </summary>
        public static string GetDescription(string p_codigo)
        {
            switch (p_codigo)
            {
                case ErrorNoControlado:
                    return "Error inesperado";
                case UsuarioPasswordIncorrecto:
                    return "Logins";
                default:
                    return "";
            }
        }
    }
}
