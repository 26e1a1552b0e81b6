// Stands in for MvvmFoundation.Wpf (MVVM Foundation): ObservableObject, RelayCommand, RelayCommand<T>. Own code,
// written from the app's callers (its view models).
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;

namespace MvvmFoundation.Wpf
{
    /// <summary>
    /// Base of the view models: raises <see cref="PropertyChanged"/> on the calling thread; the name is not checked.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        /// <summary>Raised when a property changes.</summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raises <see cref="PropertyChanged"/> for <paramref name="propertyName"/>.</summary>
        protected virtual void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A command that runs an action; its enabled state is requeried through <see cref="CommandManager"/>.
    /// </summary>
    public class RelayCommand : RelayCommand<object>
    {
        /// <summary>A command that can always run.</summary>
        public RelayCommand(Action execute) : this(execute, null) { }
        /// <summary>A command that can run while <paramref name="canExecute"/> returns true.</summary>
        public RelayCommand(Action execute, Func<bool> canExecute)
            : base(p => execute(), canExecute == null ? (Predicate<object>)null : p => canExecute()) { }
    }

    /// <summary>
    /// A command that runs an action with its parameter converted to <typeparamref name="T"/>.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        /// <summary>A command that can always run.</summary>
        public RelayCommand(Action<T> execute) : this(execute, null) { }
        /// <summary>A command that can run while <paramref name="canExecute"/> returns true.</summary>
        public RelayCommand(Action<T> execute, Predicate<T> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>Forwarded to <see cref="CommandManager.RequerySuggested"/> when there is a predicate.</summary>
        public event EventHandler CanExecuteChanged
        {
            add { if (_canExecute != null) CommandManager.RequerySuggested += value; }
            remove { if (_canExecute != null) CommandManager.RequerySuggested -= value; }
        }

        /// <summary>True without a predicate, else the predicate's answer.</summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(Convert(parameter));

        /// <summary>Runs the action.</summary>
        public void Execute(object parameter) => _execute(Convert(parameter));

        private static T Convert(object parameter) => parameter == null ? default : parameter is T t ? t
            : (T)System.Convert.ChangeType(parameter, typeof(T), CultureInfo.InvariantCulture);
    }
}
