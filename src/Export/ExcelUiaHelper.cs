/*
 * Finds the screen rectangle of the cell Excel has selected by using UI Automation against an
 * Excel window handle. Each attempt first checks the system-wide focused element. If that fails,
 * it searches the window's descendants for a selected selection item. It makes up to five attempts
 * 100 ms apart, logs errors and a final timeout through FileLogger, and returns null when no
 * usable rectangle is found.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;

namespace KensakuKun.Export
{
    public static class ExcelUiaHelper
    {
        /// <summary>
        /// Returns a UIA BoundingRectangle, which is in screen coordinates. The result is null when
        /// the handle yields no element or when every attempt fails.
        /// </summary>
        public static async Task<Rect?> GetExcelSelectedCellBoundingRectAsync(IntPtr excelHwnd)
        {
            // Five attempts with a 100 ms delay after each give roughly half a second of waiting,
            // plus the time of the UIA calls, before the method gives up.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    var excelElement = AutomationElement.FromHandle(excelHwnd);
                    // A null element ends the whole method at once with no retry, unlike an
                    // exception, which is logged and retried.
                    if (excelElement == null) return null;

                    // COMフォーカスが安定する前に UIA ツリーを探索すると、
                    // 古い UIA cell のBoundingRectangleを返す副作用があるため、
                    // まずは直接 FocusedElement を優先的に引き当てる
                    var focusedElement = AutomationElement.FocusedElement;
                    // The focused element is read system-wide, so the process-id check below is
                    // what ties it back to this Excel window's process.
                    if (focusedElement != null)
                    {
                        try
                        {
                            // Only a selectable element of Excel's own process is a cell; a container,
                            // the formula bar, the name box or another window would mark the wrong area.
                            if (focusedElement.Current.ProcessId == excelElement.Current.ProcessId
                                && (bool)focusedElement.GetCurrentPropertyValue(AutomationElement.IsSelectionItemPatternAvailableProperty))
                            {
                                var rect = focusedElement.Current.BoundingRectangle;
                                // An empty or zero-sized rectangle is rejected here, and the
                                // attempt falls through to the descendant search instead.
                                if (rect.Width > 0 && rect.Height > 0)
                                {
                                    return rect;
                                }
                            }
                        }
                        catch (ElementNotAvailableException) { }
                    }

                    // UIA探索（見つからなかった場合の次善策として検索）
                    var condition = new PropertyCondition(AutomationElement.IsSelectionItemPatternAvailableProperty, true);
                    // FindFirst with Descendants walks the window's whole subtree and returns the
                    // first match in tree order. When several cells are selected, that is the
                    // first selected item found, not necessarily the active cell.
                    var selectedElement = excelElement.FindFirst(TreeScope.Descendants, new AndCondition(condition, new PropertyCondition(SelectionItemPattern.IsSelectedProperty, true)));

                    if (selectedElement != null)
                    {
                        var rect = selectedElement.Current.BoundingRectangle;
                        if (rect.Width > 0 && rect.Height > 0)
                        {
                            return rect;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a stale handle or an element vanishing mid-call,
                    // is logged with its zero-based attempt index, and the loop continues.
                    FileLogger.Log($"[ExcelUiaHelper] UIAutomation Rect取得エラー(Attempt {attempt}): {ex.Message}");
                }

                // The delay also runs after the fifth attempt, so a complete failure waits an
                // extra 100 ms before logging the timeout.
                await Task.Delay(100);
            }

            FileLogger.Log($"[ExcelUiaHelper] UIAutomation Rect取得タイムアウト。");
            return null;
        }
    }
}
