/*
 * Tracks whether an asynchronous command is running and pairs it with a cancel command whose
 * can-execute check is IsExecuting. Subclasses set IsExecuting around each run and keep that run's
 * CancellationTokenSource in _cts. Every change of IsExecuting raises PropertyChanged, then
 * CanExecuteChanged for both commands.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Core.MVVM.Commands;

public abstract class AsyncDelegateCommandBase : DelegateCommandBase, INotifyPropertyChanged
{
    protected CancellationTokenSource _cts;
    bool _isExecuting;

    protected AsyncDelegateCommandBase()
    {
        this.CancelCommand = new DelegateCommand(Cancel, CanCancel);
    }

    public DelegateCommand CancelCommand { get; internal set; }

    protected void Cancel()
    {
        // Does nothing when no run is active; otherwise cancels the token that the running
        // delegate received.
        if (!this.CancelCommand.CanExecute()) return;
        this._cts.Cancel();
    }

    protected bool CanCancel() => this.IsExecuting;

    public bool IsExecuting
    {
        get => _isExecuting;
        set
        {
            if (_isExecuting == value) return;
            _isExecuting = value;
            this.OnPropertyChanged();
            this.OnIsExecutingChanged();
        }
    }

    protected virtual void OnIsExecutingChanged()
    {
        this.CancelCommand.RaiseCanExecuteChanged();
        this.RaiseCanExecuteChanged();
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
