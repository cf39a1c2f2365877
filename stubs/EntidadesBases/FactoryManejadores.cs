// Reemplazo de EntidadesBases.FactoryManejadores del ERP PSIG: crea un manejador por el nombre completo de su clase.
using PsigInterfaces;
using System;
using System.Linq;

namespace EntidadesBases
{
    public static class FactoryManejadores
    {
        public static object GetManejador(AmbienteDeEjecucion pAmbiente, string pFullClassName, bool pNoWeb)
        {
            Type unTipo = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(pFullClassName)).FirstOrDefault(t => t != null);
            if (unTipo == null)
                throw new TypeLoadException("No existe el manejador " + pFullClassName);
            return Activator.CreateInstance(unTipo, pAmbiente);
        }
    }
}
