/*
 * Declares the COM debugging-transport interface with just its Engines property, which lists the
 * debug engines that can attach to a process over that transport.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;

namespace EnvDTE80 {
    [Guid("C977EAED-9E6C-4122-9D28-9D5EAE2BDC33")]
    [ComImport()]
    [TypeIdentifier()]
    public interface Transport {
        [DispId(102)]
        EnvDTE80.Engines Engines {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(102)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
