/*
 * Declares the Excel worksheet members the program uses, activating a sheet and reading its name,
 * as a COM interface of its own. TypeIdentifier with Excel's interface GUID makes it
 * type-equivalent to the interop Worksheet, so the Excel interop assembly is not needed at run
 * time.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Local Worksheet interface with only the members used; called through IDispatch by DispId.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute]
    [global::System.Runtime.InteropServices.GuidAttribute("000208D8-0000-0000-C000-000000000046")]
    [global::System.Runtime.InteropServices.ComImportAttribute]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface Worksheet
    {
        [global::System.Runtime.InteropServices.DispIdAttribute(304)]
        void Activate();

        [global::System.Runtime.InteropServices.DispIdAttribute(110)]
        string Name
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(110)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }
    }
}
