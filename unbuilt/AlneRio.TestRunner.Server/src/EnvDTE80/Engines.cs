/*
 * Declares the COM collection of debug engines read from a transport. Enumerating it with foreach
 * is how ManagedDebugger finds an engine by ID.
 */
namespace EnvDTE80 {
    using System;
    using System.Collections;
    using System.Runtime.CompilerServices;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    [Guid("9F998C5E-549E-4C74-9FD8-B3A93D85A248")]
    [ComImport()]
    [TypeIdentifier()]
    [DefaultMember("Item")]
    public interface Engines : System.Collections.IEnumerable {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.Interface)]
        EnvDTE80.Engine Item([In()] [MarshalAs(UnmanagedType.Struct)] object index);

        /// <summary>
        /// DispId -4 is the standard COM new-enumerator ID. The custom marshaler wraps the returned
        /// COM enumerator as an IEnumerator.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        System.Collections.IEnumerator GetEnumerator();
    }
}
