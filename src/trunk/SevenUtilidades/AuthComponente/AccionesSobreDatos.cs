/*
 * Carrier pairing an AccionEntidadRolEmpresa id with its data values. IsSelected is nullable, so a
 * value can stay unset.
 */
using System.Collections.Generic;

namespace SevenUtilidades.AuthComponente
{
    public class AccionesSobreDatos
    {
        public long IdAccionEntidadRolEmpresa { get; set; }
        public List<DatoSeleccionado> ListaDatos { get; set; } = new List<DatoSeleccionado>();
    }

    public class DatoSeleccionado
    {
        public string Dato { get; set; }
        public bool? IsSelected { get; set; }
    }
}
