/*
 * Declares Excel's Window object locally, exposing only Hwnd, the native window handle as an int.
 * Wrapped in an IntPtr, it is the kind of handle GetExcelSelectedCellBoundingRectAsync accepts.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute]
    [global::System.Runtime.InteropServices.GuidAttribute("00020893-0000-0000-C000-000000000046")]
    [global::System.Runtime.InteropServices.ComImportAttribute]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface Window
    {
        void _VtblGap1_104();

        [global::System.Runtime.InteropServices.DispIdAttribute(1950)]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused members", Justification = "Used in Excel automation")]
        int Hwnd
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(1950)]
            get;
        }
    }
}
