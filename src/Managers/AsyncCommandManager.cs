/*
 * Keeps registered async commands in a static set so callers can check whether any of them is
 * executing, and raises one event whenever any command's IsExecuting changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.MVVM.Commands;

namespace Launcher.Managers
{
    internal static class AsyncCommandManager
    {
        public static void AddToManager(this AsyncDelegateCommandBase command)
        {
            // The set drops duplicates, but each call still attaches another handler.
            _collection.Add(command);

            command.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(command.IsExecuting))
                    OnAnyExecutingChanged?.Invoke();
            };
        }

        public static bool IsAnyExecuting
            => _collection.Any(r => r.IsExecuting);

        public static event Action OnAnyExecutingChanged;

        private static readonly HashSet<AsyncDelegateCommandBase> _collection
            = new HashSet<AsyncDelegateCommandBase>();
    }
}
