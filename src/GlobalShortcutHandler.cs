/*
 * Maps key presses from a window's preview key handler to application actions. F5 or Ctrl+Enter
 * runs the search and F9 runs the download, each after the focused text box pushes its pending
 * text to its binding. A plain Enter outside text boxes, buttons, menu items and data grids opens
 * the selected search result; with Shift it shows the file in its folder instead. The view model
 * comes from the argument or, failing that, from the main window's DataContext. A true result
 * means the key was acted on, and false means it was left alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace KensakuKun
{
    public static class GlobalShortcutHandler
    {
        public static bool HandlePreviewKeyDown(KeyEventArgs e, MainViewModel? vm)
        {
            var vmInstance = vm ?? (Application.Current.MainWindow?.DataContext as MainViewModel);

            // With an IME active the real key arrives as ImeProcessed, and with Alt held it
            // arrives as System. Both are swapped for the underlying key so the checks below see
            // F5, Enter and the rest.
            Key key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            if (key == Key.System) key = e.SystemKey;

            if (key == Key.F5 || ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && key == Key.Enter))
            {
                // TextBox.Text updates its source by default only on losing focus. Without this
                // call, the command would run with the text as it stood before the latest typing.
                CommitFocusedTextBox();
                if (vmInstance != null && vmInstance.SearchCommand.CanExecute(null)) vmInstance.SearchCommand.Execute(null);
                // Returns true even when the command cannot run, so the key counts as consumed
                // either way.
                return true;
            }

            if (key == Key.F9)
            {
                CommitFocusedTextBox();
                if (vmInstance != null && vmInstance.DownloadCommand.CanExecute(null)) vmInstance.DownloadCommand.Execute(null);
                return true;
            }
            
            // Any Ctrl combination is excluded here because Ctrl+Enter is search, but Shift still
            // passes and selects the folder action below.
            if (key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
            {
                var focusedElement = Keyboard.FocusedElement;
                if (!(focusedElement is TextBox) && !(focusedElement is Button) && !(focusedElement is MenuItem))
                {
                    var focusedObj = Keyboard.FocusedElement as DependencyObject;
                    if (focusedObj != null)
                    {
                         // When focus is in a grid or inside one, Enter is left unhandled so the
                         // grid's own Enter behaviour applies.
                         if (focusedObj is DataGrid || VisualTreeUtils.FindParent<DataGrid>(focusedObj) != null)
                         {
                             return false;
                         }
                    }

                    Window? mainWin = Application.Current.MainWindow;
                    if (mainWin != null)
                    {
                        // Takes the first DataGrid found in the main window's visual tree, which
                        // need not be the focused one.
                        DataGrid? resultGrid = VisualTreeUtils.FindVisualChild<DataGrid>(mainWin);
                        
                        if (resultGrid != null)
                        {
                            SearchResultItem? targetItem = null;
                            // When no whole row is selected, the row of the first selected cell is
                            // used instead.
                            if (resultGrid.SelectedItem is SearchResultItem item)
                            {
                                targetItem = item;
                            }
                            else if (resultGrid.SelectedCells.Count > 0)
                            {
                                if (resultGrid.SelectedCells[0].Item is SearchResultItem cellItem)
                                {
                                    targetItem = cellItem;
                                }
                            }

                            if (targetItem != null)
                            {
                                bool isShift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                                if (!LicenseHelper.CanOpenExcel())
                                {
                                    MessageDialog.Show(mainWin, "試用期間が終了しています。\n製品版ライセンスのご登録をご検討ください", "試用期間終了", MessageDialog.MessageType.Ok);
                                }

                                if (isShift)
                                {
                                    ExcelOpener.OpenDirectoryAndSelectFile(targetItem.FullPath);
                                }
                                else if(vmInstance != null)
                                {
                                    vmInstance.OpenExcelCommand.Execute(targetItem);
                                }
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public static void CommitFocusedTextBox()
        {
            if (Keyboard.FocusedElement is TextBox tb)
            {
                // Makes the binding write the current text now; if Text has no binding there is
                // nothing to update.
                tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
        }
    }
}
