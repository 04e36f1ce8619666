/*
 * Declares the COM process interface with the members ManagedDebugger needs. ProcessID is used to
 * find the process, Transport to list its debug engines, and Attach2 to attach.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;

namespace EnvDTE80 {
    [Guid("95AC1923-6EAA-427C-B43E-6274A8CA6C95")]
    [ComImport()]
    [DefaultMember("Name")]
    [TypeIdentifier()]
    public interface Process2 : EnvDTE.Process {
        [DispId(0)]
        System.String Name {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(100)]
        System.Int32 ProcessID {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(100)]
            get;
        }

        /// <summary>
        /// Takes the engine selection as a VARIANT; ManagedDebugger passes a single Engine. When
        /// the argument is omitted, it defaults to an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1001)]
        void Attach2([In()] [Optional()] [DefaultParameterValue("")] [MarshalAs(UnmanagedType.Struct)] object Engines);

        [DispId(1100)]
        EnvDTE80.Transport Transport {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1100)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }
}
