/*
 * Declares Excel's Sheets collection locally, giving access to its count and indexer so sheets can
 * be listed or picked. Its default indexer takes either a 1-based position or a sheet name. It
 * returns a plain IDispatch object, because the collection can hold different sheet kinds, so the
 * caller casts the result. IndexerName("_Default") maps the C# indexer onto DispId 0, Excel's
 * default member.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Minimal local Sheets interface matched by GUID; like the other Excel interfaces in these
    /// files it is called through IDispatch.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute]
    [global::System.Runtime.InteropServices.GuidAttribute("000208D7-0000-0000-C000-000000000046")]
    [global::System.Runtime.InteropServices.ComImportAttribute]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface Sheets : System.Collections.IEnumerable
    {
        void _VtblGap1_5();

        /// <summary>
        /// This counts every sheet in the collection.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(118)]
        int Count
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(118)]
            get;
        }

        void _VtblGap2_12();

        [global::System.Runtime.CompilerServices.IndexerNameAttribute("_Default")]
        [global::System.Runtime.InteropServices.DispIdAttribute(0)]
        object this[[global::System.Runtime.InteropServices.In]
        [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
        object Index]
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.IDispatch)]
            get;
        }
    }
}
