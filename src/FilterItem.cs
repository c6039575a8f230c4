/*
 * Node in a tree of filter choices with three-state checks. Checking or unchecking a node pushes
 * the value down to every descendant, and each change rebuilds the ancestors' states from their
 * children, bottom-up. The _isUpdating flag keeps these two walks from re-triggering each other.
 * Nodes with certain fixed names also raise AllCheckChanged or GroupCheckChanged on every change,
 * wherever that change started.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace KensakuKun;

public class FilterItem : INotifyPropertyChanged
{
    // bool? にして3状態（チェック、未チェック、中間）をサポート
    private bool? _isChecked = true;
    private bool _isUpdating; // 無限ループ防止フラグ

    public string Name { get; set; } = "";
    public string? OriginalValue { get; set; }
    public FilterItem? Parent { get; set; }
    public ObservableCollection<FilterItem> Children { get; } = [];

    public event Action<bool?>? AllCheckChanged;
    public event Action<FilterItem, bool?>? GroupCheckChanged;

    public bool? IsChecked
    {
        get => _isChecked;
        set
        {
            if (_isChecked != value)
            {
                _isChecked = value;
                OnPropertyChanged();

                // 常に伝播させつつ、再入防止フラグで制御

                if (!_isUpdating)
                {
                    _isUpdating = true;
                    UpdateChildrenCheckState(value);
                    _isUpdating = false;

                    // 親へ通知（親も状態を更新する）
                    Parent?.UpdateParentCheckState();
                }

                // These events sit outside the _isUpdating guard, so they also fire when the
                // change comes from a parent pushing down or from children being summed up.
                if (Name == "(すべて選択)") AllCheckChanged?.Invoke(value);
                else if (Name == "[コメント]" || Name == "[図形]" || Name == "[印刷外]" || Name == "[非表示]")
                    GroupCheckChanged?.Invoke(this, value);
            }
        }
    }

    // 子に状態をプロパゲートする
    private void UpdateChildrenCheckState(bool? value)
    {
        if (value == null) return; // 中間状態は子へ伝播しない

        foreach (var child in Children)
        {
            // Flagging the child makes its setter skip its own push-down and its call to this
            // node. This loop alone then walks the subtree once, and the top-level setter
            // recomputes the ancestors afterwards.
            child._isUpdating = true;
            child.IsChecked = value;
            child.UpdateChildrenCheckState(value); // 再帰的に子へ
            child._isUpdating = false;
        }
    }

    // 子の状態から自分の状態を決め、親へ報告する
    public void UpdateParentCheckState()
    {
        // Set so that the IsChecked assignments below only store the value and notify. They do not
        // push the derived value back down to the children, and they do not call the parent a
        // second time.
        _isUpdating = true;
        // 全ての子の状態をチェックして、自分の状態を決める

        bool hasChecked = false;
        bool hasUnchecked = false;
        bool hasIndeterminate = false;

        foreach (var child in Children)
        {
            if (child.IsChecked == true) hasChecked = true;
            else if (child.IsChecked == false) hasUnchecked = true;
            else hasIndeterminate = true;
        }

        // For example, children {true, false} or any null child give null, {true, true} gives
        // true, and {false} or no children give false.
        if (hasIndeterminate || (hasChecked && hasUnchecked))
        {
            // 中間状態
            IsChecked = null;
        }
        else if (hasChecked)
        {
            IsChecked = true;
        }
        else
        {
             // 全員未チェック, あるいは空
            IsChecked = false;
        }

        _isUpdating = false;

        // さらに親へ報告
        Parent?.UpdateParentCheckState();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
