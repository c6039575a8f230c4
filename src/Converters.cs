/*
 * Turns bound view-model state into visual values for the results grid. The header converters read
 * a column's filter and sort state from MainViewModel.Filter. PatternBrushConverter builds tiled
 * brushes from a base brush, a fill brush and a pattern name. LaunchedHistoryConverter looks rows
 * up in ExcelOpener.LaunchedItemsMap, and IsAnchorCellConverter compares two grid cells. Every
 * converter here is one-way and multi-value. The filter and history converters expect the column
 * name or result item first and the view model second. Pattern brushes are frozen and kept in one
 * static cache shared by all instances.
 */
using System;

using System.Collections.Concurrent;





using System.Linq;

using System.Runtime.CompilerServices;

using System.Runtime.InteropServices;



using System.Windows;

using System.Windows.Data;

using System.Windows.Media;


using System.Windows.Threading;

using Microsoft.Win32; // OpenFileDialog, SaveFileDialog 用




using MaterialDesignThemes.Wpf;

namespace KensakuKun
{
    /// <summary>
    /// Picks a header brush from the column's filter state. Filtered columns get the highlight
    /// brush. Unfiltered columns, and any binding without a string name and a MainViewModel in the
    /// first two slots, get the grey fallback.
    /// </summary>
    public class FilterActiveToBrushConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // At least three bound values are required. If the first is not the column name or the
            // second is not the view model, the fallback is returned.
            if (values.Length >= 3 && values[0] is string columnName && values[1] is MainViewModel vm)
            {
                // A new brush is created on every call, so headers never share one instance.
                return vm.Filter.IsColumnFiltered(columnName)
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x78, 0xD7))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
            }
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x66, 0x66, 0x66));
        }

        /// <summary>
        /// Conversion is one-way, so any attempt to push a value back throws NotSupportedException.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Follows the same input rules as the brush converter but returns the filter state itself, and
    /// false whenever the inputs do not match.
    /// </summary>
    public class FilterActiveToBoolConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length >= 3 && values[0] is string columnName && values[1] is MainViewModel vm)
            {
                return vm.Filter.IsColumnFiltered(columnName);
            }
            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Chooses the sort arrow. Only the exact, case-sensitive string "Asc" from GetSortDirection
    /// draws the upward triangle. "Desc", any other value and mismatched inputs all draw the
    /// downward one.
    /// </summary>
    public class FilterActiveToPathDataConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length >= 3 && values[0] is string columnName && values[1] is MainViewModel vm)
            {
                string sortDir = vm.Filter.GetSortDirection(columnName);
                if (sortDir == "Asc")
                {
                    // ▲状アイコン
                    return System.Windows.Media.Geometry.Parse("M 0 5 L 8 5 L 4 0 Z");
                }
            }
            // ▼状アイコン (デフォルト / Desc)
            return System.Windows.Media.Geometry.Parse("M 0 0 L 8 0 L 4 5 Z");
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Builds a 4×4 tiled DrawingBrush from a background brush, a fill brush and a pattern name,
    /// choosing the shape by substrings in the name.
    /// </summary>
    public class PatternBrushConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Static and concurrent, so every converter instance and thread shares the built brushes,
        /// keyed by the two brushes' string forms and the pattern name.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Brush> _cache = new();

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Missing or non-Brush values fall back to Brushes.Transparent, and a missing or
            // non-string pattern falls back to "None".
            Brush baseBrush = Brushes.Transparent;
            if (values.Length > 0 && values[0] is Brush argB) baseBrush = argB;

            Brush fillBrush = Brushes.Transparent;
            if (values.Length > 1 && values[1] is Brush argF) fillBrush = argF;

            string pattern = "None";
            if (values.Length > 2 && values[2] is string argP) pattern = argP;

            // "None" or an empty pattern returns the base brush unchanged, and nothing is cached
            // for it.
            if (string.IsNullOrEmpty(pattern) || pattern == "None")
            {
                return baseBrush;
            }

            // For "Solid" the fill wins unless it is the shared Brushes.Transparent instance. The
            // test compares references, so another transparent brush still counts as a fill.
            if (pattern == "Solid")
            {
                return fillBrush != Brushes.Transparent ? fillBrush : baseBrush;
            }

            // Example: a base brush whose string form is "#FFFFFFFF", a fill of "#FF000000" and
            // pattern "LightDown" give the key "#FFFFFFFF_#FF000000_LightDown". That name contains
            // "Down", so it gets the falling diagonal below.
            string cacheKey = $"{baseBrush}_{fillBrush}_{pattern}";
            if (_cache.TryGetValue(cacheKey, out var cachedBrush))
            {
                return cachedBrush;
            }

            // When a base colour is present it fills the whole tile, and the pattern is drawn on
            // top of it.
            var drawingGroup = new DrawingGroup();
            
            if (baseBrush != Brushes.Transparent)
            {
                drawingGroup.Children.Add(new GeometryDrawing(baseBrush, null, new RectangleGeometry(new Rect(0, 0, 4, 4))));
            }

            Geometry? patternGeom = null;
            // Test order settles names that match several words. A name containing "Gray", "Grid"
            // or "Trellis" gets a single 1×1 corner dot even if it also contains "Horizontal".
            // "Down" is tested before "Up", so a name with both gets the falling diagonal.
            if (pattern.Contains("Gray") || pattern.Contains("Grid") || pattern.Contains("Trellis"))
            {
                patternGeom = Geometry.Parse("M 0,0 L 1,0 L 1,1 L 0,1 Z");
            }
            else if (pattern.Contains("Horizontal"))
            {
                patternGeom = Geometry.Parse("M 0,0 L 4,0 L 4,1 L 0,1 Z");
            }
            else if (pattern.Contains("Vertical"))
            {
                patternGeom = Geometry.Parse("M 0,0 L 1,0 L 1,4 L 0,4 Z");
            }
            else if (pattern.Contains("Down"))
            {
                // A band running from the tile's top-left corner to its bottom-right corner.
                patternGeom = Geometry.Parse("M 0,0 L 1,0 L 4,3 L 4,4 L 3,4 L 0,1 Z");
            }
            else if (pattern.Contains("Up"))
            {
                // The mirror band, from the bottom-left corner to the top-right.
                patternGeom = Geometry.Parse("M 0,4 L 1,4 L 4,1 L 4,0 L 3,0 L 0,3 Z");
            }
            else
            {
                // 上記以外のパターンは簡易的なチェッカー柄をデフォルトにする
                patternGeom = Geometry.Parse("M 0,0 L 1,0 L 1,1 L 0,1 Z M 2,2 L 3,2 L 3,3 L 2,3 Z");
            }

            // With a transparent fill no pattern is drawn, leaving only the base colour, or an
            // empty tile.
            if (patternGeom != null && fillBrush != Brushes.Transparent)
            {
                // The fill is cloned before its opacity drops to 0.85, so the caller's brush keeps
                // its own opacity. The clone is frozen when possible.
                var patternBrushColor = fillBrush.Clone();
                patternBrushColor.Opacity = 0.85;
                if (patternBrushColor.CanFreeze) patternBrushColor.Freeze();

                var geomDrawing = new GeometryDrawing(patternBrushColor, null, patternGeom);
                drawingGroup.Children.Add(geomDrawing);
            }

            // Tile mode with an absolute 4×4 viewport repeats the drawing every four
            // device-independent units, whatever the size of the painted element.
            var brush = new DrawingBrush(drawingGroup)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 4, 4),
                ViewportUnits = BrushMappingMode.Absolute
            };
            // Freezing makes the brush read-only, so one cached instance can be handed to many
            // elements and threads.
            if (brush.CanFreeze) brush.Freeze();

            // Stored only after freezing, so every cached brush is immutable.
            _cache[cacheKey] = brush;
            return brush;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Declares the attached boolean IsLastFrozen, false unless set, readable and writable on any
    /// DependencyObject through the two accessors.
    /// </summary>
    public static class FrozenColumnProperties
    {
        public static readonly DependencyProperty IsLastFrozenProperty =
            DependencyProperty.RegisterAttached(
                "IsLastFrozen", typeof(bool), typeof(FrozenColumnProperties),
                new PropertyMetadata(false));

        public static void SetIsLastFrozen(System.Windows.DependencyObject element, bool value)
        {
            element.SetValue(IsLastFrozenProperty, value);
        }

        public static bool GetIsLastFrozen(System.Windows.DependencyObject element)
        {
            // The unboxing cast relies on the property being registered as bool with a bool
            // default.
            return (bool)element.GetValue(IsLastFrozenProperty);
        }
    }

    /// <summary>
    /// Produces the launch marker for a result row. The converter parameter picks the output:
    /// "Visibility", "Text", "Foreground", "RowBackground", or anything else, including null, for a
    /// cell background brush.
    /// </summary>
    public class LaunchedHistoryConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-string parameter becomes "", which matches none of the named outputs.
            string param = parameter as string ?? "";
            if (values.Length >= 3 && values[0] is SearchResultItem item && values[1] is MainViewModel vm)
            {
                // When no launch has been recorded at all, the lookup is skipped and the
                // not-launched defaults are returned.
                if (ExcelOpener.LaunchedItemsMap.IsEmpty)
                {
                    if (param == "Visibility") return Visibility.Collapsed;
                    if (param == "Text") return "";
                    if (param == "RowBackground") return System.Windows.Media.Brushes.White;
                    return System.Windows.Media.Brushes.Transparent;
                }

                // The key includes the current DisplayFilterMode, so the same row can count as
                // launched in one display mode and not in another.
                string key = ExcelOpener.GetLaunchKey(vm.Filter.DisplayFilterMode, item.FullPath, item.SheetName, item.CellAddress);
                ExcelOpener.LaunchedItemsMap.TryGetValue(key, out var info);

                // A workbook record stored under the bare path replaces the cell record when it is
                // an error. A book that failed to open therefore marks every row from that file
                // with ✖.
                if (ExcelOpener.LaunchedItemsMap.TryGetValue(item.FullPath, out var wbInfo) && wbInfo.IsError)
                {
                    info = wbInfo;
                }

                if (info != null)
                {
                    if (param == "Visibility") return Visibility.Visible;
                    // Example: a successful launch gives "✔" text, a white row and the success
                    // background. An error gives "✖" with the error foreground and the error
                    // backgrounds.
                    if (param == "Text") return !info.IsError ? "✔" : "✖";
                    if (param == "Foreground") 
                        return !info.IsError ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x88, 0xE5)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5, 0x39, 0x35));
                    if (param == "RowBackground") 
                        return !info.IsError ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xEB, 0xEE));
                        
                    return !info.IsError ? 
                        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC8, 0xE6, 0xC9)) : 
                        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xCD, 0xD2));
                }
            }

            // Reached when the inputs do not match or nothing is recorded. "Foreground" has no
            // case of its own here and falls to the transparent default.
            if (param == "Visibility") return Visibility.Collapsed;
            if (param == "Text") return "";
            if (param == "RowBackground") return System.Windows.Media.Brushes.White;
            return System.Windows.Media.Brushes.Transparent;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// True only when both values are DataGridCell instances and the current cell == the start
    /// cell. Any other input yields false.
    /// </summary>
    public class IsAnchorCellConverter : System.Windows.Data.IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length >= 2 && values[0] is System.Windows.Controls.DataGridCell currentCell && values[1] is System.Windows.Controls.DataGridCell startCell)
            {
                return currentCell == startCell;
            }
            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
