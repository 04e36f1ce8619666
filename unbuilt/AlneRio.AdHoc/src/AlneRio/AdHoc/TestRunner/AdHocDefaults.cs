using System;
using System.Reflection;
using AlneRio.AdHoc.TestRunner;

namespace AlneRio.AdHoc.TestRunner
{
    public class AdHocDefaults : AdHocDefaultsBase
    {
        public override object TryGetDefaultParameter(ParameterInfo parameterInfo)
        {
            var parameterType = parameterInfo.ParameterType;

            // A DTE object stored in the AppDomain data is handed to any parameter whose type the
            // versioned _DTE interface can be assigned to, and to the interfaces derived from it.
            var dte = AppDomain.CurrentDomain.GetData("DTE");
            if (dte != null)
            {
                var dte80 = Type.GetType("EnvDTE._DTE, EnvDTE, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", false);
                if (dte80 != null && (parameterType.IsAssignableFrom(dte80) || dte80.IsAssignableFrom(parameterType)))
                    return dte;
            }

            return base.TryGetDefaultParameter(parameterInfo);
        }
    }
}
