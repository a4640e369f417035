/*
 * Finds the shared data folder under the machine-wide application data directory and reads a
 * one-line text setting from it.
 */
using System;
using System.IO;

namespace Brimerel.Xcalibur.Common.Models
{
    public static class DataDirectoryFinder
    {
        public const string InjectionRunModeAsyncFileName = "InjectionRunModeAsync.txt";

        public static string XcaliburDataFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Brimerel", "Xcalibur");

        // "true" when injections run in run mode (post actions asynchronous); absent means "false"
        public static string GetIsInjectionRunModeAsync()
        {
            var settingsFile = Path.Combine(XcaliburDataFolder, InjectionRunModeAsyncFileName);
            // Trim drops surrounding whitespace and newlines, so a file holding "true\n" yields
            // "true"; any other text is returned unchanged.
            return File.Exists(settingsFile) ? File.ReadAllText(settingsFile).Trim() : "false";
        }
    }
}
