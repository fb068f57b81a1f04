/*
 * Declares managed views of the ADSI COM interfaces for a security descriptor, its access control
 * list and the list's entries. A caller reads DiscretionaryAcl as a plain IDispatch object, casts
 * it to IADsAccessControlList, and enumerates that list to reach the entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ActiveDs
{
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsDual), TypeIdentifier, Guid("B8C787CA-9BDD-11D0-852C-00C04FD8D503")]
    public interface IADsSecurityDescriptor
    {
        /// <summary>
        /// Only the DACL is declared here; its value crosses as IDispatch, so the result must be
        /// cast before it can be enumerated.
        /// </summary>
        [DispId(8)]
        object DiscretionaryAcl { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.IDispatch)] [DispId(8)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [param: MarshalAs(UnmanagedType.IDispatch)] [DispId(8)] set; }
    }


    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("B7EE91CC-9BDD-11D0-852C-00C04FD8D503"), TypeIdentifier]
    public interface IADsAccessControlList : IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard COM new-enum member; the custom marshaler wraps the returned
        /// IEnumVARIANT as a .NET IEnumerator so foreach works.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(-4)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }

    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsDual), Guid("B4F3A14C-9BDD-11D0-852C-00C04FD8D503"), TypeIdentifier]
    public interface IADsAccessControlEntry
    {
        /// <summary>
        /// Strings cross as BSTRs in both directions.
        /// </summary>
        [DispId(8)]
        string Trustee { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] [DispId(8)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: MarshalAs(UnmanagedType.BStr), In] [DispId(8)] set; }
        [DispId(6)]
        string ObjectType { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] [DispId(6)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: MarshalAs(UnmanagedType.BStr), In] [DispId(6)] set; }
        [DispId(3)]
        int AceType { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(3)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] [DispId(3)] set; }
    }
}
