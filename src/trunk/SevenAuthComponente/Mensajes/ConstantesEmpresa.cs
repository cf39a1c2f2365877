/*
 * Maps the empresa error codes to their user messages.
 */
namespace SevenAuthComponente.Mensajes
{
    public static class ConstantesEmpresa
    {
        public const int NoExisteEmpresa = 3;
        public const int UsuarioSinEmpresa = 32;

        public static string GetDescripcion(int pCodigo)
        {
            switch (pCodigo)
            {
                case NoExisteEmpresa:
                    return "No existe la empresa";
                case UsuarioSinEmpresa:
                    return "El usuario no tiene empresas asignadas";
                default:
                    // Any code it does not know, including 0, gives an empty string instead of
                    // null.
                    return "";
            }
        }
    }
}
