/*
 * Imports a COM MIME entity exposing metadata, headers, child entities and raw data; member order
 * defines the vtable slots, so it must not change.
 */
namespace LANDETRO.MimeCOM
{
    using System;
    using System.Runtime.InteropServices;

    [TypeIdentifier, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("01F22852-0C09-4A4C-B41C-BBC6153078DB"), ComImport]
    public interface IMimeEntity
    {
        string Charset { [return: MarshalAs(UnmanagedType.BStr)] get; }
        string ContentType { [return: MarshalAs(UnmanagedType.BStr)] get; }
        string FileName { [return: MarshalAs(UnmanagedType.BStr)] get; }
        bool IsMultipart { get; }
        [return: MarshalAs(UnmanagedType.Interface)]
        HeaderCollectionClass GetHeaders();
        MimeEntityCollectionClass Children { [return: MarshalAs(UnmanagedType.Interface)] get; }
        /// <summary>
        /// Data arrives as an untyped IUnknown object that callers must cast themselves.
        /// </summary>
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetData();
    }
}
