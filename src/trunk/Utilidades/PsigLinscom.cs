/*
 * Carries a command-line action definition on to an AccionSistema record. GetPsigPermisos copies
 * the action, base entity and description into a PsigPermisos.
 * AyudantePsigLinscom.GetAccionSistema then copies them into an AccionSistema.
 * CargarFuncionesEjecutarJson stores the Ejecutar list on it as a JSON array string.
 */
using SevenDatos;
using System.Collections.Generic;
using System.Text.Json;

namespace Utilidades
{
    /// <summary>
    /// Línea de comando (linscom) de PSIG 6: la acción, sus permisos y lo que ejecuta.
    /// </summary>
    public class PsigLinscom
    {
        public string Accion { get; set; }
        public string Descripcion { get; set; }
        public string EntidadBase { get; set; }
        /// <summary>
        /// Starts as an empty list, so serializing gives "[]" unless a caller sets it to null.
        /// </summary>
        public List<string> Ejecutar { get; set; } = new List<string>();

        public PsigPermisos GetPsigPermisos()
        {
            PsigPermisos unosPermisos = new PsigPermisos();
            unosPermisos.AccionPsig = this.Accion;
            unosPermisos.EntidadBase = this.EntidadBase;
            unosPermisos.Descripcion = this.Descripcion;
            return unosPermisos;
        }
    }

    public class PsigPermisos
    {
        public string AccionPsig { get; set; }
        public string EntidadBase { get; set; }
        public string Descripcion { get; set; }
    }

    public class AyudantePsigLinscom
    {
        public AccionSistema GetAccionSistema(PsigPermisos pPermisos)
        {
            AccionSistema unaAccionSistema = new AccionSistema();
            unaAccionSistema.AccionPsig = pPermisos.AccionPsig;
            unaAccionSistema.EntidadBase = pPermisos.EntidadBase;
            unaAccionSistema.Descripcion = pPermisos.Descripcion;
            return unaAccionSistema;
        }

        public void CargarFuncionesEjecutarJson(PsigLinscom pPsigLinscom, AccionSistema pAccionSistema)
        {
            // A list holding a and b is stored as the text ["a","b"], replacing any earlier value.
            pAccionSistema.FuncionesEjecutar = JsonSerializer.Serialize(pPsigLinscom.Ejecutar);
        }
    }
}
