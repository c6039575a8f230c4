/*
 * Declares Excel's Windows collection locally, with its count and a default indexer that goes
 * through DispId 0. Unlike Sheets, the indexer is typed to return Window directly, so no cast is
 * needed. Excel collections are indexed from 1, so a loop runs from 1 to Count inclusive.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute]
    [global::System.Runtime.InteropServices.GuidAttribute("00020892-0000-0000-C000-000000000046")]
    [global::System.Runtime.InteropServices.ComImportAttribute]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface Windows : System.Collections.IEnumerable
    {
        void _VtblGap1_4();

        [global::System.Runtime.InteropServices.DispIdAttribute(118)]
        int Count
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(118)]
            get;
        }

        void _VtblGap2_2();

        [global::System.Runtime.CompilerServices.IndexerNameAttribute("_Default")]
        [global::System.Runtime.InteropServices.DispIdAttribute(0)]
        Window this[[global::System.Runtime.InteropServices.In]
        [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
        object Index]
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(0)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }
}
