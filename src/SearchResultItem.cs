/*
 * Holds one search hit, a cell found on a workbook sheet, as a WPF binding source. Alongside it
 * the item keeps the cell's copied formatting and two Excel HYPERLINK formulas built from the
 * sheet and address. Setters with backing fields raise PropertyChanged, and where computed
 * properties depend on them they raise those names too. Plain auto properties raise nothing, so
 * NotifyStyleUpdated re-announces values filled in later. GetExportStyle reads the same properties
 * to build per-column styles for export.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace KensakuKun
{
    /// <summary>
    /// 検索結果の1行
    /// </summary>
    public class SearchResultItem : INotifyPropertyChanged
    {
        private int _no = 0;
        /// <summary>
        /// Notifies on every set, even when the value is unchanged.
        /// </summary>
        public int No 
        { 
            get => _no; 
            set 
            { 
                _no = value; 
                OnPropertyChanged(); 
            } 
        }
        public int OriginalNo { get; set; } = 0;
        public string Link1Mark => "■";
        /// <summary>
        /// Checks the file system on every read. It shows ■ when ReplacePath names an existing
        /// directory and ？ otherwise, including for an empty or null path.
        /// </summary>
        public string Link2Mark => System.IO.Directory.Exists(ReplacePath) ? "■" : "？";
        /// <summary>
        /// Doubles single quotes so the name can sit inside a quoted sheet reference: A'B becomes
        /// A''B.
        /// </summary>
        public string SafeSheetName => SheetName.Replace("'", "''");
        /// <summary>
        /// Uses a backslash unless ReplacePath contains a forward slash; a null path also gives a
        /// backslash.
        /// </summary>
        public string PathSeparator => (ReplacePath?.Contains('/') ?? false) ? "/" : "\\";
        /// <summary>
        /// An R1C1-relative formula in which RC[-1] is the cell one column left on the same row,
        /// wrapped in brackets before the quoted sheet and cleaned address. With SheetName S and
        /// CellAddress B2, the target is "[" &amp; left cell &amp; "]'S'!B2", labelled ■.
        /// </summary>
        public string Hyperlink1 => $"=HYPERLINK(\"[\" & RC[-1] & \"]'{SafeSheetName}'!{CleanCellAddress}\",\"{Link1Mark}\")";
        /// <summary>
        /// Joins the cell two columns left, the separator and the cell one column left, then
        /// appends #'sheet'!address. With left cells D and F, sheet S and address B2, the target
        /// reads D\F#'S'!B2, or D/F when ReplacePath contains a slash. The label is Link2Mark.
        /// </summary>
        public string Hyperlink2 => $"=HYPERLINK(RC[-2] & \"{PathSeparator}\" & RC[-1] & \"#'{SafeSheetName}'!{CleanCellAddress}\",\"{Link2Mark}\")";

        private string _replacePath = "";
        public string ReplacePath 
        { 
            get => _replacePath; 
            set 
            { 
                // Link2Mark, PathSeparator and Hyperlink2 all read ReplacePath, so their names are
                // raised here too. Hyperlink1 does not depend on it and is not raised.
                _replacePath = value; 
                OnPropertyChanged(); 
                OnPropertyChanged(nameof(Link2Mark));
                OnPropertyChanged(nameof(PathSeparator));
                OnPropertyChanged(nameof(Hyperlink2));
            } 
        }

        /// <summary>
        /// Both link brushes start as RGB 5, 99, 193, which is #0563C1.
        /// </summary>
        private System.Windows.Media.Brush _link1ForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 99, 193));
        public System.Windows.Media.Brush Link1ForegroundBrush
        {
            get => _link1ForegroundBrush;
            set { _link1ForegroundBrush = value; OnPropertyChanged(); }
        }

        private System.Windows.Media.Brush _link2ForegroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 99, 193));
        public System.Windows.Media.Brush Link2ForegroundBrush
        {
            get => _link2ForegroundBrush;
            set { _link2ForegroundBrush = value; OnPropertyChanged(); }
        }
        
        public int SheetIndex { get; set; }
        public string FullPath { get; set; } = "";
        public string DirectoryPath { get; set; } = "";
        public string UpdateDate { get; set; } = "";
        public string Updater { get; set; } = "";
        public string FileName { get; set; } = "";
        public string SheetName { get; set; } = "";
        public string CellAddress { get; set; } = "";
        /// <summary>
        /// Removes every bracketed segment non-greedily, so "[1]B2" becomes "B2" and "A1[x][y]"
        /// becomes "A1". A null address gives an empty string.
        /// </summary>
        public string CleanCellAddress => System.Text.RegularExpressions.Regex.Replace(CellAddress ?? "", @"\[.*?\]", "");
        public string SearchKey { get; set; } = "";
        public string CellValue { get; set; } = "";
        
        private Brush _addressBackgroundBrush = Brushes.Transparent;
        private Brush _cellBackgroundBrush = Brushes.Transparent;
        private Brush _cellForegroundBrush = Brushes.Black;
        private double _cellFontSize = 11.0;
        private System.Windows.Thickness _cellBorderThickness = new System.Windows.Thickness(0);
        private System.Windows.Media.Brush _cellBorderBrush = Brushes.Transparent;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills n with the calling property's name, so setters can call
        /// OnPropertyChanged() with no argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// These style values are auto properties that raise nothing when set. NotifyStyleUpdated
        /// later announces the two alignments and the two pattern properties, but not the border
        /// styles or colors.
        /// </summary>
        public string CellHorizontalAlignment { get; set; } = "Left";
        public string CellVerticalAlignment { get; set; } = "Center";
        public string CellBorderTopStyle { get; set; } = "None";
        public string CellBorderBottomStyle { get; set; } = "None";
        public string CellBorderLeftStyle { get; set; } = "None";
        public string CellBorderRightStyle { get; set; } = "None";
        public string CellBorderTopColor { get; set; } = "Transparent";
        public string CellBorderBottomColor { get; set; } = "Transparent";
        public string CellBorderLeftColor { get; set; } = "Transparent";
        public string CellBorderRightColor { get; set; } = "Transparent";
        public string CellNumberFormat { get; set; } = "";
        public string MergedRangeAddress { get; set; } = "";
        public bool IsHiddenSheet { get; set; } = false;
        /// <summary>
        /// IsHiddenSheet raises no notification, so this mark is not re-announced when the flag
        /// changes after binding.
        /// </summary>
        public string HiddenMark => IsHiddenSheet ? "隠" : "";
        public Brush AddressBackgroundBrush { get => _addressBackgroundBrush; set { _addressBackgroundBrush = value; OnPropertyChanged(); } }
        public Brush CellBackgroundBrush { get => _cellBackgroundBrush; set { _cellBackgroundBrush = value; OnPropertyChanged(); } }
        /// <summary>
        /// Both start as null! and stay null until assigned. GetExportStyle replaces a null pattern
        /// type with "None" but passes the brush through as is.
        /// </summary>
        public string CellPatternType { get; set; } = null!;
        public Brush CellPatternColorBrush { get; set; } = null!;
        public Brush CellForegroundBrush { get => _cellForegroundBrush; set { _cellForegroundBrush = value; OnPropertyChanged(); } }
        public bool IsForegroundAuto { get; set; } = false;
        
        private bool _isBold = false;
        /// <summary>
        /// Each formatting flag also raises the computed property WPF binds to, so the displayed
        /// weight, style or decorations follow the flag.
        /// </summary>
        public bool IsBold { get => _isBold; set { _isBold = value; OnPropertyChanged(); OnPropertyChanged(nameof(CellFontWeight)); } }
        private bool _isItalic = false;
        public bool IsItalic { get => _isItalic; set { _isItalic = value; OnPropertyChanged(); OnPropertyChanged(nameof(CellFontStyle)); } }
        private bool _hasStrikethrough = false;
        public bool HasStrikethrough { get => _hasStrikethrough; set { _hasStrikethrough = value; OnPropertyChanged(); OnPropertyChanged(nameof(CellTextDecorations)); } }
        private bool _hasUnderline = false;
        public bool HasUnderline { get => _hasUnderline; set { _hasUnderline = value; OnPropertyChanged(); OnPropertyChanged(nameof(CellTextDecorations)); } }
        
        public double CellFontSize { get => _cellFontSize; set { _cellFontSize = value; OnPropertyChanged(); } }

        public System.Windows.FontWeight CellFontWeight => IsBold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        public System.Windows.FontStyle CellFontStyle => IsItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
        public System.Windows.TextDecorationCollection? CellTextDecorations
        {
            get
            {
                // Returns null, not an empty collection, when neither decoration applies.
                // Otherwise it builds a new collection on each read and freezes it, which makes it
                // read-only and usable across threads, as frozen WPF Freezables are.
                if (!HasStrikethrough && !HasUnderline) return null;
                var col = new System.Windows.TextDecorationCollection();
                if (HasStrikethrough) col.Add(System.Windows.TextDecorations.Strikethrough);
                if (HasUnderline) col.Add(System.Windows.TextDecorations.Underline);
                col.Freeze();
                return col;
            }
        }

        private bool _cellWrapText = false;
        public bool CellWrapText { get => _cellWrapText; set { _cellWrapText = value; OnPropertyChanged(); } }
        
        private System.Windows.Media.FontFamily _cellFontFamily = null!;
        public System.Windows.Media.FontFamily CellFontFamily { get => _cellFontFamily; set { _cellFontFamily = value; OnPropertyChanged(); } }

        public System.Windows.Thickness CellBorderThickness 
        { 
            get => _cellBorderThickness; 
            set { _cellBorderThickness = value; OnPropertyChanged(); } 
        }

        public System.Windows.Media.Brush CellBorderBrush 
        { 
            get => _cellBorderBrush; 
            set { _cellBorderBrush = value; OnPropertyChanged(); } 
        }
        public bool CellShrinkToFit { get; set; } = false;
        public bool IsMerged { get; set; } = false;

        private System.Collections.ObjectModel.ObservableCollection<TextPart>? _richTextParts = null;
        public System.Collections.ObjectModel.ObservableCollection<TextPart>? RichTextParts { get => _richTextParts; set { _richTextParts = value; OnPropertyChanged(); } }
        
        private bool _hasRichText = false;
        /// <summary>
        /// Gates the rich-text refresh in NotifyStyleUpdated, and is copied into the export style
        /// only for the value column.
        /// </summary>
        public bool HasRichText { get => _hasRichText; set { _hasRichText = value; OnPropertyChanged(); } }

        private System.Collections.ObjectModel.ObservableCollection<TextPart>? _commentRichTextParts = null;
        public System.Collections.ObjectModel.ObservableCollection<TextPart>? CommentRichTextParts { get => _commentRichTextParts; set { _commentRichTextParts = value; OnPropertyChanged(); } }
        
        private bool _hasCommentRichText = false;
        public bool HasCommentRichText { get => _hasCommentRichText; set { _hasCommentRichText = value; OnPropertyChanged(); } }

        private Brush _sheetTabBrush = Brushes.Transparent;
        public Brush SheetTabBrush { get => _sheetTabBrush; set { _sheetTabBrush = value; OnPropertyChanged(); } }

        private Brush _sheetTabForegroundBrush = Brushes.Black;
        public Brush SheetTabForegroundBrush { get => _sheetTabForegroundBrush; set { _sheetTabForegroundBrush = value; OnPropertyChanged(); } }

        private string _commentText = "";
        public string CommentText { get => _commentText; set { _commentText = value; OnPropertyChanged(); } }

        private bool _hasComment = false;
        public bool HasComment { get => _hasComment; set { _hasComment = value; OnPropertyChanged(); } }

        /// <summary>
        /// Re-announces properties in a fixed order: the value, the rich text, the comment rich
        /// text, and then the pattern and alignment properties. Stored data is not changed, and
        /// each property ends holding the value it had on entry.
        /// </summary>
        public void NotifyStyleUpdated()
        {
            // 文字列型パスを正しく発火させる（null を経由することで ContentPresenter に確実にテキストを通知する）
            string val = CellValue;
            // CellValue is an auto property, so these assignments raise nothing; the explicit
            // OnPropertyChanged calls are the only notifications for it.
            CellValue = null!;
            OnPropertyChanged(nameof(CellValue));
            CellValue = val;
            OnPropertyChanged(nameof(CellValue));
            
            // リッチテキストも一時的にクリアして再セットすることでバインディングを強制的にリフレッシュする
            if (HasRichText)
            {
                var parts = RichTextParts;
                // The setter raises PropertyChanged itself, and the explicit call follows it. The
                // same collection instance is put back afterwards.
                RichTextParts = null;
                OnPropertyChanged(nameof(RichTextParts));
                RichTextParts = parts;
                OnPropertyChanged(nameof(RichTextParts));
            }
            if (HasCommentRichText)
            {
                var cParts = CommentRichTextParts;
                CommentRichTextParts = null;
                OnPropertyChanged(nameof(CommentRichTextParts));
                CommentRichTextParts = cParts;
                OnPropertyChanged(nameof(CommentRichTextParts));
            }
            // 後から読み込んだ模様と配置は自動プロパティのため、ここで通知する
            OnPropertyChanged(nameof(CellPatternType));
            OnPropertyChanged(nameof(CellPatternColorBrush));
            OnPropertyChanged(nameof(CellHorizontalAlignment));
            OnPropertyChanged(nameof(CellVerticalAlignment));
        }

        /// <summary>
        /// Builds the export style for one output column, chosen by its Japanese header text. シート名
        /// (sheet name) uses the sheet tab colors, and セル番地 (cell address) uses black on
        /// transparent. セルの値 (cell value) copies the cell's colors, pattern, font flags and rich
        /// text and aligns to the top. Any other header keeps the defaults below, which match the
        /// address case. Every case takes font family and size from the cell, with WrapText false;
        /// a null CellFontFamily gives an empty family name.
        /// </summary>
        public ExportStyle GetExportStyle(string headerName)
        {
            var style = new ExportStyle
            {
                FontFamily = CellFontFamily?.ToString() ?? "",
                FontSize = CellFontSize,
                WrapText = false,
                VerticalAlignment = "Center",
                IsForegroundAuto = true,
                BackgroundBrush = Brushes.Transparent,
                ForegroundBrush = Brushes.Black
            };

            if (headerName == "シート名")
            {
                style.BackgroundBrush = SheetTabBrush;
                style.ForegroundBrush = SheetTabForegroundBrush;
                style.IsForegroundAuto = false;
            }
            else if (headerName == "セル番地")
            {
                style.BackgroundBrush = Brushes.Transparent;
                style.ForegroundBrush = Brushes.Black;
                style.IsForegroundAuto = true;
            }
            else if (headerName == "セルの値")
            {
                style.BackgroundBrush = CellBackgroundBrush;
                style.ForegroundBrush = CellForegroundBrush;
                style.IsForegroundAuto = IsForegroundAuto;
                style.PatternType = CellPatternType ?? "None";
                style.PatternColorBrush = CellPatternColorBrush;
                style.IsBold = IsBold;
                style.IsItalic = IsItalic;
                style.HasStrikethrough = HasStrikethrough;
                style.HasUnderline = HasUnderline;
                style.HasRichText = HasRichText;
                style.RichTextParts = RichTextParts;
                
                // 長いデータの場合に一覧性を確保するため「上詰め (Top)」を適用する
                style.VerticalAlignment = "Top";
            }

            return style;
        }
    }

    /// <summary>
    /// A flat set of export formatting values filled by GetExportStyle. Its defaults matter only
    /// for values that method leaves unset, such as PatternType, the font flags and RichTextParts
    /// outside the value column.
    /// </summary>
    public class ExportStyle
    {
        public Brush BackgroundBrush { get; set; } = null!;
        public Brush ForegroundBrush { get; set; } = null!;
        public bool IsForegroundAuto { get; set; } = false;
        public string PatternType { get; set; } = "None";
        public Brush PatternColorBrush { get; set; } = null!;
        public string FontFamily { get; set; } = "BIZ UDPゴシック";
        public double FontSize { get; set; } = 11.0;
        public bool IsBold { get; set; } = false;
        public bool IsItalic { get; set; } = false;
        public bool HasStrikethrough { get; set; } = false;
        public bool HasUnderline { get; set; } = false;
        public string VerticalAlignment { get; set; } = "Center";
        public bool WrapText { get; set; } = false;
        public bool HasRichText { get; set; } = false;
        public System.Collections.Generic.IEnumerable<TextPart> RichTextParts { get; set; } = null!;
    }
}
