/*
 * Turns a sequence of formatted TextPart runs into Excel rich text, either written directly into a
 * ClosedXML cell or rendered as an XML Spreadsheet <ss:Data> string with HTML 4.0 style tags. Both
 * paths skip runs with empty text and carry over bold, italic, strikethrough and underline. Colors
 * become #RRGGBB, and alpha is dropped. A run marked auto-color, or one whose brush is not a
 * non-transparent solid brush, gets no color of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows.Media;
using ClosedXML.Excel;

namespace KensakuKun
{
    public static class RichTextAdapter
    {
        public static void ApplyToClosedXml(IXLCell outCell, IEnumerable<TextPart> parts, bool retainOriginalFont = false)
        {
            // Null or empty input leaves the cell untouched. Otherwise the cell's existing rich
            // text is cleared first, so a repeated call replaces the text instead of appending to
            // it.
            if (parts == null || !parts.Any()) return;
            
            outCell.GetRichText().ClearText();
            int totalChars = 0;
            foreach (var part in parts)
            {
                if (!string.IsNullOrEmpty(part.Text))
                {
                    string text = part.Text;
                    // Caps the total at 32700 characters. With 32690 already written, a
                    // 20-character run is cut to 10, totalChars reaches 32700, and the loop stops
                    // after that run.
                    if (totalChars + text.Length > 32700)
                    {
                        text = text.Substring(0, 32700 - totalChars);
                    }
                    var rt = outCell.GetRichText().AddText(text);
                    
                    // A brush of RGB 5, 99, 193 gives #0563C1. In any other case the run takes the
                    // cell's own font color.
                    if (!part.IsForegroundAuto && part.Foreground is SolidColorBrush scb && scb.Color != Colors.Transparent)
                        rt.FontColor = XLColor.FromHtml($"#{scb.Color.R:X2}{scb.Color.G:X2}{scb.Color.B:X2}");
                    else
                        rt.FontColor = outCell.Style.Font.FontColor;
                    
                    if (retainOriginalFont)
                    {
                        if (!string.IsNullOrEmpty(part.FontName))
                            rt.FontName = part.FontName;
                        // TextPart.FontSize defaults to 0, which counts as not set and keeps the
                        // cell's size.
                        if (part.FontSize > 0)
                            rt.FontSize = part.FontSize;
                    }
                    rt.Bold = part.IsBold;
                    rt.Italic = part.IsItalic;
                    rt.Strikethrough = part.HasStrikethrough;
                    rt.Underline = part.HasUnderline ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None;
                    
                    totalChars += text.Length;
                    if (totalChars >= 32700) break;
                }
            }
        }

        public static string ApplyToXmlSpreadsheet(IEnumerable<TextPart> parts)
        {
            // Null or no parts give an empty string, not an empty <ss:Data> element.
            if (parts == null || !parts.Any()) return "";
            var sb = new StringBuilder();
            sb.Append("<ss:Data ss:Type=\"String\" xmlns=\"http://www.w3.org/TR/REC-html40\">");
            foreach (var part in parts)
            {
                // Inside this block CRLF is replaced before lone LF and CR, so a Windows line
                // break becomes one &#10; rather than two.
                if (!string.IsNullOrEmpty(part.Text))
                {
                    // Escaping comes before the newline replacement. Done the other way round, the
                    // & in &#10; would itself be escaped.
                    string escapedText = SecurityElement.Escape(part.Text) ?? "";
                    // 改行は &#10; に置換（エスケープ後）
                    escapedText = escapedText.Replace("\r\n", "&#10;").Replace("\n", "&#10;").Replace("\r", "&#10;");
                    
                    string color = part.IsForegroundAuto ? "" : ToXmlSsColor(part.Foreground);
                    bool isBold = part.IsBold;
                    bool isItalic = part.IsItalic;
                    bool hasStrike = part.HasStrikethrough;
                    bool hasUnderline = part.HasUnderline;
                    
                    // HTML 4.0 スタイルタグでリッチテキストを表現
                    string formatted = escapedText;
                    // Tags nest with S innermost and B outermost, so a bold underlined "x" becomes
                    // <B><U>x</U></B>.
                    if (hasStrike) formatted = $"<S>{formatted}</S>";
                    if (hasUnderline) formatted = $"<U>{formatted}</U>";
                    if (isItalic) formatted = $"<I>{formatted}</I>";
                    if (isBold) formatted = $"<B>{formatted}</B>";

                    string fontAttributes = "";
                    // Black, auto and empty colors all produce no Font tag. #FF0000 gives <Font
                    // html:Color="#FF0000">.
                    if (!string.IsNullOrEmpty(color) && !color.Equals("#000000", StringComparison.OrdinalIgnoreCase))
                        fontAttributes += $" html:Color=\"{color}\"";
                    if (!string.IsNullOrEmpty(fontAttributes))
                        formatted = $"<Font{fontAttributes}>{formatted}</Font>";

                    sb.Append(formatted);
                }
            }
            sb.Append("</ss:Data>");
            return sb.ToString();
        }

        /// <summary>
        /// Non-solid and transparent brushes also yield an empty string.
        /// </summary>
        private static string ToXmlSsColor(System.Windows.Media.Brush brush, bool isAuto = false)
        {
            if (!isAuto && brush is System.Windows.Media.SolidColorBrush scb && scb.Color != System.Windows.Media.Colors.Transparent)
                return $"#{scb.Color.R:X2}{scb.Color.G:X2}{scb.Color.B:X2}";
            return ""; // Auto カラーの場合は空文字列を返し、親の Cell の標準色を継承させる
        }
    }
}
