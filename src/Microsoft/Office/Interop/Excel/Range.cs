/*
 * Declares locally the part of Excel's COM Range object that the program calls, so cells can be
 * addressed, read, written, hidden, checked for merging and selected. Calls go through IDispatch
 * by DispId, so each DispIdAttribute value decides which Excel member runs, not the order of
 * members. Range is enumerable, so foreach over a Range yields its cells. Many members return
 * further Range objects that can be chained, as in Cells, Columns, Rows or EntireRow.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// TypeIdentifier together with the GUID lets the runtime treat this interface as equivalent to
    /// Excel's own Range type, so objects Excel hands back can be cast to it.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute]
    [global::System.Runtime.InteropServices.GuidAttribute("00020846-0000-0000-C000-000000000046")]
    [global::System.Runtime.InteropServices.ComImportAttribute]
    [global::System.Runtime.InteropServices.InterfaceTypeAttribute(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface Range : System.Collections.IEnumerable
    {
        /// <summary>
        /// The runtime treats a member named _VtblGapN_M as a placeholder for M members that are
        /// not declared here. These placeholders must never be called.
        /// </summary>
        void _VtblGap1_6();

        /// <summary>
        /// Optional arguments left out are sent as missing, and ReferenceStyle defaults to xlA1.
        /// With the defaults, cell A1 comes back as "$A$1"; passing false for both absolute flags
        /// gives "A1".
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(236)]
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.BStr)]
        string get_Address(
            [global::System.Runtime.InteropServices.Optional]
            [global::System.Runtime.InteropServices.In]
            [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            object RowAbsolute,
            [global::System.Runtime.InteropServices.Optional]
            [global::System.Runtime.InteropServices.In]
            [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            object ColumnAbsolute,
            [global::System.Runtime.InteropServices.DefaultParameterValueAttribute(global::Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1)]
            [global::System.Runtime.InteropServices.Optional]
            [global::System.Runtime.InteropServices.In]
            global::Microsoft.Office.Interop.Excel.XlReferenceStyle ReferenceStyle,
            [global::System.Runtime.InteropServices.Optional]
            [global::System.Runtime.InteropServices.In]
            [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            object External,
            [global::System.Runtime.InteropServices.Optional]
            [global::System.Runtime.InteropServices.In]
            [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            object RelativeTo
        );

        void _VtblGap2_14();

        /// <summary>
        /// Returns a Range over the same cells. A single cell is then reached through
        /// get__Default(row, column), where both indexes are 1-based.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(238)]
        [SuppressMessage("Style", "IDE0051:Remove unused members", Justification = "Used in Excel automation")]
        Range Cells
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(238)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        void _VtblGap3_7();

        /// <summary>
        /// This is the 1-based number of the range's first column; for a range starting at C5 it is
        /// 3.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(240)]
        int Column
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(240)]
            get;
        }

        void _VtblGap4_1();

        [global::System.Runtime.InteropServices.DispIdAttribute(241)]
        Range Columns
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(241)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        void _VtblGap5_6();

        /// <summary>
        /// DispId 118 is also the Count of Sheets and Windows. Here it counts cells, or columns or
        /// rows when taken from Columns or Rows.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(118)]
        int Count
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(118)]
            get;
        }

        void _VtblGap6_6();

        /// <summary>
        /// DispId 0 is Excel's default member. For example, Cells.get__Default(2, 3) gives cell C2,
        /// returned as object that the caller must cast to Range.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(0)]
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
        object get__Default(
            [global::System.Runtime.InteropServices.Optional]
            [global::System.Runtime.InteropServices.In]
            [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            object RowIndex,
            [global::System.Runtime.InteropServices.Optional]
            [global::System.Runtime.InteropServices.In]
            [global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            object ColumnIndex
        );

        /// <summary>
        /// The last parameter, p2, is the value assigned to the indexed cell.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(0)]
        void set__Default([System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object RowIndex, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object ColumnIndex, [System.Runtime.InteropServices.Optional] [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object p2);

        void _VtblGap7_7();

        [global::System.Runtime.InteropServices.DispIdAttribute(246)]
        Range EntireColumn
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(246)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        [global::System.Runtime.InteropServices.DispIdAttribute(247)]
        Range EntireRow
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(247)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        void _VtblGap8_28();

        /// <summary>
        /// This is typed object, so callers must convert the returned variant themselves before
        /// treating it as a boolean.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(268)]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0051:Remove unused members", Justification = "Used in Excel automation")]
        object Hidden
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(268)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            get;
            [global::System.Runtime.InteropServices.DispIdAttribute(268)]
            [param: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            [param: global::System.Runtime.InteropServices.In]
            set;
        }

        void _VtblGap9_18();

        /// <summary>
        /// For a cell inside a merged block this gives the whole block; for an unmerged cell it
        /// gives the cell itself.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(1385)]
        Range MergeArea
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(1385)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// This returns a variant: true or false, or null when the range mixes merged and unmerged
        /// cells.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(208)]
        object MergeCells
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(208)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            get;
            [global::System.Runtime.InteropServices.DispIdAttribute(208)]
            [param: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            [param: global::System.Runtime.InteropServices.In]
            set;
        }

        void _VtblGap10_32();

        /// <summary>
        /// This is the 1-based number of the range's first row; for a range starting at C5 it is 5.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(257)]
        int Row
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(257)]
            get;
        }

        void _VtblGap11_3();

        [global::System.Runtime.InteropServices.DispIdAttribute(258)]
        Range Rows
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(258)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        void _VtblGap12_1();

        /// <summary>
        /// Excel raises an error when the range's worksheet is not the active sheet.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(235)]
        [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
        object Select();

        void _VtblGap13_29();

        /// <summary>
        /// Value2 skips the Currency and Date conversions, so dates arrive as serial numbers. A
        /// multi-cell range returns a 1-based two-dimensional object array.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(1388)]
        object Value2
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(1388)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            get;
            [global::System.Runtime.InteropServices.DispIdAttribute(1388)]
            [param: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Struct)]
            [param: global::System.Runtime.InteropServices.In]
            set;
        }

        void _VtblGap14_3();

        /// <summary>
        /// This is the worksheet that contains the range.
        /// </summary>
        [global::System.Runtime.InteropServices.DispIdAttribute(348)]
        Worksheet Worksheet
        {
            [global::System.Runtime.InteropServices.DispIdAttribute(348)]
            [return: global::System.Runtime.InteropServices.MarshalAsAttribute(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }
}
