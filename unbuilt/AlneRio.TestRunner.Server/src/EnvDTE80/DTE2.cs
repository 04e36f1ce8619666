/*
 * Declares the part of the Visual Studio DTE2 automation interface this code uses, Name and
 * Debugger. ComImport with TypeIdentifier lets the runtime match it to the real COM interface by
 * its GUID.
 */
namespace EnvDTE80 {
    using System;
    using System.Runtime.CompilerServices;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using EnvDTE;

    [Guid("2EE1E9FA-0AFE-4348-A89F-ED9CB45C99CF")]
    [ComImport()]
    [DefaultMember("Name")]
    [TypeIdentifier()]
    public interface DTE2 : EnvDTE._DTE {
        [DispId(0)]
        System.String Name {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Gives ManagedDebugger access to LocalProcesses and DetachAll.
        /// </summary>
        [DispId(244)]
        EnvDTE.Debugger Debugger {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(244)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
