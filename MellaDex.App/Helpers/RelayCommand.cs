using System.Windows.Input;

namespace MellaDex.Helpers;

/// <summary>A command that runs an action, with or without the command parameter.</summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action execute) => _execute = _ => execute();

    public RelayCommand(Action<object?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>A command that runs an asynchronous action and is disabled while it runs.</summary>
public class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_running;

    public async void Execute(object? parameter)
    {
        if (_running) return;
        SetRunning(true);
        try { await _execute(); }
        finally { SetRunning(false); }
    }

    private void SetRunning(bool running)
    {
        _running = running;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
