/*
 * Describes one run of rich text with its own font and color flags. It also exposes WPF
 * FontWeight, FontStyle and TextDecorations values derived from those flags for binding.
 * RichTextAdapter reads the same flags when writing to Excel.
 */
using System.Windows.Media;

namespace KensakuKun
{
    public class TextPart
    {
        public string Text { get; set; } = "";
        public string? FontName { get; set; }
        public System.Windows.Media.Brush Foreground { get; set; } = Brushes.Black;
        /// <summary>
        /// Defaults to true. While it is true, both adapter methods ignore Foreground, so it must
        /// be cleared for a run's color to be exported.
        /// </summary>
        public bool IsForegroundAuto { get; set; } = true;
        public System.Windows.Media.Brush Background { get; set; } = Brushes.Transparent;
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public bool HasStrikethrough { get; set; }
        public bool HasUnderline { get; set; }
        
        public System.Windows.FontWeight FontWeight => IsBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        public System.Windows.FontStyle FontStyle => IsItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
        public System.Windows.TextDecorationCollection? TextDecorations
        {
            get
            {
                if (!HasStrikethrough && !HasUnderline) return null;
                var col = new System.Windows.TextDecorationCollection();
                if (HasStrikethrough) col.Add(System.Windows.TextDecorations.Strikethrough);
                if (HasUnderline) col.Add(System.Windows.TextDecorations.Underline);
                col.Freeze();
                return col;
            }
        }
        /// <summary>
        /// Zero by default, and ApplyToClosedXml applies only a positive size.
        /// </summary>
        public double FontSize { get; set; }
    }
}
