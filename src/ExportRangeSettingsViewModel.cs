/*
 * Holds four signed offsets that mark a cell range around a found cell. Top and Left are zero or
 * below when they reach up or left, and Bottom and Right are zero or above when they reach down or
 * right. View commands change the offsets one step at a time. PasteRangeCommand sets all four from
 * the current Excel selection, after checking that the selection is on the result's file and sheet
 * and contains its cell. Every setter raises PropertyChanged. GetActualRange and IsMissingZero
 * read the offsets for the caller.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace KensakuKun
{
    public class ExportRangeSettingsViewModel : INotifyPropertyChanged
    {
        private int _expandLeft, _expandRight, _expandTop, _expandBottom;
        public int ExpandLeft { get => _expandLeft; set { _expandLeft = value; OnPropertyChanged(); } }
        public int ExpandRight { get => _expandRight; set { _expandRight = value; OnPropertyChanged(); } }
        public int ExpandTop { get => _expandTop; set { _expandTop = value; OnPropertyChanged(); } }
        public int ExpandBottom { get => _expandBottom; set { _expandBottom = value; OnPropertyChanged(); } }

        /// <summary>
        /// Each get returns a new RelayCommand. The Inc commands subtract 1 and the Dec commands
        /// add 1.
        /// </summary>
        public ICommand IncLeftCommand => new RelayCommand(_ => ExpandLeft--);
        public ICommand DecLeftCommand => new RelayCommand(_ => ExpandLeft++);
        public ICommand IncRightCommand => new RelayCommand(_ => ExpandRight--);
        public ICommand DecRightCommand => new RelayCommand(_ => ExpandRight++);
        public ICommand IncTopCommand => new RelayCommand(_ => ExpandTop--);
        public ICommand DecTopCommand => new RelayCommand(_ => ExpandTop++);
        public ICommand IncBottomCommand => new RelayCommand(_ => ExpandBottom--);
        public ICommand DecBottomCommand => new RelayCommand(_ => ExpandBottom++);

                /// <summary>
                /// Static, so every instance shares it. Used when the command parameter is not a
                /// SearchResultItem.
                /// </summary>
                public static SearchResultItem? LastOpenedItem { get; set; }

                public ICommand PasteRangeCommand => new RelayCommand(param =>
                {
                        try
                        {
                                var targetItem = param as SearchResultItem ?? LastOpenedItem;
                                if (targetItem == null)
                                {
                                        MessageDialog.Show(null, "対象の検索結果が選択されていません。\n検索結果の一覧から対象の行をクリックして選択してから、再度お試しください。", "確認", MessageDialog.MessageType.Ok, true);
                                        return;
                                }

                                string cleanCell = targetItem.CleanCellAddress;
                                if (string.IsNullOrEmpty(cleanCell))
                                {
                                        MessageDialog.Show(null, "選択された行に有効なセル番地がありません。", "確認", MessageDialog.MessageType.Ok, true);
                                        return;
                                }

                                // The parsed values are checked for being positive before use.
                                CellAddressUtil.Parse1Based(cleanCell, out int targetRow, out int targetCol);
                                if (targetRow <= 0 || targetCol <= 0)
                                {
                                        MessageDialog.Show(null, "セル番地の解析に失敗しました。", "確認", MessageDialog.MessageType.Ok, true);
                                        return;
                                }

                                // Both the active workbook location and its selection bounds must
                                // be read; otherwise the last dialog is shown.
                                if (ExcelLauncher.TryGetActiveExcelLocation(out string? excelPath, out string? excelSheet, out _) &&
                                    ExcelLauncher.TryGetActiveExcelSelectionBounds(out int minRow, out int maxRow, out int minCol, out int maxCol))
                                {
                                        // ファイルパスとシート名をチェック
                                        bool pathMatched = false;
                                        if (!string.IsNullOrEmpty(excelPath) && !string.IsNullOrEmpty(targetItem.FullPath))
                                        {
                                                // GetFullPath normalizes both paths before a
                                                // case-insensitive compare. An empty path on either
                                                // side counts as a mismatch.
                                                pathMatched = string.Equals(System.IO.Path.GetFullPath(excelPath), System.IO.Path.GetFullPath(targetItem.FullPath), StringComparison.OrdinalIgnoreCase);
                                        }

                                        bool sheetMatched = false;
                                        if (!string.IsNullOrEmpty(excelSheet) && !string.IsNullOrEmpty(targetItem.SheetName))
                                        {
                                                sheetMatched = string.Equals(excelSheet, targetItem.SheetName, StringComparison.OrdinalIgnoreCase);
                                        }

                                        if (!pathMatched || !sheetMatched)
                                        {
                                                MessageDialog.Show(null, "選択中の検索結果と、現在Excelで開かれているファイルまたはシートが一致していません。\n対象のExcelファイル・シートを表示した状態で再度お試しください。", "確認", MessageDialog.MessageType.Ok, true);
                                                return;
                                        }

                                        // 選択範囲内に含まれているかチェック
                                        bool isInside = targetRow >= minRow && targetRow <= maxRow && targetCol >= minCol && targetCol <= maxCol;
                                        if (isInside)
                                        {
                                                ExpandTop = minRow - targetRow;
                                                ExpandBottom = maxRow - targetRow;
                                                ExpandLeft = minCol - targetCol;
                                                ExpandRight = maxCol - targetCol;
                                                FileLogger.Log($"[PasteRangeCommand] 範囲取込成功: Top={ExpandTop}, Bottom={ExpandBottom}, Left={ExpandLeft}, Right={ExpandRight} (Target={cleanCell})");
                                        }
                                        else
                                        {
                                                MessageDialog.Show(null, "検索したセルがExcel上の選択範囲に含まれていません。\n正しい範囲を選択してから、再度お試しください。", "確認", MessageDialog.MessageType.Ok, true);
                                        }
                                }
                                else
                                {
                                        MessageDialog.Show(null, "Excelの選択範囲を取得できませんでした。\n対象のExcelを開いてセル範囲を選択してから、再度お試しください。", "確認", MessageDialog.MessageType.Ok, true);
                                }
                        }
                        catch (Exception ex)
                        {
                                // Exceptions are only logged, and no dialog is shown.
                                FileLogger.Log("[PasteRangeCommand] Error: " + ex.Message);
                        }
                });

        /// <summary>
        /// Moves both edges by the same amount, so the width or height of the range stays the same.
        /// </summary>
        public ICommand ShiftLeftCommand => new RelayCommand(_ => { ExpandLeft--; ExpandRight--; });
        public ICommand ShiftRightCommand => new RelayCommand(_ => { ExpandLeft++; ExpandRight++; });
        public ICommand ShiftUpCommand => new RelayCommand(_ => { ExpandTop--; ExpandBottom--; });
        public ICommand ShiftDownCommand => new RelayCommand(_ => { ExpandTop++; ExpandBottom++; });

        /// <summary>
        /// True when both horizontal offsets, or both vertical ones, have the same nonzero sign, so
        /// that axis leaves out the target cell. Left=1, Right=3 gives true; Left=-1, Right=2 or
        /// Left=0, Right=2 gives false.
        /// </summary>
        public bool IsMissingZero()
        {
            int sLeft = ExpandLeft < 0 ? -1 : (ExpandLeft > 0 ? 1 : 0);
            int sRight = ExpandRight < 0 ? -1 : (ExpandRight > 0 ? 1 : 0);
            int sTop = ExpandTop < 0 ? -1 : (ExpandTop > 0 ? 1 : 0);
            int sBot = ExpandBottom < 0 ? -1 : (ExpandBottom > 0 ? 1 : 0);
            return (sLeft != 0 && sLeft == sRight) || (sTop != 0 && sTop == sBot);
        }

        /// <summary>
        /// Swaps each pair so that min is less than or equal to max, and returns offsets relative
        /// to the target cell, not absolute positions. Top=2, Bottom=-1 gives rows -1 to 2.
        /// </summary>
        public (int minRow, int maxRow, int minCol, int maxCol) GetActualRange()
        {
            int left = ExpandLeft;
            int right = ExpandRight;
            if (left > right) { int t = right; right = left; left = t; }

            int top = ExpandTop;
            int bottom = ExpandBottom;
            if (top > bottom) { int t = bottom; bottom = top; top = t; }

            return (top, bottom, left, right);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name of the property whose setter calls this method.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
