/*
 * Validates a downloaded file against the size and digest the manifest gives. The size is compared
 * first, so a file of the wrong length is refused without being hashed. Either mismatch throws
 * PackageIntegrityException naming the expected and actual values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace LanviRel.Updater
{
    /// <summary>A downloaded package whose size or digest is not the manifest's.</summary>
    public sealed class PackageIntegrityException : Exception
    {
        public PackageIntegrityException(string message) : base(message) { }
    }

    /// <summary>Checks a downloaded package against the size and SHA-256 its manifest pins.</summary>
    public static class PackageVerifier
    {
        public static void VerifyOrThrow(string path, long expectedSizeBytes, string expectedSha256)
        {
            long size = new FileInfo(path).Length;
            if (size != expectedSizeBytes)
            {
                throw new PackageIntegrityException("package size mismatch: expected "
                    + expectedSizeBytes.ToString(CultureInfo.InvariantCulture) + " bytes, got "
                    + size.ToString(CultureInfo.InvariantCulture));
            }

            string actual;
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                // Formats the digest as 64 lowercase hex characters without dashes.
                actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
            // The comparison ignores case, so an uppercase digest in the manifest also matches. A
            // null expected digest never matches and throws.
            if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new PackageIntegrityException("package SHA-256 mismatch: expected " + expectedSha256 + ", got " + actual);
            }
        }
    }
}
