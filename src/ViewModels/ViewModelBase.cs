/*
 * Base class for view models that raise PropertyChanged. Its SetProperty helpers store a value and
 * notify only when it differs under the type's default equality, and they return whether it
 * changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Launcher.ViewModels {
	public abstract class ViewModelBase : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
			=> this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

		protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null) {
			if(EqualityComparer<T>.Default.Equals(storage, value))
				return false;

			storage = value;
			this.OnPropertyChanged(propertyName);
			return true;
		}

		/// <summary>
		/// onChanged runs after storage is updated but before PropertyChanged fires, so listeners
		/// already see its effects.
		/// </summary>
		protected virtual bool SetProperty<T>(ref T storage, T value, Action onChanged, [CallerMemberName] string propertyName = null) {
			if(EqualityComparer<T>.Default.Equals(storage, value))
				return false;

			storage = value;
			onChanged?.Invoke();
			this.OnPropertyChanged(propertyName);
			return true;
		}
	}
}
