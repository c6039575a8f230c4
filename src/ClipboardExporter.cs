/*
 * Builds clipboard content for copied search results in two forms at once: an Excel "XML
 * Spreadsheet" workbook that carries per-cell styles, and tab-separated plain text. Each of the
 * three public entry points (a single cell, whole rows, a block of cells) reduces its input to a
 * list of items plus an ordered header list and hands both to ExportInternal. ExportInternal walks
 * every item against every header, getting the value from GetCellValueStr, a StyleInfo from
 * ExtractStyle and the cell markup from GenerateCellXml, and it gives identical styles one shared
 * ID. Styles are written only after all rows are built, because the IDs exist only then, and the
 * finished strings go to SetClipboardData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Text;

namespace KensakuKun
{
    public static class ClipboardExporter
    {
        /// <summary>
        /// Copies a single cell to the clipboard as excel xml and text.
        /// </summary>
        public static void CopyCell(SearchResultItem? item, string headerName)
        {
            // A null item copies nothing and leaves the clipboard as it was.
            if (item == null) return;
            // A null selection makes every header count as selected, and false leaves out the
            // header row, so only the one value is copied.
            ExportInternal(new List<SearchResultItem> { item }, new List<string> { headerName }, null, false);
        }

        /// <summary>
        /// Copies multiple rows to the clipboard as excel xml and text (with headers).
        /// </summary>
        public static void CopyRows(List<SearchResultItem> orderedSelectedItems, List<string> headers)
        {
            // An empty selection returns before the clipboard is touched; headers set both which
            // columns appear and their order.
            if (orderedSelectedItems.Count == 0) return;
            // True adds a styled header row to the XML and a caption line at the top of the text.
            ExportInternal(orderedSelectedItems, headers, null, true);
        }

        /// <summary>
        /// Copies a continuous block of multiple cells to the clipboard.
        /// </summary>
        public static void CopyMultiCells(List<DataGridCellInfo> selectedCells, List<DataGridColumn> orderedColumns, ItemCollection items)
        {
            if (selectedCells.Count == 0) return;

            // Build row index mapping
            var rowIndexMap = new Dictionary<object, int>();
            // Maps each grid item to its position in ItemCollection so the selected cells can be
            // bounded by row; if an item appears twice, its last index wins.
            for (int r = 0; r < items.Count; r++)
            {
                rowIndexMap[items[r]] = r;
            }
            
            int minRowIndex = int.MaxValue;
            int maxRowIndex = int.MinValue;
            // Finds the lowest and highest row index among selected cells, ignoring cells whose
            // item is not in items. For example, cells on rows 2 and 5 give 2 and 5, so rows 3 and
            // 4 are exported too, with their cells blank.
            foreach (var cellInfo in selectedCells)
            {
                if (rowIndexMap.TryGetValue(cellInfo.Item, out int idx))
                {
                    if (idx < minRowIndex) minRowIndex = idx;
                    if (idx > maxRowIndex) maxRowIndex = idx;
                }
            }

            // Keeps only columns with at least one selected cell and orders them by DisplayIndex,
            // so an unselected column between two selected ones is dropped. Header text becomes
            // the key that later matches cells by name.
            var targetHeaders = orderedColumns
                .Where(c => selectedCells.Any(sc => sc.Column == c))
                .OrderBy(c => c.DisplayIndex)
                .Select(c => c.Header?.ToString() ?? "")
                .ToList();

            var targetItems = new List<SearchResultItem>();
            // If no selected cell matched a row, min stays int.MaxValue and max stays
            // int.MinValue, so this loop never runs and nothing is exported. Rows that are not
            // SearchResultItem are skipped.
            for (int r = minRowIndex; r <= maxRowIndex; r++)
            {
                if (items[r] is SearchResultItem si)
                    targetItems.Add(si);
            }

            // Passing selectedCells makes ExportInternal blank the unselected cells inside the row
            // range.
            ExportInternal(targetItems, targetHeaders, selectedCells, false);
        }

        /// <summary>
        /// As a record it has value equality over all fields, which lets ExportInternal use it as a
        /// dictionary key so cells formatted the same share one style ID.
        /// </summary>
        private record StyleInfo(
            string FontColor, string BgColor, string PtColor, string PtType,
            bool IsBold, bool IsItalic, bool HasStrike, bool HasUnderline,
            double FontSize, string FontFamily, bool WrapText,
            string AlignHoriz, string AlignVert, string NumFormat, bool IsLink, bool HasBorder
        )
        {
            public string ToXmlStyle(string styleId)
            {
                var sb = new StringBuilder();
                // An empty vertical alignment falls back to Center, while an empty horizontal
                // alignment leaves the attribute out entirely.
                sb.AppendLine($"<Style ss:ID=\"{styleId}\"><Alignment{(string.IsNullOrEmpty(AlignVert) ? " ss:Vertical=\"Center\"" : " ss:Vertical=\"" + AlignVert + "\"")}{(string.IsNullOrEmpty(AlignHoriz) ? "" : " ss:Horizontal=\"" + AlignHoriz + "\"")}{(WrapText ? " ss:WrapText=\"1\"" : "")}/>");

                // Link cells use a fixed color and are always underlined, whatever color the
                // item's style gives.
                var fontColor = IsLink ? "#0563C1" : FontColor;
                var fontUnderline = (IsLink || HasUnderline) ? " ss:Underline=\"Single\"" : "";
                var fontStrike = HasStrike ? " ss:StrikeThrough=\"1\"" : "";
                var fontBold = IsBold ? " ss:Bold=\"1\"" : "";
                var fontItalic = IsItalic ? " ss:Italic=\"1\"" : "";
                // A size of 0 leaves out ss:Size.
                var fontSize = FontSize > 0 ? $" ss:Size=\"{FontSize}\"" : "";
                var fontName = !string.IsNullOrEmpty(FontFamily) ? " ss:FontName=\"" + FontFamily + "\"" : "";

                var fontAttrStr = "";
                if (!string.IsNullOrEmpty(fontColor)) fontAttrStr += " ss:Color=\"" + fontColor + "\"";
                fontAttrStr += fontBold + fontItalic + fontStrike + fontUnderline + fontSize + fontName;

                // The Font element is written only when at least one attribute was set.
                if (!string.IsNullOrEmpty(fontAttrStr))
                {
                    sb.AppendLine($"<Font{fontAttrStr}/>");
                }

                // Interior is written when there is a color or a pattern other than Solid or None;
                // a Solid pattern with no colors writes nothing.
                if (!string.IsNullOrEmpty(BgColor) || !string.IsNullOrEmpty(PtColor) || (PtType != "Solid" && PtType != "None"))
                {
                    var interior = "<Interior ss:Pattern=\"" + PtType + "\"";
                    if (!string.IsNullOrEmpty(BgColor)) interior += " ss:Color=\"" + BgColor + "\"";
                    if (!string.IsNullOrEmpty(PtColor)) interior += " ss:PatternColor=\"" + PtColor + "\"";
                    interior += "/>";
                    sb.AppendLine(interior);
                }

                if (HasBorder)
                {
                    // Every bordered cell gets thin continuous lines on all four sides.
                    sb.AppendLine("<Borders><Border ss:Position=\"Bottom\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\"/><Border ss:Position=\"Left\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\"/><Border ss:Position=\"Right\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\"/><Border ss:Position=\"Top\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\"/></Borders>");
                }

                var numberFormat = !string.IsNullOrEmpty(NumFormat) ? "<NumberFormat ss:Format=\"" + NumFormat + "\"/>" : "";

                if (!string.IsNullOrEmpty(numberFormat))
                {
                    sb.AppendLine(numberFormat);
                }

                sb.AppendLine("</Style>");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds the XML header, rows and styles in separate builders and writes the TSV text at
        /// the same time, so the two clipboard formats hold the same cells in the same order.
        /// </summary>
        private static void ExportInternal(IReadOnlyList<SearchResultItem> items, IReadOnlyList<string> headers, List<DataGridCellInfo>? selectedCells, bool outputHeaders)
        {
            var xmlSb = new StringBuilder();
            xmlSb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            xmlSb.AppendLine("<?mso-application progid=\"Excel.Sheet\"?>");
            xmlSb.AppendLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:html=\"http://www.w3.org/TR/REC-html40\">");

            // Each distinct StyleInfo gets an ID "s1", "s2" and so on, in the order it is first
            // met.
            var stylesMap = new Dictionary<StyleInfo, string>();
            var styleCounter = 1;

            var tableSb = new StringBuilder();
            var tsvSb = new StringBuilder();

            if (outputHeaders)
            {
                tableSb.AppendLine("<Row>");
                foreach (var h in headers)
                {
                    // The captions "リンク1" and "リンク2" are shortened to "1" and "2"; the text line
                    // below applies the same rule, so the two must stay in step.
                    var displayH = h == "リンク1" ? "1" : (h == "リンク2" ? "2" : h);
                    tableSb.AppendLine($"<Cell ss:StyleID=\"sHeader\"><Data ss:Type=\"String\">{System.Security.SecurityElement.Escape(displayH)}</Data></Cell>");
                }
                tableSb.AppendLine("</Row>");
                
                tsvSb.AppendLine(string.Join("\t", headers.Select(h => h == "リンク1" ? "1" : (h == "リンク2" ? "2" : h))));
            }

            foreach (var item in items)
            {
                tableSb.AppendLine("<Row>");
                var currentRowTsv = new List<string>();

                // Cells of this row are found by comparing each cell's Item with the current item
                // using ==.
                var selectedCellsInRow = selectedCells != null 
                    ? selectedCells.Where(sc => sc.Item == item).ToList() 
                    : null;

                foreach (var header in headers)
                {
                    bool isSelected = true;
                    if (selectedCells != null)
                    {
                        // A column counts as selected when its header text equals this header, so
                        // two columns with the same caption would both match.
                        isSelected = selectedCellsInRow != null 
                                     && selectedCellsInRow.Any(sc => sc.Column.Header?.ToString() == header);
                    }

                    // Unselected cells still add an empty entry, which keeps the tab columns
                    // aligned.
                    string valStr = isSelected ? GetCellValueStr(item, header) : "";
                    currentRowTsv.Add(valStr);

                    var styleInfo = ExtractStyle(item, header, isSelected);

                    // A style seen before reuses its ID, so the Styles section holds one entry per
                    // distinct format rather than one per cell.
                    if (!stylesMap.TryGetValue(styleInfo, out var styleId))
                    {
                        styleId = $"s{styleCounter++}";
                        stylesMap[styleInfo] = styleId;
                    }

                    tableSb.AppendLine(GenerateCellXml(item, header, isSelected, styleId, valStr));
                }
                tableSb.AppendLine("</Row>");
                tsvSb.AppendLine(string.Join("\t", currentRowTsv));
            }

            // Output Styles
            xmlSb.AppendLine("<Styles>");
            // The Default style gives unstyled cells centered vertical alignment.
            xmlSb.AppendLine("<Style ss:ID=\"Default\" ss:Name=\"Normal\"><Alignment ss:Vertical=\"Center\"/></Style>");
            if (outputHeaders)
            {
                // sHeader is defined only when the header row that refers to it is written.
                xmlSb.AppendLine("<Style ss:ID=\"sHeader\"><Alignment ss:Vertical=\"Center\" ss:Horizontal=\"Center\"/><Font ss:Bold=\"1\" ss:Color=\"#FFFFFF\"/><Interior ss:Pattern=\"Solid\" ss:Color=\"#4472C4\"/><Borders><Border ss:Position=\"Bottom\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\"/><Border ss:Position=\"Left\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\"/><Border ss:Position=\"Right\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\"/><Border ss:Position=\"Top\" ss:LineStyle=\"Continuous\" ss:Weight=\"1\"/></Borders></Style>");
            }
            foreach (var kvp in stylesMap)
            {
                xmlSb.Append(kvp.Key.ToXmlStyle(kvp.Value));
            }
            xmlSb.AppendLine("</Styles>");

            // Styles must come before the worksheet, which is why rows were collected in their own
            // builder and appended here.
            xmlSb.AppendLine("<Worksheet ss:Name=\"Sheet1\"><Table>");
            xmlSb.Append(tableSb);
            xmlSb.AppendLine("</Table></Worksheet></Workbook>");

            // TrimEnd removes the newline after the last row, and also any trailing tabs when that
            // row ends in empty cells.
            SetClipboardData(xmlSb.ToString(), tsvSb.ToString().TrimEnd());
        }

        private static StyleInfo ExtractStyle(SearchResultItem item, string header, bool isSelected)
        {
            // All unselected cells get the same plain style, with no colors and no border, so they
            // share one ID.
            if (!isSelected) return new StyleInfo("", "", "", "Solid", false, false, false, false, 0, "", false, "", "Center", "", false, false);

            var style = item.GetExportStyle(header);
            // An automatic foreground leaves the color empty, so no ss:Color is written and Excel
            // uses its default.
            var fontColor = style.IsForegroundAuto ? "" : ToXmlSsColor(style.ForegroundBrush);
            var bgColor = ToXmlSsColor(style.BackgroundBrush);
            var ptColor = ToXmlSsColor(style.PatternColorBrush);
            var ptType = ConvertToXmlSsPattern(style.PatternType);

            // Link columns and the "隠" column are centered horizontally.
            var alignHoriz = (header == "リンク1" || header == "リンク2" || header == "隠") ? "Center" : "";
            // This format goes with the DateTime type that GenerateCellXml sets for the same
            // column.
            var numFormat = header == "更新日付" ? "yyyy/mm/dd\\ hh:mm" : "";
            // Link styling applies only when LicenseHelper allows hyperlinks; otherwise the mark
            // keeps the item's own colors.
            var isLink = (header == "リンク1" || header == "リンク2") && LicenseHelper.AllowHyperlinks(null);

            // Every selected cell gets a border, a fixed font family and size 11, whatever the
            // item's style says.
            var hasBorder = true;
            var fontFamily = "BIZ UDPゴシック";
            var fontSize = 11.0;
            // The cell value column always wraps, so multi-line values written with &#10; show on
            // separate lines.
            var wrapText = (header == "セルの値" || style.WrapText);

            return new StyleInfo(
                fontColor,
                bgColor,
                ptColor,
                ptType,
                style.IsBold,
                style.IsItalic,
                style.HasStrikethrough,
                style.HasUnderline,
                fontSize,
                fontFamily,
                wrapText,
                alignHoriz,
                style.VerticalAlignment,
                numFormat,
                isLink,
                hasBorder
            );
        }

        private static string GenerateCellXml(SearchResultItem item, string header, bool isSelected, string styleId, string val)
        {
            if (!isSelected)
            {
                // Unselected cells keep their style ID but hold an empty string.
                return $"<Cell ss:StyleID=\"{styleId}\"><Data ss:Type=\"String\"></Data></Cell>";
            }

            // Escape content
            var dataType = "String";
            // A null value becomes an empty string after escaping.
            var outputVal = System.Security.SecurityElement.Escape(val) ?? "";

            if (header == "No")
            {
                // "No" comes from an integer's ToString, so it can be typed as Number.
                dataType = "Number";
            }
            else if (header == "更新日付")
            {
                // Parsing uses the current culture; if it fails, the value stays an escaped
                // String, and if it succeeds it is rewritten in the fixed form the DateTime type
                // needs.
                if (DateTime.TryParse(val, out var dt))
                {
                    dataType = "DateTime";
                    outputVal = dt.ToString("yyyy-MM-ddTHH:mm:ss.000");
                }
            }

            var formulaAttr = "";
            if (header == "リンク1" || header == "リンク2")
            {
                // Without hyperlink permission no formula is written: "リンク2" shows the item's
                // Link2Mark and "リンク1" always shows "■".
                if (!LicenseHelper.AllowHyperlinks(null))
                {
                    outputVal = header == "リンク2" ? item.Link2Mark : "■";
                }
                else
                {
                    // With permission, the escaped value goes into ss:Formula and the cell shows
                    // the item's link mark.
                    formulaAttr = $" ss:Formula=\"{outputVal}\"";
                    outputVal = header == "リンク2" ? item.Link2Mark : item.Link1Mark;
                }
            }
            else
            {
                // Line breaks are turned into &#10; after escaping, so the ampersand is not
                // escaped again; "\r\n" is replaced first so one CRLF gives one break, not two.
                outputVal = outputVal.Replace("\r\n", "&#10;").Replace("\n", "&#10;").Replace("\r", "&#10;");
            }

            var dataElement = GenerateDataElementXml(item, header, dataType, outputVal);

            var commentXml = "";
            // A cell comment is attached only in the "セルの値" column and only when the item has one.
            if (header == "セルの値" && item.HasComment)
            {
                commentXml = "<Comment><ss:Data xmlns=\"http://www.w3.org/TR/REC-html40\">" + System.Security.SecurityElement.Escape(item.CommentText ?? "") + "</ss:Data></Comment>";
            }

            return $"<Cell ss:StyleID=\"{styleId}\"{formulaAttr}>{dataElement}{commentXml}</Cell>";
        }

        /// <summary>
        /// Any header not listed, including "コメント", yields an empty string, though
        /// GenerateDataElementXml can still fill a "コメント" cell from rich text.
        /// </summary>
        private static string GetCellValueStr(SearchResultItem item, string header)
        {
            return header switch
            {
                "No" => item.No.ToString(),
                "パス" => item.DirectoryPath,
                "置換後パス" => item.ReplacePath,
                "フルパス" => item.FullPath,
                "リンク1" => item.Hyperlink1,
                "リンク2" => item.Hyperlink2,
                "更新日付" => item.UpdateDate,
                "シート名" => item.SheetName,
                "検索単語" => item.SearchKey,
                "ファイル名" => item.FileName,
                "セル番地" => item.CellAddress,
                "セルの値" => item.CellValue,
                "更新者" => item.Updater,
                "隠" => item.HiddenMark,
                _ => ""
            };
        }

        private static void SetClipboardData(string xmlSpreadsheet, string textData)
        {
            System.Windows.DataObject data = new System.Windows.DataObject();
            byte[] xmlBytes = System.Text.Encoding.UTF8.GetBytes(xmlSpreadsheet);
            // The XML goes in as a UTF-8 MemoryStream under the "XML Spreadsheet" format, with the
            // TSV as Text beside it; true keeps the data on the clipboard after the application
            // exits.
            data.SetData("XML Spreadsheet", new System.IO.MemoryStream(xmlBytes));
            data.SetData(System.Windows.DataFormats.Text, textData);
            System.Windows.Clipboard.SetDataObject(data, true);
        }

        private static string GenerateDataElementXml(SearchResultItem item, string headerName, string dataType, string outputVal)
        {
            // Rich text replaces the whole Data element, so the newline-escaped plain value is not
            // used; an empty rich-text result falls back to the plain Data element.
            if (headerName == "セルの値" && item.HasRichText && item.RichTextParts != null && item.RichTextParts.Count > 0)
            {
                string styledVal = RichTextAdapter.ApplyToXmlSpreadsheet(item.RichTextParts!);
                if (!string.IsNullOrEmpty(styledVal))
                {
                    return styledVal;
                }
            }
            else if (headerName == "コメント" && item.HasCommentRichText && item.CommentRichTextParts != null && item.CommentRichTextParts.Count > 0)
            {
                string styledVal = RichTextAdapter.ApplyToXmlSpreadsheet(item.CommentRichTextParts!);
                if (!string.IsNullOrEmpty(styledVal))
                {
                    return styledVal;
                }
            }
            
            return $"<Data ss:Type=\"{dataType}\">{outputVal}</Data>";
        }

        /// <summary>
        /// Only SolidColorBrush gives a color, and alpha is dropped: an opaque red gives "#FF0000".
        /// Any other brush, or exactly Colors.Transparent, gives "" so no attribute is written.
        /// </summary>
        private static string ToXmlSsColor(System.Windows.Media.Brush brush)
        {
            if (brush is System.Windows.Media.SolidColorBrush scb && scb.Color != System.Windows.Media.Colors.Transparent)
            {
                return $"#{scb.Color.R:X2}{scb.Color.G:X2}{scb.Color.B:X2}";
            }
            return "";
        }

        /// <summary>
        /// Maps the style's pattern names to ss:Pattern values; an empty or unknown name becomes
        /// "Solid".
        /// </summary>
        private static string ConvertToXmlSsPattern(string closedXmlPattern)
        {
            if (string.IsNullOrEmpty(closedXmlPattern)) return "Solid";
            
            return closedXmlPattern switch
            {
                "None" => "None",
                "Solid" => "Solid",
                "MediumGray" => "Gray50",
                "DarkGray" => "Gray75",
                "LightGray" => "Gray25",
                "Gray125" => "Gray125",
                "Gray0625" => "Gray0625",
                "DarkHorizontal" => "HorzStripe",
                "DarkVertical" => "VertStripe",
                "DarkDown" => "ReverseDiagStripe",
                "DarkUp" => "DiagStripe",
                "DarkGrid" => "DiagCross",
                "DarkTrellis" => "ThickDiagCross",
                "LightHorizontal" => "ThinHorzStripe",
                "LightVertical" => "ThinVertStripe",
                "LightDown" => "ThinReverseDiagStripe",
                "LightUp" => "ThinDiagStripe",
                "LightGrid" => "ThinHorzCross",
                "LightTrellis" => "ThinDiagCross",
                _ => "Solid"
            };
        }
    }
}
