/*
 * Describes one entry of a color and font-format filter list: its kind, preview brushes, pattern,
 * target color and four font flags. The Cell* properties turn the font flags into WPF text values
 * for binding. IsChecked is the only property that raises PropertyChanged, and for a FormatGroup
 * entry each change also raises GroupCheckChanged with the new value.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace KensakuKun;

public class ColorFilterItem : INotifyPropertyChanged
{
    public ColorFilterType Type { get; set; }
    public Brush? PreviewBrush { get; set; }
    public Brush? PreviewPatternBrush { get; set; }
    public string? PatternType { get; set; }
    public Color? TargetColor { get; set; }
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public bool HasStrikethrough { get; set; }
    public bool HasUnderline { get; set; }

    // セルのテキスト表示用のプロパティ
    public FontWeight CellFontWeight => IsBold ? FontWeights.Bold : FontWeights.Normal;
    public FontStyle CellFontStyle => IsItalic ? FontStyles.Italic : FontStyles.Normal;

    /// <summary>
    /// Builds a new frozen collection on every read, holding strikethrough before underline. With
    /// neither flag set it returns null rather than an empty collection. Freezing makes the result
    /// read-only.
    /// </summary>
    public TextDecorationCollection? CellTextDecorations
    {
        get
        {
            if (!HasStrikethrough && !HasUnderline) return null;
            var decorations = new TextDecorationCollection();
            if (HasStrikethrough) decorations.Add(TextDecorations.Strikethrough);
            if (HasUnderline) decorations.Add(TextDecorations.Underline);
            decorations.Freeze();
            return decorations;
        }
    }

    private bool? _isChecked = false;
    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            // Only a real change raises events, so assigning the same value again notifies
            // nothing; PropertyChanged always fires before GroupCheckChanged.
            if (_isChecked != value)
            {
                _isChecked = value;
                OnPropertyChanged();
                if (Type == ColorFilterType.FormatGroup) GroupCheckChanged?.Invoke(this, value);
            }
        }
    }

    public string Name { get; set; } = "";

    public event Action<ColorFilterItem, bool?>? GroupCheckChanged;
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>
    /// Equality covers the filter criteria only: Name, IsChecked and both preview brushes are
    /// ignored. Two entries with the same criteria but different names therefore compare equal, and
    /// two null colors count as the same color.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is ColorFilterItem other)
        {
            return
                Type == other.Type &&
                TargetColor == other.TargetColor &&
                PatternType == other.PatternType &&
                IsBold == other.IsBold &&
                IsItalic == other.IsItalic &&
                HasStrikethrough == other.HasStrikethrough &&
                HasUnderline == other.HasUnderline;
        }
        return false;
    }

    /// <summary>
    /// Combines exactly the fields that Equals compares, so equal items get equal hashes. A
    /// criterion added to one of the two methods must also be added to the other.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(Type, TargetColor, PatternType, IsBold, IsItalic, HasStrikethrough, HasUnderline);
    }
}
