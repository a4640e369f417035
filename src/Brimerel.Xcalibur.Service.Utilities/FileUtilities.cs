/*
 * Removes the extension from a path but keeps its directory, so a path ending in run.raw gives the
 * same path ending in run.
 */
using System;
using System.IO;

namespace Brimerel.Xcalibur.Service.Utilities
{
    public static class FileUtilities
    {
        public static string GetFullPathWithoutExtension(string path)
        {
            if (path == null) return string.Empty;
            // GetDirectoryName returns null for a root path, which throws here.
            return Path.Combine(Path.GetDirectoryName(path) ?? throw new InvalidOperationException(),
                Path.GetFileNameWithoutExtension(path));
        }
    }
}
