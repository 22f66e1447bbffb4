/*
 * Computes SHA-256 digests as hexadecimal text, one over the UTF-8 bytes of a string and one over
 * a file's contents. Both log failures and return an empty string instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using StubInstaller;

namespace OverrideTool
{
    internal static class Crypto
    {
        public static string GenerateSHA256(string rawData)
        {
            try
            {
                using (var sha256Hash = SHA256.Create())
                {
                    // Compute the hash of the given data
                    var bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                    // Convert the byte array to a string
                    var builder = new StringBuilder();
                    foreach (var b in bytes)
                    {
                        // The x2 format writes each byte as two lowercase hex digits, giving 64
                        // characters, so callers comparing with uppercase hashes must convert, as
                        // Override.Set does with ToUpper.
                        builder.Append(b.ToString("x2"));
                    }

                    return builder.ToString();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            // Reached only when hashing throws, and the logged failure is reported as an empty
            // string.
            return string.Empty;
        }

        public static string GetFileSha256Checksum(string filePath)
        {
            try
            {
                // A missing file returns an empty string without logging, which is the same result
                // as a read failure.
                if (!File.Exists(filePath))
                {
                    return string.Empty;
                }

                using (var algorithm = SHA256.Create())
                {
                    using (var stream = File.OpenRead(filePath))
                    {
                        // BitConverter gives uppercase pairs joined by dashes, such as "AB-01-…",
                        // so removing the dashes leaves 64 uppercase hex characters, unlike
                        // GenerateSHA256.
                        return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", string.Empty);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(filePath ?? "", e);
                return string.Empty;
            }
        }
    }
}
