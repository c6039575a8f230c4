using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace KensakuKun
{
    // SKELETON: to be implemented (issue 5)
    public class ColumnSettingsManager
    {
        public ColumnSettingsManager(Window owner, DataGrid grid, Popup visibilityPopup, ItemsControl visibilityItems, Popup exportPopup, ItemsControl exportItems) { }
        public void ShowVisibilityPopup() => throw new NotImplementedException();
        public void ShowExportPopup() => throw new NotImplementedException();
        public void HandleVisibilityPopupClosed(Action onClosed) => throw new NotImplementedException();
        public void HandlePopupDragDelta(Popup popup, DragDeltaEventArgs e) => throw new NotImplementedException();
        public void SelectAllVisibility() => throw new NotImplementedException();
        public void OkVisibilityPopup() => throw new NotImplementedException();
        public void CancelVisibility() => throw new NotImplementedException();
        public void HandleExportPopupClosed() => throw new NotImplementedException();
        public void SelectAllExport() => throw new NotImplementedException();
        public void OkExportPopup() => throw new NotImplementedException();
        public void CancelExport() => throw new NotImplementedException();
        public List<string> GetExportColumns() => throw new NotImplementedException();
    }
}
