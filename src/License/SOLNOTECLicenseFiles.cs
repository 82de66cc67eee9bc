using System.Reflection;

namespace SOLNOTEC.License
{
    /// <summary>
    /// What the build and the driver's assembly tell about this copy of the driver.
    /// </summary>
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// True in a development build: the Debug configuration.
        /// </summary>
        public static bool isDevelopment()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }

        /// <summary>
        /// The assembly's version, or empty when it has none.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            return assembly?.GetName().Version?.ToString() ?? string.Empty;
        }
    }
}
