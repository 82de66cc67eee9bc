using System;
using System.IO;

namespace SOLNOTEC.License
{
    /// <summary>
    /// Where the debug flag files live: a file named after the driver's assembly turns debug on for
    /// that driver, a file named global turns it on for every driver.
    /// </summary>
    public static class SOLNOTECDebugFiles
    {
        /// <summary>
        /// The flag folder: SOLNOTEC_DEBUG_FILES when set, else SOLNOTEC/debug under the temp
        /// directory. Read when a debug switch starts.
        /// </summary>
        public static string files = folder(Environment.GetEnvironmentVariable("SOLNOTEC_DEBUG_FILES"));

        /// <summary>
        /// The name of the flag shared by every driver.
        /// </summary>
        public const string global = "SOLNOTEC";

        private static string folder(string configured)
        {
            return string.IsNullOrEmpty(configured) ? Path.Combine(Path.GetTempPath(), "SOLNOTEC", "debug") : configured;
        }
    }
}
