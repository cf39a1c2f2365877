// Reemplazo de PSIGDatos.condicion del ERP PSIG: una condición de PSIG 7.
namespace PSIGDatos
{
    public class condicion
    {
        public string codigo { get; set; }
        public string descripcion { get; set; }
        public string expresion { get; set; }
    }
}
