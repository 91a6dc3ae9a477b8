/*
 * Adapts two delegates to WPF's ICommand; the parameter is ignored.
 */
using System;
using System.Windows.Input;

namespace ModPackUninstaller;

public class RelayCommand : ICommand
{
    private readonly Func<bool> _canExecute;
    private readonly Action _execute;

    /// <summary>
    /// Hooked to CommandManager.RequerySuggested, so WPF re-checks CanExecute on its own requery
    /// events; a missing predicate means always executable.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
    }

    public RelayCommand(Action execute, Func<bool> canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object parameter) => _execute();
}
