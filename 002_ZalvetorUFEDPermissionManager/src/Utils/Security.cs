/*
 * Hashes strings with MD5 over their ASCII bytes and returns the digest decoded back through ASCII
 * as a string. MatchHash hashes the plain input the same way and compares it to a stored value.
 */
using System.Security.Cryptography;
using System.Text;

namespace Zalvetor.UFEDPermissionManager.Utils
{
    internal static class Security
    {
        public static string CreateHash(string unHashed)
        {
            var md5Service = new MD5CryptoServiceProvider();
            byte[] md5Result = md5Service.ComputeHash(ASCIIEncoding.ASCII.GetBytes(unHashed));

            return ASCIIEncoding.ASCII.GetString(md5Result);
        }

        public static bool MatchHash(string hashData, string unHashed)
        {
            // Comparison is plain string equality, so the stored value must come from CreateHash.
            unHashed = CreateHash(unHashed);

            if (unHashed == hashData)
            {
                return true;
            }

            return false;
        }
    }
}
