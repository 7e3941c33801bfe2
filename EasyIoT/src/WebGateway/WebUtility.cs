/*
 * Helpers for writing response text and for hashing passwords, which WebService compares with the
 * stored WebServiceUser.Password values.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace WebGateway
{
    public static class WebUtility
    {
        /// <summary>
        /// Writes the UTF-8 bytes without closing the response; WebService.process closes it
        /// afterwards.
        /// </summary>
        public static void WriteStringToContext(HttpListenerContext context, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// SHA-256 of the UTF-8 text, as lower-case hex.
        /// </summary>
        public static string GenerateHashString(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    // Two lower-case hex digits per byte give 64 characters for the 32-byte
                    // digest.
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
