using System;
using System.Threading;
using System.Windows.Input;

namespace Core.MVVM.Commands;

/// <summary>
/// An extensible version of a delegate command that implements ICommand.
/// </summary>
public abstract class DelegateCommandBase : ICommand
{
    readonly SynchronizationContext _synchronizationContext;

    protected DelegateCommandBase()
    {
        // Captured at construction, so commands created on the UI thread raise CanExecuteChanged
        // there even when changed from another thread.
        _synchronizationContext = SynchronizationContext.Current;
    }

    protected abstract void Execute(object parameter);
    protected abstract bool CanExecute(object parameter);

    /// <summary>
    /// Raised when changes occur that affect whether the command should execute.
    /// </summary>
    public virtual event EventHandler CanExecuteChanged;

    /// <summary>
    /// Raises <see cref="CanExecuteChanged"/> so every command invoker can requery <see cref="ICommand.CanExecute"/>.
    /// </summary>
    protected virtual void OnCanExecuteChanged()
    {
        EventHandler handler = this.CanExecuteChanged;
        if (handler != null)
        {
            // When called from a different context, for example after an await resumed on the
            // thread pool, handlers run later via Post. Without a captured context they run inline
            // on the caller's thread.
            if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
                _synchronizationContext.Post((o) => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Raises <see cref="CanExecuteChanged"/> on the UI thread so every 
    /// command invoker can requery <see cref="ICommand.CanExecute"/>.
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        this.OnCanExecuteChanged();
    }

    void ICommand.Execute(object parameter)
    {
        this.Execute(parameter);
    }

    bool ICommand.CanExecute(object parameter)
    {
        return this.CanExecute(parameter);
    }
}
