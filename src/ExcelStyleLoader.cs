using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace KensakuKun
{
    /// <summary>
    /// 検索結果の各セルに、取得元ブックのセルの見た目（塗り・フォント・配置・罫線・表示形式・結合・リッチテキスト・シート見出し色）を付与する。
    /// </summary>
    public static class ExcelStyleLoader
    {
        /// <summary>
        /// UI スレッドから呼ばれ、すぐに戻る。読み込みはバックグラウンドでブック単位に行い、
        /// ブックごとに UI スレッドで NotifyStyleUpdated を呼ぶ。キャンセルされた時点で打ち切る。
        /// </summary>
        public static Task LoadStylesAsync(List<SearchResultItem> items, SearchRequest req, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                foreach (var fileGroup in items.GroupBy(x => x.FullPath))
                {
                    if (ct.IsCancellationRequested) return;
                    try
                    {
                        // Excel で開いているブックも読めるよう、共有読み取りでメモリに写してから ClosedXML で開く
                        using var ms = new MemoryStream();
                        using (var fs = new FileStream(fileGroup.Key, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            fs.CopyTo(ms);
                        }
                        ms.Position = 0;
                        using var wb = new XLWorkbook(ms);

                        foreach (var item in fileGroup)
                        {
                            if (ct.IsCancellationRequested) return;
                            // 図形のヒットは番地が図形のアンカーセルを指すだけなので、そのセルの書式は付けない
                            if (item.CellAddress.Contains("[図形]")) continue;
                            PopulateSearchResultItemStyle(item, wb, null, null, null, null, null, null, null, "Transparent", false);
                        }
                    }
                    catch (Exception ex)
                    {
                        FileLogger.Log($"[StyleLoader] {fileGroup.Key}: {ex.Message}");
                        continue;
                    }

                    var loaded = fileGroup.ToList();
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        foreach (var item in loaded) item.NotifyStyleUpdated();
                    }, System.Windows.Threading.DispatcherPriority.Background, ct);
                }
            }, ct);
        }

        /// <summary>
        /// シート名ごとに、指定されたセル（"$" なし・大文字の A1 形式）だけの StyleIndex を返す。
        /// シートに存在しないセルは含まれない。
        /// </summary>
        public static Dictionary<string, Dictionary<string, int>> BuildStyleIndexCache(Dictionary<string, WorksheetPart> worksheetParts, Dictionary<string, HashSet<string>> neededCells)
        {
            var result = new Dictionary<string, Dictionary<string, int>>();
            foreach (var (sheetName, cells) in neededCells)
            {
                if (!worksheetParts.TryGetValue(sheetName, out var part)) continue;
                var styleIndexes = new Dictionary<string, int>();
                var sheetData = part.Worksheet?.GetFirstChild<SheetData>();
                if (sheetData != null)
                {
                    foreach (var cell in sheetData.Elements<Row>().SelectMany(r => r.Elements<Cell>()))
                    {
                        string? reference = cell.CellReference?.Value;
                        if (reference != null && cells.Contains(reference))
                            styleIndexes[reference] = (int)(cell.StyleIndex?.Value ?? 0);
                    }
                }
                result[sheetName] = styleIndexes;
            }
            return result;
        }

        /// <summary>
        /// item の SheetName / CleanCellAddress が指す取得元セルの書式を item に設定する。
        /// 書式は ClosedXML（行・列の書式やテーマ色まで解決済み）から読むため、OpenXml 側の引数は参照しない。
        /// isExport が true（出力時の周辺セル）のときは、シート見出し色はヒット行の値を使うため読まない。
        /// ブラシはすべて Freeze 済み（バックグラウンドスレッドで作られるため）。
        /// </summary>
        public static void PopulateSearchResultItemStyle(SearchResultItem item, XLWorkbook? wb, IXLWorksheet? ws, SpreadsheetDocument? doc, List<CellFormat>? cellFormats, List<Fill>? fills, Dictionary<string, int>? styleIndexMap, SharedStringTable? sst, Dictionary<string, Cell>? sourceCells, string defaultBackground, bool isExport)
        {
            if (ws == null && (wb == null || !wb.TryGetWorksheet(item.SheetName, out ws))) return;

            var cell = ws.Cell(item.CleanCellAddress);
            var style = cell.Style;

            // 塗りつぶし: 単色は背景色そのもの、パターンは背景色の上にパターン色で描く
            var defaultColor = (System.Windows.Media.Color)ColorConverter.ConvertFromString(defaultBackground);
            Brush defaultBrush = defaultColor.A == 0 ? Brushes.Transparent : ToFrozenBrush(defaultColor);
            var fill = style.Fill;
            var background = ToMediaColor(fill.BackgroundColor, wb);
            var patternColor = ToMediaColor(fill.PatternColor, wb);
            item.CellPatternType = fill.PatternType.ToString();
            item.CellBackgroundBrush = fill.PatternType != XLFillPatternValues.None && background != null ? ToFrozenBrush(background.Value) : defaultBrush;
            if (fill.PatternType == XLFillPatternValues.None)
                item.CellPatternColorBrush = Brushes.Transparent;
            else if (fill.PatternType == XLFillPatternValues.Solid)
                item.CellPatternColorBrush = item.CellBackgroundBrush;
            else
                item.CellPatternColorBrush = patternColor != null ? ToFrozenBrush(patternColor.Value) : Brushes.Black;

            // フォント: 色が「自動」のときは黒で表示し IsForegroundAuto を立てる
            var font = style.Font;
            var foreground = ToMediaColor(font.FontColor, wb);
            item.IsForegroundAuto = foreground == null;
            item.CellForegroundBrush = foreground != null ? ToFrozenBrush(foreground.Value) : Brushes.Black;
            item.IsBold = font.Bold;
            item.IsItalic = font.Italic;
            item.HasStrikethrough = font.Strikethrough;
            item.HasUnderline = font.Underline != XLFontUnderlineValues.None;
            item.CellFontSize = font.FontSize;
            item.CellFontFamily = new System.Windows.Media.FontFamily(font.FontName);

            item.CellHorizontalAlignment = style.Alignment.Horizontal.ToString();
            item.CellVerticalAlignment = style.Alignment.Vertical.ToString();
            item.CellWrapText = style.Alignment.WrapText;
            item.CellShrinkToFit = style.Alignment.ShrinkToFit;

            // 罫線: 種類は XLBorderStyleValues の名前、色は "#RRGGBB"（色なしは "Transparent"）
            var border = style.Border;
            item.CellBorderTopStyle = border.TopBorder.ToString();
            item.CellBorderBottomStyle = border.BottomBorder.ToString();
            item.CellBorderLeftStyle = border.LeftBorder.ToString();
            item.CellBorderRightStyle = border.RightBorder.ToString();
            item.CellBorderTopColor = ToHex(border.TopBorderColor, wb);
            item.CellBorderBottomColor = ToHex(border.BottomBorderColor, wb);
            item.CellBorderLeftColor = ToHex(border.LeftBorderColor, wb);
            item.CellBorderRightColor = ToHex(border.RightBorderColor, wb);

            item.CellNumberFormat = style.NumberFormat.Format;
            item.IsMerged = cell.IsMerged();
            item.MergedRangeAddress = item.IsMerged ? cell.MergedRange().RangeAddress.ToString()! : "";

            if (cell.HasRichText)
            {
                item.RichTextParts = ToTextParts(cell.GetRichText(), wb);
                item.HasRichText = item.RichTextParts.Count > 0;
            }
            if (cell.HasComment)
            {
                item.CommentRichTextParts = ToTextParts(cell.GetComment(), wb);
                item.HasCommentRichText = item.CommentRichTextParts.Count > 0;
            }

            if (!isExport)
            {
                // 見出しの文字色は、暗い見出し色なら白、それ以外は黒
                var tab = ToMediaColor(ws.TabColor, wb);
                item.SheetTabBrush = tab != null ? ToFrozenBrush(tab.Value) : Brushes.Transparent;
                item.SheetTabForegroundBrush = tab != null && (tab.Value.R * 299.0 + tab.Value.G * 587.0 + tab.Value.B * 114.0) / 1000.0 < 128 ? Brushes.White : Brushes.Black;
            }
        }

        /// <summary>
        /// リッチテキストの各ランを TextPart にする。色を持たないランは IsForegroundAuto のまま（表示は黒）。
        /// </summary>
        private static ObservableCollection<TextPart> ToTextParts(IEnumerable<IXLRichString> runs, XLWorkbook? wb)
        {
            var parts = new ObservableCollection<TextPart>();
            foreach (var run in runs)
            {
                var color = ToMediaColor(run.FontColor, wb);
                parts.Add(new TextPart
                {
                    Text = run.Text,
                    FontName = run.FontName,
                    FontSize = run.FontSize,
                    Foreground = color != null ? ToFrozenBrush(color.Value) : Brushes.Black,
                    IsForegroundAuto = color == null,
                    IsBold = run.Bold,
                    IsItalic = run.Italic,
                    HasStrikethrough = run.Strikethrough,
                    HasUnderline = run.Underline != XLFontUnderlineValues.None
                });
            }
            return parts;
        }

        /// <summary>
        /// ClosedXML の色を WPF の色にする。テーマ色はブックのテーマと濃淡(Tint)から求める。
        /// 色なし・自動（ClosedXML ではアルファ 0）・解決できない色は null。
        /// </summary>
        private static System.Windows.Media.Color? ToMediaColor(XLColor? color, XLWorkbook? wb)
        {
            if (color == null || !color.HasValue) return null;
            try
            {
                if (color.ColorType == XLColorType.Theme)
                {
                    if (wb == null) return null;
                    var themeColor = wb.Theme.ResolveThemeColor(color.ThemeColor).Color;
                    double tint = color.ThemeTint;
                    // Tint が負なら黒へ、正なら白へ寄せる
                    byte Apply(byte v) => (byte)Math.Round(tint < 0 ? v * (1 + tint) : v + (255 - v) * tint);
                    return System.Windows.Media.Color.FromRgb(Apply(themeColor.R), Apply(themeColor.G), Apply(themeColor.B));
                }
                var c = color.Color;
                if (c.A == 0) return null;
                return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
            }
            catch
            {
                return null;
            }
        }

        private static string ToHex(XLColor color, XLWorkbook? wb)
        {
            var c = ToMediaColor(color, wb);
            return c != null ? $"#{c.Value.R:X2}{c.Value.G:X2}{c.Value.B:X2}" : "Transparent";
        }

        private static SolidColorBrush ToFrozenBrush(System.Windows.Media.Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
