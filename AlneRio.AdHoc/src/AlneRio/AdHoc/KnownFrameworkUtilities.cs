/*
 * Decides whether a member belongs to a known test framework by matching the assemblies that
 * define its attributes against a framework list kept in the registry. GetKnownFrameworks opens
 * the settings key, trying the current user hive before the local machine hive, and loads one
 * KnownFramework per subkey. FindKnownFramework then compares each attribute's assembly name with
 * every loaded entry.
 */
using System;
using System.Reflection;
using Microsoft.Win32;
using System.IO;
using System.Collections;

namespace AlneRio.AdHoc
{
	public class KnownFrameworkUtilities
	{			
		public KnownFrameworkUtilities()
		{
		}
		
		public const string KnownFrameworksKey = @"TortaTec\AlneRio.NET\KnownFrameworks";

		public static KnownFramework FindKnownFramework(MemberInfo method)
		{
			var knownFrameworks = GetKnownFrameworks(KnownFrameworksKey);
			return FindKnownFramework(method, knownFrameworks);
		}

		/// <summary>
		/// Returns the first entry that matches any attribute, with attributes checked in the order
		/// reflection returns them; inherited attributes are not considered, and no match gives
		/// null.
		/// </summary>
		public static KnownFramework FindKnownFramework
			(MemberInfo method, KnownFramework[] knownFrameworks)
		{
			object[] attributes = method.GetCustomAttributes(false);
			foreach (Attribute attribute in attributes) {
				string attributeAssemblyName = attribute.GetType().Assembly.GetName().Name;
				foreach(KnownFramework knownFramework in knownFrameworks) {							
					if (knownFramework.AssemblyName == attributeAssemblyName) {
						return knownFramework;
					}
				}
			}			
			return null;
		}

		public static KnownFramework[] GetKnownFrameworks(string knownFrameworksKey)
		{
			ArrayList knownFrameworks = new ArrayList();					

			// When the key is missing from both hives, the list stays empty and the result is an
			// empty array rather than null.
			using(RegistryKey key = openSoftwareSubkey(knownFrameworksKey))
				if (key != null) {				
					string[] subkeyNames = key.GetSubKeyNames();
					foreach(string subkeyName in subkeyNames) {				
						using(RegistryKey subkey = key.OpenSubKey(subkeyName)) {
							KnownFramework knownFramework = KnownFramework.Load(subkey);							
							knownFrameworks.Add(knownFramework);
						}
					}
				}
			
			return (KnownFramework[]) knownFrameworks.ToArray(typeof(KnownFramework));						
		}
						
		private static RegistryKey openSoftwareSubkey(string subkeyName)
		{		
			//Check HKCU first
			string softwareSubkey = getSoftwareSubkey(false, subkeyName);
			RegistryKey hkcu = Registry.CurrentUser.OpenSubKey(softwareSubkey);
			if (hkcu != null) {
				return hkcu;
			}
			
			//Then HKLM
			softwareSubkey = getSoftwareSubkey(true, subkeyName);
			return Registry.LocalMachine.OpenSubKey(softwareSubkey);
		}		

		private static string getSoftwareSubkey(bool hklm, string keyName)
		{		
			string path = "SOFTWARE";
			// Only the machine hive path gets the redirected node, and only from a 64-bit process,
			// giving SOFTWARE, then Wow6432Node, then the given key.
			if(hklm && IntPtr.Size == 8)
				path = Path.Combine(path,"Wow6432Node");
			path = Path.Combine(path,keyName);
			return path;
		}
	}
}
