/*
 * An ICommand that runs a delegate, with or without the command parameter. Every command of the
 * window can always run, so CanExecute is always true and CanExecuteChanged is never raised.
 */
using System.Windows.Input;

namespace PrineRa.ToolShell.Core;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action execute) : this(_ => execute())
    {
    }

    public RelayCommand(Action<object?> execute)
    {
        _execute = execute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}
