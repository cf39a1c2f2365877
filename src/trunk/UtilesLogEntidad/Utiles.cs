/*
 * Defines Traza, the context carried through logging, and ModificacionesEntidades, one entity
 * change with its keys and values flattened to text. Helpers build a Traza and create a tracer
 * from a type name at run time. NotificacionEntidadNoWeb reads both types when it writes audit
 * rows and traces.
 */
using SevenInterfaces;
using System;
using System.Linq;

namespace UtilesLogEntidad
{
    public class Traza
    {
        public long IdUsuario { get; set; }
        public int NivelDebug { get; set; }
        public string Mensaje { get; set; }
        public string Proceso { get; set; }
        public string Metodo { get; set; }
        public string Observacion { get; set; }
        public string Terminal { get; set; }
        public string IdProceso { get; set; }
        public string ConnectionString { get; set; }
        /// <summary>
        /// Null when no company applies. The value is copied as is into LogEntidad.IdEmpresa.
        /// </summary>
        public long? IdEmpresa { get; set; }
    }

    public class ModificacionesEntidades
    {
        public string NombreEntidad { get; set; }
        public string Claves { get; set; }
        public string Valores { get; set; }
        public string Programa { get; set; }
        public long IdUsuario { get; set; }
    }

    public static class Utiles
    {
        /// <summary>
        /// Copies every argument into a new Traza. pIdEmpresa is optional and defaults to null.
        /// </summary>
        public static Traza ArmarTraza(long pIdUsuario, int pNivelDebug, string pMensaje, string pProceso, string pMetodo, string pObservacion, string pTerminal, string pIdProceso, string pConnectionString, long? pIdEmpresa = null)
        {
            Traza unaTraza = new Traza();
            unaTraza.IdUsuario = pIdUsuario;
            unaTraza.NivelDebug = pNivelDebug;
            unaTraza.Mensaje = pMensaje;
            unaTraza.Proceso = pProceso;
            unaTraza.Metodo = pMetodo;
            unaTraza.Observacion = pObservacion;
            unaTraza.Terminal = pTerminal;
            unaTraza.IdProceso = pIdProceso;
            unaTraza.ConnectionString = pConnectionString;
            unaTraza.IdEmpresa = pIdEmpresa;
            return unaTraza;
        }

        public static ITracerNoWeb GetITracerNoWeb(string pTracerFullClassName)
        {
            // Without an assembly-qualified name, Type.GetType searches only the calling assembly
            // and the core library. The fallback scans every loaded assembly and takes the first
            // match, so the tracer's assembly must already be loaded.
            Type unTipo = Type.GetType(pTracerFullClassName) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(pTracerFullClassName)).FirstOrDefault(t => t != null);
            if (unTipo == null)
                throw new TypeLoadException("No existe el tracer " + pTracerFullClassName);
            // The type needs a public parameterless constructor. If the type does not implement
            // ITracerNoWeb, the cast throws InvalidCastException.
            return (ITracerNoWeb)Activator.CreateInstance(unTipo);
        }
    }
}
