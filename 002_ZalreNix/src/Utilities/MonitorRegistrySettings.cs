using Microsoft.Win32;
using System.Reflection;

namespace ZalreNix.Utilities
{
    public class MonitorRegistrySettings
    {
        public static string ExtendedLogging = "ExtendedLogging";

        /// <summary>
        /// The subkey is versioned by this assembly's major and minor version, so a new minor
        /// release reads a different key; returns null if that key is absent.
        /// </summary>
        public static RegistryKey Get()
        {
            var version = Assembly.GetExecutingAssembly().GetName();
            return Registry.LocalMachine.OpenSubKey(@"Software\Nordeno\BuildProcessors\BRIRARIA\" + version.Version.Major + "." + version.Version.Minor);
        }
    }
}
