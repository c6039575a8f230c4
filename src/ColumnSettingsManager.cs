using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace KensakuKun
{
    /// <summary>
    /// 「表示列」「出力列」ポップアップの管理。
    /// 閉じ方は 2 通りに決まる：キャンセルボタンだけが開いた時点の状態へ戻し、
    /// それ以外（OK・Enter・枠外クリック・ボタン再押下）はすべて OK と同じく確定する。
    /// </summary>
    public class ColumnSettingsManager
    {
        // 出力シートの列順（XlsxExporter の allHeaders + セルの値）。出力列はこの順で渡す
        private static readonly string[] ExportHeaderOrder =
        {
            ColumnNames.No, ColumnNames.FullPath, ColumnNames.Link1, ColumnNames.DirectoryPath,
            ColumnNames.ReplacePath, ColumnNames.FileName, ColumnNames.Link2, ColumnNames.UpdateDate,
            ColumnNames.Updater, ColumnNames.SheetName, ColumnNames.HiddenMark, ColumnNames.SearchKey,
            ColumnNames.CellAddress, ColumnNames.CellValue
        };

        private readonly DataGrid _grid;
        private readonly Popup _visibilityPopup;
        private readonly ItemsControl _visibilityItems;
        private readonly Popup _exportPopup;
        private readonly ItemsControl _exportItems;

        private List<ColumnVisibilityItem> _visibilityList = new List<ColumnVisibilityItem>();
        private List<ExportColumnItem> _exportList = new List<ExportColumnItem>();

        // 出力列の選択（未選択の間は null で、表示中の列を出力する）
        private List<string>? _exportColumns;

        // OK / キャンセルで既に確定済みか（Closed で二重に処理しないため）
        private bool _visibilityConcluded;
        private bool _exportConcluded;

        public ColumnSettingsManager(Window owner, DataGrid grid, Popup visibilityPopup, ItemsControl visibilityItems, Popup exportPopup, ItemsControl exportItems)
        {
            _grid = grid;
            _visibilityPopup = visibilityPopup;
            _visibilityItems = visibilityItems;
            _exportPopup = exportPopup;
            _exportItems = exportItems;

            // 保存済みの表示列・出力列を反映
            var displayColumns = ConfigLoader.Current.DisplayColumns;
            if (ConfigLoader.System.SaveDisplayColumns && displayColumns.Count > 0)
            {
                foreach (var column in _grid.Columns)
                {
                    column.Visibility = displayColumns.Contains(GetHeader(column)) ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            if (ConfigLoader.System.SaveExcelColumns && ConfigLoader.Current.ExcelColumns.Count > 0)
            {
                _exportColumns = new List<string>(ConfigLoader.Current.ExcelColumns);
            }
        }

        public void ShowVisibilityPopup()
        {
            _visibilityList = OrderedColumns().Select(column =>
            {
                var item = new ColumnVisibilityItem { Header = GetHeader(column), Column = column, InitialVisibility = column.Visibility };
                item.SetIsVisibleQuietly(column.Visibility == Visibility.Visible);
                return item;
            }).ToList();

            _visibilityItems.ItemsSource = _visibilityList;
            _visibilityPopup.IsOpen = true;
        }

        public void ShowExportPopup()
        {
            var chosen = _exportColumns?.Select(ToExportHeader).ToList();
            _exportList = OrderedColumns().Select(column =>
            {
                string header = GetHeader(column);
                // 出力シートに無い列は選べない
                bool enabled = ExportHeaderOrder.Contains(ToExportHeader(header));
                bool selected = enabled && (chosen?.Contains(ToExportHeader(header)) ?? column.Visibility == Visibility.Visible);
                return new ExportColumnItem { Header = header, Column = column, IsEnabled = enabled, IsSelected = selected, InitialSelected = selected };
            }).ToList();

            _exportItems.ItemsSource = _exportList;
            _exportPopup.IsOpen = true;
        }

        public void HandleVisibilityPopupClosed(Action onClosed)
        {
            if (!_visibilityConcluded)
            {
                OkVisibilityPopup();
            }
            _visibilityConcluded = false;
            onClosed();
        }

        public void HandlePopupDragDelta(Popup popup, DragDeltaEventArgs e)
        {
            popup.HorizontalOffset += e.HorizontalChange;
            popup.VerticalOffset += e.VerticalChange;
        }

        public void SelectAllVisibility()
        {
            foreach (var item in _visibilityList)
            {
                item.IsVisible = true;
            }
        }

        /// <summary>
        /// チェックは即時に列へ反映済みなので、ここでは確定と保存のみ行う
        /// </summary>
        public void OkVisibilityPopup()
        {
            _visibilityConcluded = true;
            if (ConfigLoader.System.SaveDisplayColumns)
            {
                ConfigLoader.Current.DisplayColumns = OrderedColumns()
                    .Where(c => c.Visibility == Visibility.Visible)
                    .Select(GetHeader)
                    .ToList();
            }
        }

        public void CancelVisibility()
        {
            _visibilityConcluded = true;
            foreach (var item in _visibilityList)
            {
                item.Column.Visibility = item.InitialVisibility;
                item.SetIsVisibleQuietly(item.InitialVisibility == Visibility.Visible);
            }
        }

        public void HandleExportPopupClosed()
        {
            if (!_exportConcluded)
            {
                OkExportPopup();
            }
            _exportConcluded = false;
        }

        public void SelectAllExport()
        {
            foreach (var item in _exportList.Where(i => i.IsEnabled))
            {
                item.IsSelected = true;
            }
        }

        public void OkExportPopup()
        {
            _exportConcluded = true;
            _exportColumns = InExportOrder(_exportList.Where(i => i.IsSelected).Select(i => i.Header));
            if (ConfigLoader.System.SaveExcelColumns)
            {
                ConfigLoader.Current.ExcelColumns = new List<string>(_exportColumns);
            }
        }

        public void CancelExport()
        {
            _exportConcluded = true;
            foreach (var item in _exportList)
            {
                item.IsSelected = item.InitialSelected;
            }
        }

        /// <summary>
        /// 出力する列の見出しを出力シートの列順で返す。出力列を選ぶ前は表示中の列。
        /// </summary>
        public List<string> GetExportColumns()
        {
            return InExportOrder(_exportColumns ?? OrderedColumns()
                .Where(c => c.Visibility == Visibility.Visible)
                .Select(GetHeader));
        }

        private IEnumerable<DataGridColumn> OrderedColumns()
        {
            return _grid.Columns.OrderBy(c => c.DisplayIndex);
        }

        private static string GetHeader(DataGridColumn column)
        {
            return column.Header?.ToString() ?? "";
        }

        // 置換パスの別表記は出力シートの見出しにそろえる
        private static string ToExportHeader(string header)
        {
            return header == ColumnNames.ReplacePathAlt ? ColumnNames.ReplacePath : header;
        }

        private static List<string> InExportOrder(IEnumerable<string> headers)
        {
            var chosen = headers.Select(ToExportHeader).ToList();
            return ExportHeaderOrder.Where(chosen.Contains).ToList();
        }
    }
}
