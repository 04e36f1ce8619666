/*
 * Reads string values from a fixed registry key, preferring the current user's hive over the local
 * machine's.
 */
using Microsoft.Win32;
using AlneRio.Services;
using AlneRio.TestRunner;

namespace AlneRio.Services.Registry {
	class RegistryUtilities
	{
		/// <summary>
		/// If the current-user key opens, its value is returned even when null, and the
		/// local-machine key is not consulted. A non-string value throws on the cast.
		/// </summary>
		static internal object FindHKMU(string key, string name) {
            using (RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key)) {
                if (hkcu != null) {
                    return (string)hkcu.GetValue(name);
                }
            }
            
            using (RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key)) {
                if (hklm != null) {
                    return (string)hklm.GetValue(name);
                }
            }
            
            return null;
        }
    }

    class AlneRioRegistry
    {
        /// <summary>
        /// Both properties query the registry on every read; nothing is cached.
        /// </summary>
        public static string ProductVersion {
            get { return findProductVersion(); }
        }

        public static string InstallDir { 
            get { return findInstallDir(); }
        }

        static string findProductVersion() {
            return (string)RegistryUtilities.FindHKMU(
                @"Software\TortaTec\AlneRio.NET", "ProductVersion");
        }

        static string findInstallDir() {
            return (string)RegistryUtilities.FindHKMU(
                @"Software\TortaTec\AlneRio.NET", "InstallDir");
        }
    }      
}
