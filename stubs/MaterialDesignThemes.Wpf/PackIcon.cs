// Stand-in for MaterialDesignThemes' PackIcon: draws a plain character mark of its own for each
// kind that Kensaku-kun uses, in the Foreground brush, scaled to the control's size.
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Lists only the kinds this program uses, unlike the library's enum of thousands of icons.
    /// </summary>
    public enum PackIconKind
    {
        AlertCircle, QuestionCircle, Information, FolderOpenOutline, Folder, File, HardDrive,
        Cog, Plus, Minus, WindowMaximize, Close, Star, ArrowUp, ArrowDown, FolderPlus, FilePlus,
        Delete, FileDocument, FolderOpen, FolderOutline, OpenInNew, DockLeft, FormatListBulleted,
        StarPlus, EqualBox, TableRow
    }

    public class PackIcon : Control
    {
        private static readonly Dictionary<PackIconKind, string> Marks = new()
        {
            [PackIconKind.AlertCircle] = "!", [PackIconKind.QuestionCircle] = "?", [PackIconKind.Information] = "i",
            [PackIconKind.FolderOpenOutline] = "\u2191", [PackIconKind.Folder] = "\u25A0", [PackIconKind.File] = "\u25A1",
            [PackIconKind.HardDrive] = "\u25AC", [PackIconKind.Cog] = "\u2699", [PackIconKind.Plus] = "+",
            [PackIconKind.Minus] = "\u2212", [PackIconKind.WindowMaximize] = "\u25A1", [PackIconKind.Close] = "\u2715",
            [PackIconKind.Star] = "\u2605", [PackIconKind.ArrowUp] = "\u2191", [PackIconKind.ArrowDown] = "\u2193",
            [PackIconKind.FolderPlus] = "\u25A0+", [PackIconKind.FilePlus] = "\u25A1+", [PackIconKind.Delete] = "\u2716",
            [PackIconKind.FileDocument] = "\u2261", [PackIconKind.FolderOpen] = "\u25A4", [PackIconKind.FolderOutline] = "\u25A2",
            [PackIconKind.OpenInNew] = "\u2197", [PackIconKind.DockLeft] = "\u258C", [PackIconKind.FormatListBulleted] = "\u2630",
            [PackIconKind.StarPlus] = "\u2606", [PackIconKind.EqualBox] = "=", [PackIconKind.TableRow] = "\u2550",
        };

        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

        static PackIcon()
        {
            WidthProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
            HeightProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(16.0));
        }

        public PackIconKind Kind
        {
            get => (PackIconKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        /// <summary>
        /// Draws a bold text mark from Marks at 0.8 of the smaller side, centred, whereas the
        /// library's PackIcon draws the kind's vector path.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double size = System.Math.Min(ActualWidth, ActualHeight);
            if (size <= 0) return;
            var text = new FormattedText(Marks[Kind], CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                size * 0.8, Foreground ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
        }
    }
}
