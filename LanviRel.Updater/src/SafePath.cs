using System;
using System.IO;

namespace LanviRel.Updater
{
    /// <summary>A path that would leave the directory it is meant to stay in.</summary>
    public sealed class UnsafePathException : Exception
    {
        public UnsafePathException(string message) : base(message) { }
    }

    /// <summary>
    /// The one rule for relative paths taken from a package, a manifest or a state file:
    /// relative, not empty, no root, no drive and no ".." segment. '/' and '\' are alike.
    /// </summary>
    public static class SafePath
    {
        public static bool IsSafeRelative(string path, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(path))
            {
                reason = "the path is empty";
                return false;
            }

            string normalized = path.Replace('\\', '/');
            if (normalized.StartsWith("/", StringComparison.Ordinal))
            {
                reason = "the path is rooted";
                return false;
            }

            // A colon names a drive ("C:file") on Windows.
            if (normalized.IndexOf(':') >= 0)
            {
                reason = "the path names a drive";
                return false;
            }

            foreach (string segment in normalized.Split('/'))
            {
                if (segment == "..")
                {
                    reason = "the path climbs out with '..'";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The full path of <paramref name="relativePath"/> under <paramref name="baseDirectory"/>,
        /// proven to lie strictly inside it; throws <see cref="UnsafePathException"/> otherwise.
        /// </summary>
        public static string ResolveWithin(string baseDirectory, string relativePath)
        {
            string reason;
            if (!IsSafeRelative(relativePath, out reason))
            {
                throw new UnsafePathException("'" + relativePath + "' is unsafe: " + reason);
            }

            string root = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string local = relativePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            string full = Path.GetFullPath(Path.Combine(root, local));
            // The separator is appended so that a sibling such as "client2" cannot pass as lying
            // under "client"; the base directory itself is refused too.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnsafePathException("'" + relativePath + "' resolves outside " + root);
            }
            return full;
        }
    }
}
