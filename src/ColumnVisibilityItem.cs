/*
 * Two binding sources for checkbox lists over DataGrid columns, one item per column.
 * ColumnVisibilityItem pushes its flag straight into the column's Visibility, so ticking or
 * clearing a box shows or collapses the column at once. ExportColumnItem only stores a selection
 * and raises change notifications, leaving the column untouched.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace KensakuKun
{
    /// <summary>
    /// 列の表示/非表示を動的に切り替えるためのアイテム（チェックボックスのバインド元に使用）
    /// </summary>
    public class ColumnVisibilityItem : INotifyPropertyChanged
    {
        private bool _isVisible;

        public string Header { get; set; } = "";
        public DataGridColumn Column { get; set; } = null!;

        public bool IsVisible
        {
            get => _isVisible;
            // Column starts as null! and is dereferenced whenever the value actually changes, so
            // it must be assigned before this setter first runs with a new value. An unchanged
            // value returns early and raises no event.
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    Column.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
                }
            }
        }

        public Visibility InitialVisibility { get; set; }

        /// <summary>
        /// Sets the flag and notifies bindings without touching Column.Visibility and without the
        /// equality check. This lets a checkbox follow a column's existing state without toggling
        /// the column again.
        /// </summary>
        public void SetIsVisibleQuietly(bool value)
        {
            _isVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// 抽出列選択ウィンドウで使用するアイテム
    /// </summary>
    public class ExportColumnItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Header { get; set; } = "";
        public DataGridColumn Column { get; set; } = null!;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        public bool IsEnabled { get; set; } = true;
        public bool InitialSelected { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
