using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace KensakuKun
{
    // SKELETON: to be implemented (issue 3)
    public static class ExcelStyleLoader
    {
        public static Task LoadStylesAsync(List<SearchResultItem> items, SearchRequest req, CancellationToken ct) => throw new NotImplementedException();
        public static Dictionary<string, Dictionary<string, int>> BuildStyleIndexCache(Dictionary<string, WorksheetPart> worksheetParts, Dictionary<string, HashSet<string>> neededCells) => throw new NotImplementedException();
        public static void PopulateSearchResultItemStyle(SearchResultItem item, XLWorkbook? wb, IXLWorksheet? ws, SpreadsheetDocument? doc, List<CellFormat>? cellFormats, List<Fill>? fills, Dictionary<string, int>? styleIndexMap, SharedStringTable? sst, Dictionary<string, Cell>? sourceCells, string defaultBackground, bool isExport) => throw new NotImplementedException();
    }
}
