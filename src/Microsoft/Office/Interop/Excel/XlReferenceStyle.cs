namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Reference style of Range.Address; the values are Excel's own.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifierAttribute("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.XlReferenceStyle")]
    public enum XlReferenceStyle
    {
        xlA1 = 1,
        xlR1C1 = -4150
    }
}
