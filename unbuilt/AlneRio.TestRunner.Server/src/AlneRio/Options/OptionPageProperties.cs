/*
 * Stores per-user option values in the current user's registry hive, under a root path given to
 * the constructor, with each property mapped to one named value in a category subkey such as
 * General or Reflector. Getters open the category subkey read-only and return a default or null
 * when the subkey or value is absent. Setters create the subkey on demand, so writing works on a
 * fresh profile. Booleans are stored as integers 0 or 1 and strings as plain strings, and
 * CoverAssemblies is read back from either a single string or a string array. Reset removes the
 * whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using Microsoft.Win32;
namespace AlneRio.Options {
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class OptionPageProperties {
		/// <summary>
		/// The coverage runner builds its options object from a literal with the same text, so
		/// changing this path means changing that literal too.
		/// </summary>
		public const string OptionsRegistryRoot = @"Software\TortaTec\AlneRio.NET\Options";
		readonly string optionsRegistryRoot;

		public OptionPageProperties(string optionsRegistryRoot) {
			this.optionsRegistryRoot = optionsRegistryRoot;
		}

		public void Reset() {
			// DeleteSubKeyTree throws when the key does not exist, so the existence check lets
			// Reset run on a profile that never saved options.
			if (subKeyExists(Registry.CurrentUser, optionsRegistryRoot)) {
				Registry.CurrentUser.DeleteSubKeyTree(optionsRegistryRoot);
			}
		}

		/// <summary>
		/// Check for existence of a registry key with the given name.
		/// </summary>
		/// <returns>true if the key was found, otherwise false.</returns>
		private static bool subKeyExists(RegistryKey key, string subKeyName)
		{
			using (RegistryKey subKey = key.OpenSubKey(subKeyName))
			{
				return subKey != null;
			}
		}

		public string Categories {
			get	{
				return getValue("General", "Categories");
			}
			set	{
				setValue("General", "Categories", value);
			}
		}

		/// <summary>
		/// Integer registry values come back boxed as int, so any other stored type, such as a
		/// string "1", falls back to the default rather than being parsed.
		/// </summary>
		private bool getValue(string category, string name, bool deflt) {
			string subKeyPath = Path.Combine(optionsRegistryRoot, category);

			using(RegistryKey subKey = Registry.CurrentUser.OpenSubKey(subKeyPath, false)) {
				if (subKey == null) {
					return deflt;
				}

				object value = subKey.GetValue(name);
				if (value == null || ! (value is int)) {
					return deflt;
				}

				// Any non-zero integer counts as true, matching the 1/0 written by the boolean
				// setValue overload.
				return ((int) value) != 0;
			}
		}

		private string getStringValue(string category, string name, string defaultValue) {
			string subKeyPath = Path.Combine(optionsRegistryRoot, category);

			using(RegistryKey subKey = Registry.CurrentUser.OpenSubKey(subKeyPath, false)) {
				if (subKey == null) {
					return defaultValue;
				}
				
				return (string) subKey.GetValue(name, defaultValue);
			}
		}

		private void setValue(string category, string name, string value) {
			string subKeyPath = Path.Combine(optionsRegistryRoot, category);

			using(RegistryKey subKey = Registry.CurrentUser.CreateSubKey(subKeyPath)) {
				// Setting a property to null deletes the value, and the false argument keeps
				// DeleteValue from throwing when it is already absent; the next read then returns
				// null or the default.
				if (value != null) {
					subKey.SetValue(name, value);
				} else {
					subKey.DeleteValue(name, false);
				}
			}
		}

		private void setValue(string category, string name, bool value) {
			string subKeyPath = Path.Combine(optionsRegistryRoot, category);

			using(RegistryKey subKey = Registry.CurrentUser.CreateSubKey(subKeyPath)) {
				int integerValue = value ? 1 : 0;
				subKey.SetValue(name, integerValue);
			}
		}

		private string getValue(string category, string name) {
			string subKeyPath = Path.Combine(optionsRegistryRoot, category);

			using(RegistryKey subKey = Registry.CurrentUser.OpenSubKey(subKeyPath, false)) {
				if (subKey == null) {
					return null;
				}

				return (string) subKey.GetValue(name);
			}
		}

		private void setValue(string category, string name, string[] values) {
			string subKeyPath = Path.Combine(optionsRegistryRoot, category);

			using(RegistryKey subKey = Registry.CurrentUser.CreateSubKey(subKeyPath)) {
				if (values != null) {
					subKey.SetValue(name, values);
				} else {
					subKey.DeleteValue(name, false);
				}
			}
		}

		/// <summary>
		/// Returns null when the category subkey is missing, and uses deflt only when the subkey
		/// exists but lacks the value.
		/// </summary>
		private string[] getValue(string category, string name, string[] deflt) {
			string subKeyPath = Path.Combine(optionsRegistryRoot, category);

			using(RegistryKey subKey = Registry.CurrentUser.OpenSubKey(subKeyPath, false)) {
				if (subKey == null) {
					return null;
				}
				
				object value = subKey.GetValue(name, deflt);

				if (value == null) {
					return null;
				}

				// A value stored as one plain string is wrapped in a one-element array, so both
				// storage forms reach callers as string[].
				if (value is string) {
					return new string[] { (string) value };
				}

				else if (value is string[]) {
					return (string[]) value;
				}

				else {
					Trace.WriteLine("Unexpected registry type '" + value.GetType().Name + "'" +
						" for '" + subKey.Name + "'.");
					return null;
				}
			}
		}

		public string CategoriesFilter {
			get	{
				return getValue("General", "CategoriesFilter");
			}
			set	{
				setValue("General", "CategoriesFilter", value);
			}
		}

		public bool CacheProcess {
			get	{
				return getValue("General", "CacheProcess", true);
			}
			set	{
				setValue("General", "CacheProcess", value);
			}
		}

		public virtual bool ActivateOutputWindow {
			get	{
				return getValue("General", "ActivateOutputWindow", true);
			}
			set	{
				setValue("General", "ActivateOutputWindow", value);
			}
		}

		public virtual bool HideOutput {
			get	{
				return getValue("General", "HideOutput", true);
			}
			set	{
				setValue("General", "HideOutput", value);
			}
		}

		public bool AnyCPU32Bit {
			get {
				return getValue("General", "AnyCPU32Bit", true);
			}
			set {
				setValue("General", "AnyCPU32Bit", value);
			}
		}

		public string PassSoundLocation
		{
			get {
				return getValue("General", "PassSoundLocation");
			}
			set {
				setValue("General", "PassSoundLocation", value);
			}
		}
		
		public string FailSoundLocation
		{
			get {
				return getValue("General", "FailSoundLocation");
			}
			set {
				setValue("General", "FailSoundLocation", value);
			}
		}

		public string ReflectorApplication {
			get	{
				return getStringValue("Reflector", "Application", null);
			}
			set	{
				setValue("Reflector", "Application", value);
			}
		}

		public string[] CoverAssemblies {
			get	{
				string[] values = getValue("General", "CoverAssemblies", null);
				if (values == null) {
					return null;
				}

				// Each stored entry may hold several names separated by semicolons; for example
				// the entries "A; B;;" and "C" give A, B and C, with blanks trimmed and empty
				// pieces dropped.
				ArrayList arrayList = new ArrayList();
				foreach(string value in values) {
					string[] assemblies = value.Split(";".ToCharArray());
					foreach(string assembly in assemblies) {
						string trimmed = assembly.Trim();
						if (trimmed == "") {
							continue;
						}
						arrayList.Add(trimmed);
					}
				}
				// A stored value that yields no names returns an empty array rather than null,
				// which the coverage runner treats as having no assemblies to cover instead of
				// scanning the output folder.
				return (string[]) arrayList.ToArray(typeof(string));
			}
			set	{
				setValue("General", "CoverAssemblies", value);
			}
		}
	}
}
