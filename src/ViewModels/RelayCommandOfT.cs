/*
 * Typed ICommand adapter that casts the command parameter to T before calling the action or the
 * optional predicate; enabled-state changes come from CommandManager requeries.
 */
using System;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// 中继命令（泛型）,实现ICommand接口。
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class RelayCommand<T> : System.Windows.Input.ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T,bool> _canExecute;

        public event EventHandler CanExecuteChanged
        {
            add => System.Windows.Input.CommandManager.RequerySuggested += value;
            remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
        }

        public RelayCommand(Action<T> execute, Func<T,bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always enabled. Otherwise the parameter is cast to
            // T, so a parameter of another type throws InvalidCastException.
            return _canExecute == null || _canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            // Uses the same cast as CanExecute, so a parameter that CanExecute accepted also works
            // here.
            _execute((T)parameter);
        }
    }
}
