/*
 * Wraps a delegate, plus an optional predicate, as a WPF ICommand so that buttons and other
 * command sources can bind to plain methods.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

public class RelayCommand : ICommand
{
    private readonly Action<object> _execute;
    private readonly Predicate<object> _canExecute;

    public RelayCommand(Action<object> execute) : this(execute, null)
    {
    }

    public RelayCommand(Action<object> execute, Predicate<object> canExecute)
    {
        if (execute == null)
        {
            throw new ArgumentNullException("execute");
        }
        _execute = execute;
        _canExecute = canExecute;
    }

    [DebuggerStepThrough]
    public bool CanExecute(object parameter)
    {
        // With no predicate the command is always enabled.
        return _canExecute == null || _canExecute(parameter);
    }

    public event EventHandler CanExecuteChanged
    {
        // Forwarding to RequerySuggested makes WPF re-check CanExecute on its own input and focus
        // events; nothing here raises the event directly.
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
    }

    public void Execute(object parameter)
    {
        // Execute does not consult CanExecute itself; callers that need the guard must check it
        // first.
        _execute(parameter);
    }
}
