/*
 * Gives view models change notification: SetProperty stores a value and raises PropertyChanged
 * under the caller's property name, or returns false without raising when the default comparer
 * finds it unchanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorraRex.Util {
	public abstract class BindableBase : INotifyPropertyChanged {
		public event PropertyChangedEventHandler? PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) {
			// Nothing is raised without a name.
			if (string.IsNullOrEmpty(propertyName)) {
				return;
			}

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected virtual bool SetProperty<T>(ref T? member, T? val, [CallerMemberName] string? propertyName = null) {
			if (EqualityComparer<T>.Default.Equals(member, val)) {
				return false;
			}

			member = val;
			OnPropertyChanged(propertyName);

			return true;
		}
	}
}
