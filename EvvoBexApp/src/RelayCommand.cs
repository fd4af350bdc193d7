using System;
using System.Windows.Input;

namespace EvvoBex.App
{
    /// <summary>
    /// Simple ICommand wrapper that delegates to provided Action and CanExecute Func.
    /// Enables usage of {Binding Command} in XAML within pages and windows.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            // Tying the event to CommandManager.RequerySuggested makes WPF re-query CanExecute on
            // input and focus changes, so callers never raise it themselves.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// A command built without a predicate is always enabled.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => _execute(parameter);
    }
}
