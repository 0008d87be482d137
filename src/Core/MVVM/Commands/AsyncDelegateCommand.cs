using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Core.MVVM.Commands;

/// <summary>
/// An awaitable delegate command that implements ICommand.
/// </summary>
/// <typeparam name="T">The type of the command parameter.</typeparam>
public class AsyncDelegateCommand<T> : AsyncDelegateCommandBase
{
    /// <summary>
    /// Every constructor ends up storing this shape. The overloads taking Func&lt;T, Task&gt; wrap
    /// it and ignore the token, so cancelling has no effect on them.
    /// </summary>
    readonly Func<T, CancellationToken, Task> _executeMethod;
    /// <summary>
    /// Defaults to always true. IsExecuting is checked first, so it is not called during a run.
    /// </summary>
    readonly Func<T, bool> _canExecuteMethod;

    /// <summary>
    /// Constructs an instance of <see cref="AsyncDelegateCommand{T}"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    public AsyncDelegateCommand(Func<T, Task> executeMethod)
        : this(executeMethod, o => true)
    {
    }

    /// <summary>
    /// Constructs an instance of <see cref="AsyncDelegateCommand{T}"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    /// <param name="canExecuteMethod">The method used to determind if the command can execute.</param>
    public AsyncDelegateCommand(Func<T, Task> executeMethod, Func<T, bool> canExecuteMethod)
        : this((p, t) => executeMethod(p), canExecuteMethod)
    {
    }

    /// <summary>
    /// Constructs an instance of <see cref="AsyncDelegateCommand{T}"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    public AsyncDelegateCommand(Func<T, CancellationToken, Task> executeMethod)
        : this(executeMethod, o => true)
    {
    }

    /// <summary>
    /// Constructs an instance of <see cref="AsyncDelegateCommand{T}"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    /// <param name="canExecuteMethod">The method used to determind if the command can execute.</param>
    public AsyncDelegateCommand(Func<T, CancellationToken, Task> executeMethod, Func<T, bool> canExecuteMethod)
    {
        // Both delegates are required; if either is null, this throws before any field is set.
        if (executeMethod == null || canExecuteMethod == null)
            throw new ArgumentNullException(nameof(executeMethod), "Neither the executeTask nor the canExecuteMethod delegates can be null.");
        _executeMethod = executeMethod;
        _canExecuteMethod = canExecuteMethod;
    }

    /// <summary>
    /// Executes the command logic.
    /// </summary>
    /// <param name="parameter">The parameter to be passed to the command.</param>
    public async void Execute(T parameter)
    {
        // CanExecute is false while a run is in progress, so a second call returns at once rather
        // than queuing or overlapping.
        if (!CanExecute(parameter)) return;
        try
        {
            // Set before awaiting so the command disables and CancelCommand enables for the whole
            // run.
            this.IsExecuting = true;
            // A fresh source per run, so CancelCommand cancels only the token handed to the
            // current run.
            _cts = new CancellationTokenSource();
            // This method is async void: an exception from the delegate is not returned to the
            // caller but raised on the SynchronizationContext active when the call started.
            await _executeMethod(parameter, _cts.Token);
        }
        finally
        {
            // Reset even when the delegate throws or is cancelled; otherwise the command would
            // stay disabled.
            this.IsExecuting = false;
        }
    }

    /// <summary>
    /// Same steps as Execute, but callers can await the returned Task and observe its exceptions.
    /// </summary>
    public async Task ExecuteAsync(T parameter)
    {
        if (!CanExecute(parameter)) return;
        try
        {
            this.IsExecuting = true;
            _cts = new CancellationTokenSource();
            await _executeMethod(parameter, _cts.Token);
        }
        finally
        {
            this.IsExecuting = false;
        }
    }

    /// <summary>
    /// Determines if the command command can execute in it's current state.
    /// </summary>
    /// <param name="parameter">The parameter to be used when determining whether the command can execute.</param>
    /// <returns>True if the command can execture, otherwise false.</returns>
    public bool CanExecute(T parameter) => IsExecuting ? false : _canExecuteMethod(parameter);

    /// <summary>
    /// The cast throws for an argument of another type, and for null when T is a value type.
    /// </summary>
    protected override void Execute(object parameter) => this.Execute((T)parameter);

    protected override bool CanExecute(object parameter) => this.CanExecute((T)parameter);
}
/// <summary>
/// An awaitable delegate command that implements ICommand.
/// </summary>
public class AsyncDelegateCommand : AsyncDelegateCommandBase
{
    /// <summary>
    /// Overloads taking Func&lt;Task&gt; wrap it and ignore the token, so cancelling has no effect
    /// on them.
    /// </summary>
    readonly Func<CancellationToken, Task> _executeMethod;
    readonly Func<bool> _canExecuteMethod;

    /// <summary>
    /// Constructs an instance of <see cref="AsyncDelegateCommand"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    public AsyncDelegateCommand(Func<Task> executeMethod)
        : this(executeMethod, () => true)
    {
    }

    /// <summary>
    /// Constructs an instance of <see cref="AsyncDelegateCommand"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    /// <param name="canExecuteMethod">The method used to determind if the command can execute.</param>
    public AsyncDelegateCommand(Func<Task> executeMethod, Func<bool> canExecuteMethod)
        : this(t => executeMethod(), canExecuteMethod)
    {
    }

    /// <summary>
    /// Constructs an instance of <see cref="AsyncDelegateCommand"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    public AsyncDelegateCommand(Func<CancellationToken, Task> executeMethod)
        : this(executeMethod, () => true)
    {
    }

    /// <summary>
    /// Constructs an instance of <see cref="AsyncDelegateCommand"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    /// <param name="canExecuteMethod">The method used to determind if the command can execute.</param>
    public AsyncDelegateCommand(Func<CancellationToken, Task> executeMethod, Func<bool> canExecuteMethod)
    {
        if (executeMethod == null || canExecuteMethod == null)
            throw new ArgumentNullException(nameof(executeMethod), "Neither the executeMethod nor the canExecuteMethod delegates can be null.");
        _executeMethod = executeMethod;
        _canExecuteMethod = canExecuteMethod;
    }

    /// <summary>
    /// Executes the command logic.
    /// </summary>
    public async void Execute()
    {
        // Skipped while a run is in progress or the predicate returns false.
        if (!CanExecute()) return;
        try
        {
            this.IsExecuting = true;
            _cts = new CancellationTokenSource();
            await _executeMethod(_cts.Token);
        }
        finally
        {
            this.IsExecuting = false;
        }
    }

    /// <summary>
    /// Awaitable counterpart of Execute; exceptions surface through the returned Task.
    /// </summary>
    public async Task ExecuteAsync()
    {
        if (!CanExecute()) return;
        try
        {
            this.IsExecuting = true;
            _cts = new CancellationTokenSource();
            await _executeMethod(_cts.Token);
        }
        finally
        {
            this.IsExecuting = false;
        }
    }

    /// <summary>
    /// Determines if the command command can execute in it's current state.
    /// </summary>
    /// <returns>True if the command can execture, otherwise false.</returns>
    public bool CanExecute() => IsExecuting ? false : _canExecuteMethod();

    /// <summary>
    /// The ICommand parameter is ignored.
    /// </summary>
    protected override void Execute(object parameter) => this.Execute();

    protected override bool CanExecute(object parameter) => this.CanExecute();
}
