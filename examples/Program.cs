/*
 * Console example that signs in a sample user through ManejadorPermisos, prints the result, lists
 * that user's companies and logs the session out. The connection string comes from the first
 * argument. The user id and session id returned by Autenticar feed the two later calls, so the
 * calls must run in this order.
 */
using Psig6Interop;
using System;

namespace Ejemplo
{
    /// <summary>
    /// Entra con el usuario del ejemplo, lista sus empresas y sale. Recibe el connection string encriptado del sistema.
    /// </summary>
    public class Program
    {
        public static void Main(string[] pArgumentos)
        {
            // With no command-line argument, pArgumentos[0] throws IndexOutOfRangeException before
            // anything runs. The using block disposes the manager after the logout call.
            using (ManejadorPermisos unManejador = new ManejadorPermisos(pArgumentos[0], "SevenDatos.LockMotorPostgres", "UtilesTracer.TracerNoWeb", "EJEMPLO", 0))
            {
                RetornoAutenticacion unaAutenticacion = unManejador.Autenticar("ejemplo", "clave", "EJEMPLO", Environment.OSVersion.ToString(), null, "Ejemplo", null);
                Console.WriteLine("Autenticar: " + unaAutenticacion.Codigo + " " + unaAutenticacion.Descripcion + " (usuario " + unaAutenticacion.IdUsuario + ", sesión " + unaAutenticacion.IdSesion + ", rol " + unaAutenticacion.Rol + ")");
                RetornoTuplaLongStr unasEmpresas = unManejador.EmpresasDelUsuario(unaAutenticacion.IdUsuario);
                Console.WriteLine("EmpresasDelUsuario: " + unasEmpresas.CodigoError + " " + unasEmpresas.Descripcion);
                // Each item pairs a company id (Item1) with its text (Item2), and both are printed
                // on one indented line.
                foreach (Tuple<long, string> unaEmpresa in unasEmpresas.TuplaValores)
                {
                    Console.WriteLine("  " + unaEmpresa.Item1 + " " + unaEmpresa.Item2);
                }
                Retorno unaSalida = unManejador.Desloguear((int)unaAutenticacion.IdUsuario, unaAutenticacion.IdSesion, "Ejemplo");
                Console.WriteLine("Desloguear: " + unaSalida.CodigoError + " " + unaSalida.Descripcion);
            }
        }
    }
}
