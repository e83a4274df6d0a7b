/*
 * Imports a COM header field with a read-only name and a writable value.
 */
namespace LANDETRO.MimeCOM
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("8052EFCB-1AAD-4372-9283-AABBE040F615"), ComImport, TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IHeaderField
    {
        string Name { [return: MarshalAs(UnmanagedType.BStr)] get; }
        /// <summary>
        /// Reads return a BSTR, while writes pass a plain null-terminated UTF-16 pointer.
        /// </summary>
        string Value { [return: MarshalAs(UnmanagedType.BStr)] get; [param: In, MarshalAs(UnmanagedType.LPWStr)] set; }
    }
}
