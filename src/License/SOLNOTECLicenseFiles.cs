/*
 * Reads the driver's version from its assembly. It checks no licence and grants nothing.
 */
using System.Reflection;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        /// <summary>
        /// Returns an empty string when the assembly carries no version.
        /// </summary>
        public static string driverVersion(Assembly assembly)
        {
            return assembly?.GetName().Version?.ToString() ?? string.Empty;
        }
    }
}
