using System;

namespace Core.MVVM.Commands;

/// <summary>
/// A delegate command that implements ICommand.
/// </summary>
/// <typeparam name="T">The type of the command parameter.</typeparam>
public class DelegateCommand<T> : DelegateCommandBase
{
    readonly Action<T> _executeMethod;
    readonly Func<T, bool> _canExecuteMethod;

    /// <summary>
    /// Constructs an instance of <see cref="DelegateCommand{T}"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    public DelegateCommand(Action<T> executeMethod)
        : this(executeMethod, o => true)
    {
    }

    /// <summary>
    /// Constructs an instance of <see cref="DelegateCommand{T}"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    /// <param name="canExecuteMethod">The method used to determind if the command can execute.</param>
    public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
    {
        if (executeMethod == null || canExecuteMethod == null)
            throw new ArgumentNullException(nameof(executeMethod), "Neither the executeMethod nor the canExecuteMethod delegates can be null.");
        _executeMethod = executeMethod;
        _canExecuteMethod = canExecuteMethod;
    }

    /// <summary>
    /// Executes the command logic.
    /// </summary>
    /// <param name="parameter">The parameter to be passed to the command.</param>
    public void Execute(T parameter)
    {
        if (!CanExecute(parameter)) return;
        _executeMethod(parameter);
    }

    /// <summary>
    /// Determines if the command command can execute in it's current state.
    /// </summary>
    /// <param name="parameter">The parameter to be used when determining whether the command can execute.</param>
    /// <returns>True if the command can execture, otherwise false.</returns>
    public bool CanExecute(T parameter) => _canExecuteMethod(parameter);

    protected override void Execute(object parameter) => this.Execute((T)parameter);

    protected override bool CanExecute(object parameter) => this.CanExecute((T)parameter);
}
/// <summary>
/// A delegate command that implements ICommand.
/// </summary>
public class DelegateCommand : DelegateCommandBase
{
    readonly Action _executeMethod;
    readonly Func<bool> _canExecuteMethod;

    /// <summary>
    /// Constructs an instance of <see cref="DelegateCommand"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    public DelegateCommand(Action executeMethod)
        : this(executeMethod, () => true)
    {
    }

    /// <summary>
    /// Constructs an instance of <see cref="DelegateCommand"/>.
    /// </summary>
    /// <param name="executeMethod">The method to be invoked when the command is executed.</param>
    /// <param name="canExecuteMethod">The method used to determind if the command can execute.</param>
    public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
    {
        if (executeMethod == null || canExecuteMethod == null)
            throw new ArgumentNullException(nameof(executeMethod), "Neither the executeMethod nor the canExecuteMethod delegates can be null.");
        _executeMethod = executeMethod;
        _canExecuteMethod = canExecuteMethod;
    }

    /// <summary>
    /// Executes the command logic.
    /// </summary>
    public void Execute()
    {
        if (!CanExecute()) return;
        _executeMethod();
    }

    /// <summary>
    /// Determines if the command command can execute in it's current state.
    /// </summary>
    /// <returns>True if the command can execture, otherwise false.</returns>
    public bool CanExecute() => _canExecuteMethod();

    protected override void Execute(object parameter) => this.Execute();

    protected override bool CanExecute(object parameter) => this.CanExecute();
}
