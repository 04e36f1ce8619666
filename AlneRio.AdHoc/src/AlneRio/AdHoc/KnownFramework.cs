/*
 * Holds one known test framework read from a registry subkey: the simple assembly name its
 * attributes come from, and the warning lines to show instead of running a member.
 */
using Microsoft.Win32;

namespace AlneRio.AdHoc
{
	public class KnownFramework
	{
		public static KnownFramework Load(RegistryKey key)
		{
			string assemblyName = (string) key.GetValue("AssemblyName");
			string[] warning = (string[]) key.GetValue("Warning");
			return new KnownFramework(assemblyName, warning);
		}

		public KnownFramework(string assemblyName, string[] warning)
		{
			this.assemblyName = assemblyName;
			this.warning = warning;
		}

		string assemblyName;
		public string AssemblyName
		{
			get { return assemblyName; }
		}

		string[] warning;
		public string[] Warning
		{
			get { return warning; }
		}
	}
}
