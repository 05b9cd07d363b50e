/*
 * Declares COM interop views of a MIME component: IMimeMessage loads a message from a stream
 * object, and IMimeEntity exposes a part's charset, content type, file name, multipart flag,
 * headers, child parts and raw data. Both are IUnknown-based, so calls bind by vtable slot and
 * member declaration order must match the native interface.
 */
namespace LANDETRO.MimeCOM
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// IMimeEntity interface.
    /// </summary>
    [ComImport, Guid("01F22852-0C09-4A4C-B41C-BBC6153078DB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMimeEntity
    {
        /// <summary>
        /// DispId values are not used for vtable calls on an IUnknown interface; position in the
        /// declaration is what counts.
        /// </summary>
        [DispId(0x60010002)]
        string Charset
        {
            // The returned BSTR is converted to a managed string by the marshaller.
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        
        [DispId(0x60010003)]
        string ContentType
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        
        [DispId(0x60010004)]
        string FileName
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        
        [DispId(0x60010005)]
        bool IsMultipart
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            get;
            
        }
        
        /// <summary>
        /// The header name is passed as a null-terminated ANSI string.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        HeaderCollectionClass GetHeader([In, MarshalAs(UnmanagedType.LPStr)] string Name);
        
        [DispId(0x6001000c)]
        MimeEntityCollectionClass Children
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Returned as a bare IUnknown; callers cast it to the interface they need.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetData();
    }

    /// <summary>
    /// IMimeMessage interface.
    /// </summary>
    [ComImport, Guid("ABEFDB43-5A60-4FE4-948D-D1D058BA8392"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMimeMessage
    {
        /// <summary>
        /// The stream is passed as an IUnknown object for the component to read from.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Load([In, MarshalAs(UnmanagedType.IUnknown)] object pStream);
    }
}
