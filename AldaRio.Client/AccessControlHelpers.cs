/*
 * Turns an access key into a fixed identifier by trimming it, hashing its UTF-8 bytes with SHA-256
 * and returning hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace AldaRio.Client;

internal static class AccessControlHelpers
{
    public static string ComputeAccessKeyId(string accessKey)
    {
        using var sha256 = SHA256.Create();
        // Trimming first makes keys that differ only by surrounding whitespace produce the same
        // identifier.
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(accessKey.Trim()));
        return Convert.ToHexString(bytes);
    }
}
