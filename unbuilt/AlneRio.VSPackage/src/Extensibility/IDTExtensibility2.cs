/*
 * Declares here the COM enum and interface needed to connect the add-in. TypeIdentifier lets the
 * runtime treat them as equivalent to the types with the same identity elsewhere. Only
 * OnConnection is declared, and it is the only member AddInObject calls.
 */
using System;
using System.Runtime.InteropServices;

namespace Extensibility
{
    [Guid("289E9AF1-4973-11D1-AE81-00A0C90F26F4")]
    [TypeIdentifier("ac0714f2-3d04-11d1-ae7d-00a0c90f26f4", "Extensibility.ext_ConnectMode")]
    public enum ext_ConnectMode
    {
        /// <summary>
        /// Members take the values 0 to 5 in declaration order, so reordering them changes the mode
        /// the add-in receives; AfterStartup is 0.
        /// </summary>
        ext_cm_AfterStartup,
        ext_cm_Startup,
        ext_cm_External,
        ext_cm_CommandLine,
        ext_cm_Solution,
        ext_cm_UISetup
    }

    [ComImport]
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    [TypeIdentifier]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// Application and AddInInst are marshalled as IDispatch, and custom is passed by reference
        /// as a SAFEARRAY.
        /// </summary>
        [DispId(0x1)]
        void OnConnection([In][MarshalAs(UnmanagedType.IDispatch)] Object Application, [In]ext_ConnectMode ConnectMode, [In][MarshalAs(UnmanagedType.IDispatch)] Object AddInInst, [In] ref Array custom);
    }
}
