// Replacement for the registry part of the outside abstraction library Internal.Rothko: only the
// members that the product calls, over Microsoft.Win32.Registry.
namespace Internal.Rothko {
    using System;
    using System.Collections.Generic;

    public interface IRegistry {
        IRegistryKey LocalMachine { get; }
        IRegistryKey CurrentUser { get; }
    }

    /// <summary>
    /// A null value name is the key's default value.
    /// </summary>
    public interface IRegistryKey : IDisposable {
        string Name { get; }
        IRegistryKey OpenSubKey(string name);
        IRegistryKey CreateSubKey(string name);
        void DeleteSubKeyTree(string name);
        IEnumerable<string> GetSubKeyNames();
        object GetValue(string name);
        object GetValue(string name, object defaultValue);
        void SetValue(string name, object value);
    }

    public class Registry : IRegistry {
        public IRegistryKey LocalMachine {
            get { return new RegistryKey(Microsoft.Win32.Registry.LocalMachine); }
        }

        public IRegistryKey CurrentUser {
            get { return new RegistryKey(Microsoft.Win32.Registry.CurrentUser); }
        }
    }

    /// <summary>
    /// Wraps one open key; OpenSubKey answers null for a missing key, as the real registry does.
    /// </summary>
    class RegistryKey : IRegistryKey {
        readonly Microsoft.Win32.RegistryKey key;

        public RegistryKey(Microsoft.Win32.RegistryKey key) {
            this.key = key;
        }

        static IRegistryKey wrap(Microsoft.Win32.RegistryKey key) {
            return key == null ? null : new RegistryKey(key);
        }

        public string Name { get { return key.Name; } }
        public IRegistryKey OpenSubKey(string name) { return wrap(key.OpenSubKey(name)); }
        public IRegistryKey CreateSubKey(string name) { return wrap(key.CreateSubKey(name)); }
        public void DeleteSubKeyTree(string name) { key.DeleteSubKeyTree(name); }
        public IEnumerable<string> GetSubKeyNames() { return key.GetSubKeyNames(); }
        public object GetValue(string name) { return key.GetValue(name); }
        public object GetValue(string name, object defaultValue) { return key.GetValue(name, defaultValue); }
        public void SetValue(string name, object value) { key.SetValue(name, value); }
        public void Dispose() { key.Close(); }
    }
}
