/*
 * Hashes the trimmed access key's UTF-8 bytes with SHA-256 and returns the digest as an uppercase
 * hex string.
 */
using System.Text;
using System.Security.Cryptography;

namespace AldaRio.Client.CS;

internal static class AccessControlHelpers
{
    public static string ComputeAccessKeyId(string accessKey)
    {
        using var sha256 = SHA256.Create();
        var computed = sha256.ComputeHash(Encoding.UTF8.GetBytes(accessKey.Trim()));
        return Convert.ToHexString(computed);
    }
}
