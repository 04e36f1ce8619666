namespace AlneRio.TestRunner {
    using Microsoft.Win32;

    public static class RegistryUtilities {
        /// <summary>
        /// The value under HKEY_CURRENT_USER, else under HKEY_LOCAL_MACHINE.
        /// </summary>
        public static string FindHKMU(string key, string name) {
            return (string)AlneRio.Services.Registry.RegistryUtilities.FindHKMU(key, name);
        }

        /// <summary>
        /// SOFTWARE\subKey of HKEY_LOCAL_MACHINE (or of HKEY_CURRENT_USER), in the 32-bit view where
        /// 32-bit installers write it; null when it is missing.
        /// </summary>
        public static RegistryKey OpenSoftware32Key(bool localMachine, string subKey) {
            if (localMachine) {
                return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + (System.IntPtr.Size == 8 ? @"Wow6432Node\" : "") + subKey);
            }
            return Registry.CurrentUser.OpenSubKey(@"SOFTWARE\" + subKey);
        }
    }
}
