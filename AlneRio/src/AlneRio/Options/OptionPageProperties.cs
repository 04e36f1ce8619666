/*
 * Keeps the add-in's options as values under HKEY_CURRENT_USER, below the root path given to the
 * constructor, with each option in a category subkey such as "General" or "Reflector". Each public
 * property reads through a typed getValue overload and writes through the matching setValue
 * overload. Readers open the category key read-only and fall back to a default or null when the
 * key or value is absent, while writers create the subkey when needed. Booleans are stored as
 * DWORD 0 or 1, strings as REG_SZ and string lists as REG_MULTI_SZ, and writing null deletes the
 * value. Reset removes the whole tree, so every property returns to its default.
 */
namespace AlneRio.Options {
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using Microsoft.Win32;

	/// <summary>
	/// AutoDual gives COM callers a dual interface, so they can read and set these properties by
	/// name as well as through a vtable.
	/// </summary>
	[ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual)]
	public class OptionPageProperties {
		public OptionPageProperties(string optionsRegistryRoot) {
			this.optionsRegistryRoot = optionsRegistryRoot;
		}

		public void Reset() {
			// DeleteSubKeyTree throws when the subkey does not exist, so Reset checks for it first
			// and does nothing on an unset root.
			if (subKeyExists(Registry.CurrentUser, optionsRegistryRoot)) {
				Registry.CurrentUser.DeleteSubKeyTree(optionsRegistryRoot);
			}
		}

		private static bool subKeyExists(RegistryKey key, string subKeyName) {
			// OpenSubKey returns null for a missing key, and the handle is released as soon as the
			// check is done.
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

		public bool CacheProcess {
			// When the value has never been written, this property and the other boolean options
			// read as true.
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

		public string ReflectorApplication {
			// Unlike the other string options, this one lives under the "Reflector" category and
			// reads through the overload that takes an explicit default.
			get { return getStringValue("Reflector", "Application", null); }
			set { setValue("Reflector", "Application", value); }
		}

		public string[] CoverAssemblies {
			get {
				// Gives null when the key or value is missing, but an empty array when every
				// stored entry is blank.
				string[] values = getValue("General", "CoverAssemblies", null);
				if (values == null) {
					return null;
				}
				/* Separate multiple values by a ';'. */
				System.Collections.ArrayList arrayList = new System.Collections.ArrayList();
				foreach (string value in values) {
					// Each stored entry may hold several names separated by ';'. For example,
					// {"A.dll; B.dll", " ; "} becomes {"A.dll", "B.dll"}, because parts are
					// trimmed and empty parts are dropped.
					string[] names = value.Split(';');
					foreach (string name in names) {
						string trimmedName = name.Trim();
						if (trimmedName == "") {
							continue;
						}
						arrayList.Add(trimmedName);
					}
				}
				return (string[]) arrayList.ToArray(typeof (string));
			}
			set { setValue("General", "CoverAssemblies", value); }
		}

		private void setValue(string category, string name, bool value) {
			string optionsKey = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(optionsKey)) {
				// Booleans are written as the integers 1 and 0 so that they can be read back as
				// DWORDs.
				int intValue = value ? 1 : 0;
				key.SetValue(name, intValue);
			}
		}

		private bool getValue(string category, string name, bool deflt) {
			string optionsKey = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(optionsKey, false)) {
				if (key == null) {
					return deflt;
				}
				object o = key.GetValue(name);
				// A value of any other registry type, such as the string "1", is ignored and the
				// default is returned. Any nonzero int reads as true.
				if (o == null || (o is int) == false) {
					return deflt;
				}
				int intValue = (int) o;
				return (intValue == 0) ? false : /* any value is true */ true;
			}
		}

		private string getStringValue(string category, string name, string defaultValue) {
			string optionsKey = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(optionsKey, false)) {
				if (key == null) {
					return defaultValue;
				}
				// This GetValue overload returns defaultValue when the value name is absent from
				// an existing key.
				return (string)key.GetValue(name, defaultValue);
			}
		}

		private void setValue(string category, string name, string value) {
			string optionsKey = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(optionsKey)) {
				// Null removes the value, and passing false to DeleteValue keeps that from
				// throwing when there is nothing to delete.
				if (value != null) {
					key.SetValue(name, value);
				} else {
					key.DeleteValue(name, false);
				}
			}
		}

		private string getValue(string category, string name) {
			string optionsKey = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(optionsKey, false)) {
				if (key == null) {
					return null;
				}
				// Gives null when the value is absent, because GetValue returns null when no
				// default is passed.
				return (string) key.GetValue(name);
			}
		}

		private void setValue(string category, string name, string[] values) {
			string optionsKey = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(optionsKey)) {
				if (values != null) {
					// A string array is written as a multi-string value.
					key.SetValue(name, values);
				} else {
					key.DeleteValue(name, false);
				}
			}
		}

		private string[] getValue(string category, string name, string[] deflt) {
			string optionsKey = Path.Combine(optionsRegistryRoot, category);
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(optionsKey, false)) {
				if (key == null) {
					// A missing category key gives null whatever deflt is. Only a missing value
					// inside an existing key falls back to deflt.
					return null;
				}
				object o = key.GetValue(name, deflt);
				if (o == null) {
					return null;
				}
				// A single REG_SZ, for example one entered by hand, is accepted as a one-entry
				// list.
				if (o is string) {
					return new string[] {(string) o};
				}
				if (o is string[]) {
					return (string[]) o;
				}
				// Any other type, such as a DWORD, is reported to the trace and treated as no
				// value.
				System.Diagnostics.Trace.WriteLine("Unexpected registry type '" + o.GetType().Name + "' for '" + key.Name + "'.");
				return null;
			}
		}

		/// <summary>
		/// The default root, used by the parameterless AnyCpuService constructor.
		/// </summary>
		public const string OptionsRegistryRoot = @"Software\TortaTec\AlneRio.NET\Options";
		/// <summary>
		/// A path relative to HKEY_CURRENT_USER, to which each category name is appended with
		/// Path.Combine.
		/// </summary>
		private readonly string optionsRegistryRoot;
	}
}
