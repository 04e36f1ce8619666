/*
 * Reads and writes add-in settings as registry values under HKEY_CURRENT_USER, in category subkeys
 * below a root path given to the constructor. Each property call goes straight to the registry
 * with no cache. Private overloads handle three storage types: booleans as DWORD 1 or 0, strings
 * as REG_SZ and string arrays as REG_MULTI_SZ. Getters open keys read-only and return a default
 * when a key or value is missing. Setters create the subkey on demand, and assigning null to a
 * string or array deletes the value. Reset removes the whole tree.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.Win32;

namespace AlneRio.Options {
    /// <summary>
    /// AutoDual makes the properties reachable from COM clients, such as the host that receives
    /// this object through GetProperties.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class OptionPageProperties {
        /// <summary>
        /// A path relative to HKEY_CURRENT_USER. Categories become child keys, for example this
        /// root followed by \General.
        /// </summary>
        public const string OptionsRegistryRoot = @"Software\TortaTec\AlneRio.NET\Options";

        private readonly string optionsRegistryRoot;
        public OptionPageProperties(string optionsRegistryRoot) {
            this.optionsRegistryRoot = optionsRegistryRoot;
        }

        /// <summary>
        /// The existence check is needed because DeleteSubKeyTree throws when the key is absent.
        /// Afterwards every getter falls back to its default.
        /// </summary>
        public void Reset() {
            if (subKeyExists(Registry.CurrentUser, optionsRegistryRoot)) {
                Registry.CurrentUser.DeleteSubKeyTree(optionsRegistryRoot);
            }
        }

        /// <summary>
        /// OpenSubKey returns null for a missing key. The opened key is only tested and is disposed
        /// at once.
        /// </summary>
        private static bool subKeyExists(RegistryKey key, String subKeyName) {
            using (RegistryKey subKey = key.OpenSubKey(subKeyName)) {
                return subKey != null;
            }
        }

        public string Categories {
            get { return getValue("General", "Categories"); }
            set { setValue("General", "Categories", value); }
        }

        public string CategoriesFilter {
            get { return getValue("General", "CategoriesFilter"); }
            set { setValue("General", "CategoriesFilter", value); }
        }

        /// <summary>
        /// The boolean getters default to true when the key or value is missing, or when the value
        /// is not a DWORD.
        /// </summary>
        public bool CacheProcess {
            get { return getValue("General", "CacheProcess", true); }
            set { setValue("General", "CacheProcess", value); }
        }

        public virtual bool ActivateOutputWindow {
            get { return getValue("General", "ActivateOutputWindow", true); }
            set { setValue("General", "ActivateOutputWindow", value); }
        }

        public virtual bool HideOutput {
            get { return getValue("General", "HideOutput", true); }
            set { setValue("General", "HideOutput", value); }
        }

        public bool AnyCPU32Bit {
            get { return getValue("General", "AnyCPU32Bit", true); }
            set { setValue("General", "AnyCPU32Bit", value); }
        }

        public string PassSoundLocation {
            get { return getValue("General", "PassSoundLocation"); }
            set { setValue("General", "PassSoundLocation", value); }
        }

        public string FailSoundLocation {
            get { return getValue("General", "FailSoundLocation"); }
            set { setValue("General", "FailSoundLocation", value); }
        }

        /// <summary>
        /// The only setting kept under the "Reflector" category instead of "General".
        /// </summary>
        public string ReflectorApplication {
            get { return getStringValue("Reflector", "Application", null); }
            set { setValue("Reflector", "Application", value); }
        }

        /// <summary>
        /// Each stored entry is split on ';', trimmed, and empty pieces are dropped. For example,
        /// {"A.dll; B.dll", " ;C.dll"} becomes {"A.dll", "B.dll", "C.dll"}. The setter stores the
        /// array as given, without splitting.
        /// </summary>
        public string[] CoverAssemblies {
            get {
                var values = getValue("General", "CoverAssemblies", null);
                if (values == null) return null;
                var assemblies = new ArrayList();
                foreach (var value in values) {
                    foreach (var v in value.Split(";".ToCharArray())) {
                        var assembly = v.Trim();
                        if (assembly != "") {
                            assemblies.Add(assembly);
                        }
                    }
                }
                return (string[])assemblies.ToArray(typeof(string));
            }
            set { setValue("General", "CoverAssemblies", value); }
        }

        private void setValue(string category, string name, bool value) {
            // Path.Combine joins with a backslash, which is also the registry key separator,
            // giving root\category.
            var key = Path.Combine(optionsRegistryRoot, category);
            using (var regKey = Registry.CurrentUser.CreateSubKey(key)) {
                // Passing an int to SetValue writes a REG_DWORD, which is the only type getValue
                // accepts as a boolean.
                int val = value ? 1 : 0;
                regKey.SetValue(name, val);
            }
        }

        private bool getValue(string category, string name, bool deflt) {
            var key = Path.Combine(optionsRegistryRoot, category);
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key, false)) {
                if (regKey == null) {
                    return deflt;
                }
                var val = regKey.GetValue(name);
                // A value of any other type, such as a string "1", yields the default instead of
                // throwing.
                if (val == null || !(val is int)) {
                    return deflt;
                }
                var i = (int)val;
                return i != 0;
            }
        }

        private string getStringValue(string category, string name, string defaultValue) {
            var key = Path.Combine(optionsRegistryRoot, category);
            using (var regKey = Registry.CurrentUser.OpenSubKey(key, false)) {
                if (regKey == null) {
                    return defaultValue;
                }
                // The cast throws InvalidCastException if the value is stored as a non-string type
                // such as a DWORD.
                return (string)regKey.GetValue(name, defaultValue);
            }
        }

        private void setValue(string category, string name, string value) {
            var key = Path.Combine(optionsRegistryRoot, category);
            using (var regKey = Registry.CurrentUser.CreateSubKey(key)) {
                // DeleteValue with false does not throw when the value is already absent, so
                // clearing twice is harmless.
                if (value != null) {
                    regKey.SetValue(name, value);
                }
                else {
                    regKey.DeleteValue(name, false);
                }
            }
        }

        private string getValue(string category, string name) {
            var key = Path.Combine(optionsRegistryRoot, category);
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key, false)) {
                if (regKey == null) return null;
                // A missing value gives null, but a DWORD or multi-string stored under this name
                // makes the cast throw.
                string val = (string)regKey.GetValue(name);
                return val;
            }
        }

        private void setValue(string category, string name, string[] values) {
            var key = Path.Combine(optionsRegistryRoot, category);
            using (var regKey = Registry.CurrentUser.CreateSubKey(key)) {
                if (values != null) {
                    // A string array is written as REG_MULTI_SZ.
                    regKey.SetValue(name, values);
                }
                else {
                    regKey.DeleteValue(name, false);
                }
            }
        }

        private string[] getValue(string category, string name, string[] deflt) {
            var key = Path.Combine(optionsRegistryRoot, category);
            using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key, false)) {
                // A missing key returns null rather than deflt. These agree for the only caller,
                // which passes null.
                if (regKey == null) return null;
                object val = regKey.GetValue(name, deflt);
                if (val == null) return null;
                // A single REG_SZ is wrapped as a one-element array, so "A.dll;B.dll" stored as a
                // plain string still splits into two entries in CoverAssemblies.
                if (val is string) {
                    return new string[] { (string)val };
                }
                if (val is string[]) {
                    return (string[])val;
                }
                // Any other registry type is traced and treated as if nothing were stored.
                System.Diagnostics.Trace.WriteLine("Unexpected registry type '" +
                  val.GetType().Name + "' for '" + regKey.Name + "'.");
                return null;
            }
        }
    }
}
