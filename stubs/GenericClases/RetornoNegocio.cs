// Reemplazo de GenericClases.RetornoNegocio del ERP PSIG: la respuesta de sus manejadores (SCodigo vacío es éxito).
namespace GenericClases
{
    public class RetornoNegocio
    {
        public string SCodigo { get; set; } = string.Empty;
    }
}
