/*
 * Chooses a debug engine GUID string for an EnvDTE project from its kind and its active
 * configuration. FindDebugEngineID switches on project.Kind: one kind reads the integer
 * DebuggerType property, four kinds share the boolean EnableUnmanagedDebugging property, and any
 * other kind throws ApplicationException naming the kind.
 */
using System;
using EnvDTE;

namespace TortaTec.EnvDte
{
    /// <summary>
    /// Utilities for working with Debug Engines: http://msdn.microsoft.com/en-us/library/bcz780kb.aspx
    /// </summary>
    public class DebugEngineUtils
    {
        /// <summary>
        /// GUID strings that FindDebugEngineID returns; only Native, Managed and Mixed are ever
        /// chosen there, while Tsql, Script and Managed_CoreCLR are only listed.
        /// </summary>
        public class EngineID
        {
            public static string Native = "{3B476D35-A401-11D2-AAD4-00C04F990171}";
            public static string Managed = "{449EC4CC-30D2-4032-9256-EE18EB41B62B}";
            public static string Tsql = "{5AF6F83C-B555-11D1-8418-00C04FA302A1}";
            public static string Mixed = "{92EF0900-2251-11D2-B72E-0000F87572EF}";
            public static string Script = "{F200A7E7-DEA5-11D0-B854-00A0244A1DE2}";
            public static string Managed_CoreCLR = "{2E36F1D4-B23C-435D-AB41-18E608940038}";
        }

        public static string FindDebugEngineID( Project project )
        {
            // Read before the switch, so a project without an active configuration fails here even
            // when its kind would have been rejected anyway.
            Properties properties = project.ConfigurationManager.ActiveConfiguration.Properties;
            string projectKind = project.Kind;

            switch ( projectKind )
            {
                case "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}": // C++
                    // The boxed value is unboxed straight to int, so a property holding another
                    // type throws InvalidCastException; 0 gives Native, 1 and 3 both give Managed,
                    // 2 gives Mixed.
                    int value = (int)properties.Item( "DebuggerType" ).Value;
                    switch ( value )
                    {
                        case 0:
                            return EngineID.Native;
                        case 1:
                            return EngineID.Managed;
                        case 2:
                            return EngineID.Mixed;
                        case 3:
                            return EngineID.Managed;
                        default:
                            throw new ApplicationException( "Unknown DebuggerType '" + value + "'" );
                    }

                case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}": // C#
                case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}": // Visual Basic
                case "{E6FDF86B-F3D1-11D4-8576-0002A516ECE8}": // J#
                case "{f2a71f9b-5d33-465a-a702-920d77279786}": // F#
                    // Unboxed directly to bool, so a non-bool value throws InvalidCastException;
                    // true maps to Mixed, false to Managed.
                    bool enableUnmanagedDebugging = (bool)properties.Item("EnableUnmanagedDebugging").Value;
                    if (enableUnmanagedDebugging)
                    {
                        return EngineID.Mixed;
                    }
                    else
                    {
                        return EngineID.Managed;
                    }

                default:
                    throw new ApplicationException("Unknown Project Kind '" + projectKind + "'");
            }
        }
    }
}
