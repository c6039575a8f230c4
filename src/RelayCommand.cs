/*
 * Turns a delegate, and an optional enabling test, into a WPF ICommand that buttons and menus can
 * bind to.
 */
using System;
using System.Windows.Input;

namespace KensakuKun
{
    /// <summary>
    /// デリゲートを実行する ICommand。実行可否の再評価は CommandManager.InvalidateRequerySuggested で行う。
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Subscribing goes to CommandManager.RequerySuggested, so WPF asks CanExecute again on its
        /// own after input or focus changes.
        /// </summary>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no test given, the command is enabled.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);
    }
}
