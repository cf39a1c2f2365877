/*
 * Flattens an entity change into one ModificacionesEntidades record and appends it to a list the
 * caller passes in. Keys and changed values become "Name=Value" pairs joined by ";". For example,
 * keys A=1 and B=2 give "A=1;B=2". A null key or value list gives an empty string rather than an
 * exception.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using UtilesLogEntidad;

namespace UtilesEF
{
    public class PkEntidad
    {
        public string NombreCampo { get; set; }
        public string Valor { get; set; }
    }

    public class ModificacionesCamposEntidades
    {
        public string NombreCampo { get; set; }
        public string Valor { get; set; }
    }

    public class MyConfiguration : DbConfiguration
    {
    }

    public static class UtilesEF
    {
        public static void CargarDatosEntidadADiccionario(string pNombreEntidad, List<PkEntidad> pListaPkEntidad, List<ModificacionesCamposEntidades> pListaCamposValores, List<ModificacionesEntidades> pDiccionario, string pPrograma, long pIdUsuario)
        {
            ModificacionesEntidades unaModificacion = new ModificacionesEntidades();
            unaModificacion.NombreEntidad = pNombreEntidad;
            unaModificacion.Claves = string.Join(";", (pListaPkEntidad ?? new List<PkEntidad>()).Select(p => p.NombreCampo + "=" + p.Valor));
            unaModificacion.Valores = string.Join(";", (pListaCamposValores ?? new List<ModificacionesCamposEntidades>()).Select(c => c.NombreCampo + "=" + c.Valor));
            unaModificacion.Programa = pPrograma;
            unaModificacion.IdUsuario = pIdUsuario;
            // pDiccionario must not be null. Each call appends one more entry and never replaces
            // an earlier one, so repeated calls for the same entity add duplicates.
            pDiccionario.Add(unaModificacion);
        }
    }
}
