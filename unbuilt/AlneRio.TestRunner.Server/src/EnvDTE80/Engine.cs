/*
 * Declares the COM debug engine interface with only its ID property, a string that ManagedDebugger
 * compares with the requested engine ID.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;

namespace EnvDTE80 {
    [Guid("8CEA6D39-EBEE-4DE9-B282-B5CECE9C9861")]
    [ComImport()]
    [TypeIdentifier()]
    public interface Engine {
        [DispId(101)]
        System.String ID {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(101)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
    }
}
