/*
 * Base class for bindable view models. SetProperty stores a value and raises PropertyChanged only
 * when it differs by object.Equals. OnPropertyChanged raises the event unconditionally.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorraRex
{
    public class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void SetProperty<T>(ref T member, T val, [CallerMemberName] string propertyName = null)
        {
            // Equal values, including two nulls, leave the field untouched and raise no event.
            if (object.Equals(member, val))
                return;

            member = val;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
