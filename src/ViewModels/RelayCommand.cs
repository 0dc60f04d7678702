/*
 * Adapts delegates to WPF's ICommand. The constructor chosen fixes whether the action and its
 * optional predicate ignore or receive the command parameter. Enabled-state notifications are
 * routed through CommandManager's global requery event.
 */
using System;
using System.Windows.Input;

namespace Power_Quality_Analyser.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;       // 无参数版本
        private readonly Action<object> _executeWithParam; // 带参数版本
        /// <summary>
        /// Each constructor sets only one action and one predicate, so each pair has exactly one
        /// null member.
        /// </summary>
        private readonly Func<bool> _canExecute;          // 无参数验证
        private readonly Func<object, bool> _canExecuteWithParam; // 带参数验证

        // 构造函数（无参数执行）
        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        // 构造函数（带参数执行）
        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _executeWithParam = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecuteWithParam = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // 优先调用无参数验证，若无则检查带参数版本
            return _canExecute?.Invoke() ?? _canExecuteWithParam?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            // The action chosen at construction runs; a parameterless action discards the
            // parameter.
            if (_execute != null)
                _execute(); // 执行无参数版本
            else
                _executeWithParam?.Invoke(parameter); // 执行带参数版本
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers go to the static RequerySuggested event, so this command never raises
            // CanExecuteChanged itself.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public void RaiseCanExecuteChanged()
        {
            // Asks WPF to re-query every command, not only this one.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
