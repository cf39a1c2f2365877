/*
 * Static helpers shared by the other projects. The main path turns a stored connection string,
 * optionally AES-CBC encrypted and Base64 encoded, into a ConnectionStringInfo. It decrypts,
 * splits the text into Name=Value pairs, reads the known names, applies caller overrides for user
 * and password, and optionally rebuilds an engine-specific string. The other helpers flatten
 * exception chains into text, summarize validation error lists, and read machine data such as the
 * host name, an IPv4 address and a timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace UtilesGenerales
{
    public static class UtilesGral
    {
        #region Atributos

        // Clave y vector (hexadecimal) del AES-256-CBC con que llegan encriptados los connection strings.
        public const string ClaveEncriptacion = "5365766e5073696736496e7465726f705365766e5073696736496e7465726f70";
        public const string VectorEncriptacion = "50736967365365766e4956496e746572";
        private const string NamespaceManejadores = "PsigManejadores";

        #endregion Atributos

        #region Connection String

        /// <summary>
        /// Non-empty pUsuario or pClave replace the stored values. TipoMotor, Servidor and
        /// BaseDeDatos are required, as is Usuario when pUsuario is empty; a missing required name
        /// makes the dictionary indexer throw KeyNotFoundException. Puerto, Clave and LockMotorBD
        /// default to empty.
        /// </summary>
        public static ConnectionStringInfo DesencriptarConnectionString(bool pEncriptado, string pUsuario, string pClave, bool pArmarConnectionString, string pConnectionString)
        {
            string textoPlano = pConnectionString;
            if (pEncriptado)
            {
                using (Aes unAes = Aes.Create())
                {
                    unAes.Key = Convert.FromHexString(ClaveEncriptacion);
                    unAes.IV = Convert.FromHexString(VectorEncriptacion);
                    // Invalid Base64 throws FormatException before decryption. Input that does not
                    // decrypt with valid PKCS7 padding throws CryptographicException.
                    byte[] bytes = unAes.DecryptCbc(Convert.FromBase64String(pConnectionString), unAes.IV, PaddingMode.PKCS7);
                    textoPlano = Encoding.UTF8.GetString(bytes);
                }
            }
            // Names are matched case-insensitively, so "tipomotor=..." is found. When a name
            // repeats, the last value wins.
            Dictionary<string, string> partes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string unaParte in textoPlano.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int posicion = unaParte.IndexOf('=');
                // This rejects both a part with no '=' and one starting with '=' (an empty name).
                // Only the first '=' splits, so "Clave=a=b" keeps the value "a=b".
                if (posicion <= 0)
                    throw new FormatException("El connection string no tiene la forma Nombre=Valor");
                partes[unaParte.Substring(0, posicion).Trim()] = unaParte.Substring(posicion + 1).Trim();
            }
            ConnectionStringInfo unaInfo = new ConnectionStringInfo();
            // Upper-casing lets "postgres" or "Postgres" match the upper-case cases in
            // ArmarConnectionString.
            unaInfo.TipoMotor = partes["TipoMotor"].ToUpperInvariant();
            unaInfo.Servidor = partes["Servidor"];
            unaInfo.Puerto = partes.GetValueOrDefault("Puerto", string.Empty);
            unaInfo.BaseDeDatos = partes["BaseDeDatos"];
            unaInfo.Usuario = string.IsNullOrEmpty(pUsuario) ? partes["Usuario"] : pUsuario;
            unaInfo.Clave = string.IsNullOrEmpty(pClave) ? partes.GetValueOrDefault("Clave", string.Empty) : pClave;
            unaInfo.LockMotorBD = partes.GetValueOrDefault("LockMotorBD", string.Empty);
            if (pArmarConnectionString)
            {
                unaInfo.ConnectionStringDesencriptado = ArmarConnectionString(unaInfo);
            }
            return unaInfo;
        }

        /// <summary>
        /// Builds the provider syntax from the parsed parts. For example, POSTGRES with Servidor
        /// db1 and Puerto 5432 gives "Host=db1;Port=5432;Database=...". SQLSERVER joins server and
        /// port with a comma. Any other TipoMotor throws NotSupportedException.
        /// </summary>
        private static string ArmarConnectionString(ConnectionStringInfo pInfo)
        {
            switch (pInfo.TipoMotor)
            {
                case "POSTGRES":
                    return "Host=" + pInfo.Servidor + ";Port=" + pInfo.Puerto + ";Database=" + pInfo.BaseDeDatos + ";Username=" + pInfo.Usuario + ";password=" + pInfo.Clave;
                case "SQLSERVER":
                    return "Data Source=" + pInfo.Servidor + "," + pInfo.Puerto + ";Initial Catalog=" + pInfo.BaseDeDatos + ";User ID=" + pInfo.Usuario + ";password=" + pInfo.Clave;
                case "MYSQL":
                    return "Server=" + pInfo.Servidor + ";Port=" + pInfo.Puerto + ";Database=" + pInfo.BaseDeDatos + ";Uid=" + pInfo.Usuario + ";Pwd=" + pInfo.Clave;
                default:
                    throw new NotSupportedException("Motor no soportado: " + pInfo.TipoMotor);
            }
        }

        #endregion Connection String

        #region Mensajes

        public static string GetWholeMessage(Exception pExcepcion)
        {
            StringBuilder unMensaje = new StringBuilder();
            // Follows only the InnerException chain, outermost first, and writes one line per
            // level, such as "IOException: message".
            for (Exception unaExcepcion = pExcepcion; unaExcepcion != null; unaExcepcion = unaExcepcion.InnerException)
            {
                unMensaje.AppendLine(unaExcepcion.GetType().Name + ": " + unaExcepcion.Message);
            }
            return unMensaje.ToString();
        }

        public static bool ExistenErroresDeValidacion(List<Tuple<string, Exception>> pListaErrores)
        {
            // A null list counts as having no errors.
            return pListaErrores != null && pListaErrores.Count > 0;
        }

        public static string GetMensajeValidacion(List<Tuple<string, Exception>> pListaErrores)
        {
            // Only the message text (Item1) is joined and the exceptions are ignored. Unlike
            // ExistenErroresDeValidacion, a null list is not accepted here, because Select throws
            // ArgumentNullException.
            return string.Join(Environment.NewLine, pListaErrores.Select(e => e.Item1));
        }

        #endregion Mensajes

        #region Entorno

        public static string GetFechaStringConFormato()
        {
            // Local time as yyyyMMddHHmmss plus seven fractional-second digits. The result is 21
            // characters that sort chronologically as text.
            return DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
        }

        public static string GetTerminal()
        {
            return Environment.MachineName;
        }

        public static string GetIPString()
        {
            // Takes the first IPv4 address of the host name. When there is none, it falls back to
            // the loopback address 127.0.0.1.
            IPAddress unaDireccion = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(d => d.AddressFamily == AddressFamily.InterNetwork);
            return (unaDireccion ?? IPAddress.Loopback).ToString();
        }

        public static string GetManejadorClass(string pNombreManejador)
        {
            // For example, "X" becomes "PsigManejadores.X".
            return NamespaceManejadores + "." + pNombreManejador;
        }

        #endregion Entorno
    }
}
