using System;
using System.Reflection;

namespace AlneRio.AdHoc.TestRunner
{
	/// <summary>
	/// Ad-hoc defaults that also supply the Visual Studio DTE object to parameters that accept it.
	/// </summary>
	public class AdHocDefaults : AdHocDefaultsBase
	{
		/// <summary>
		/// Method parameter to the default value for the given <param name="parameterInfo"/>. For example,
		/// this method may provide defaults for VSTO parameters passed to Main.
		/// </summary>
		/// <param name="parameterInfo">Reflection parameter on a method.</param>
		/// <returns>The default value or null.</returns>
		public override object TryGetDefaultParameter(ParameterInfo parameterInfo)
		{
			var type = parameterInfo.ParameterType;

			//For VSTO, default to DTE object in appdomain.
			var dte = AppDomain.CurrentDomain.GetData("DTE");
			if (dte != null)
			{
				// Resolved late and without throwing, so hosts without EnvDTE installed just fall
				// through to the base defaults.
				Type dteInterface = Type.GetType("EnvDTE._DTE, EnvDTE, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", false);
				// Any parameter type the DTE interface can be assigned to gets the host's DTE
				// object, including object itself, and so do the interfaces derived from it.
				if (dteInterface != null && (type.IsAssignableFrom(dteInterface) || dteInterface.IsAssignableFrom(type)))
				{
					return dte;
				}
			}
			return base.TryGetDefaultParameter(parameterInfo);
		}
	}
}
