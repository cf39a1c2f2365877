/*
 * Removes a leading XML declaration and the whitespace around it from a string.
 */
namespace SevenUtilidades.ManejadorXml
{
    public static class UtilesXML
    {
        public static string QuitarPrologo(string pXml)
        {
            string unXml = (pXml ?? string.Empty).TrimStart();
            if (unXml.StartsWith("<?xml"))
            {
                // Null gives an empty string. For example, "  <?xml version='1.0'?> <a/>" gives
                // "<a/>".
                unXml = unXml.Substring(unXml.IndexOf("?>") + 2).TrimStart();
            }
            return unXml;
        }
    }
}
