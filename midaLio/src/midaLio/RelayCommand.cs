using System.Windows.Input;

namespace midaLio
{
    /// <summary>
    /// Represents the delegate command.
    /// </summary>
    public sealed class RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null) : ICommand
    {
        private readonly Action<object?> _execute = execute ?? throw new ArgumentNullException(StringCipher.Decode("Fw=="));
        private readonly Predicate<object?>? _canExecute = canExecute;

        /// <summary>
        /// Performs the can execute operation.
        /// </summary>
        /// <param name="parameter">The parameter value.</param>
        /// <returns>The resulting can execute value.</returns>
        public bool CanExecute(object? parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        /// <summary>
        /// Performs the execute operation.
        /// </summary>
        /// <param name="parameter">The parameter value.</param>
        public void Execute(object? parameter)
        {
            _execute(parameter);
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
