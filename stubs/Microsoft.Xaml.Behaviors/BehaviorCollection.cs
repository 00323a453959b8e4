// Stands in for Microsoft.Xaml.Behaviors.BehaviorCollection (package Microsoft.Xaml.Behaviors.Wpf, which can't be had here):
// the behaviors of one object; a behavior added is attached to it, one removed is detached.
using System.Collections.ObjectModel;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public sealed class BehaviorCollection : ObservableCollection<Behavior>
    {
        private readonly DependencyObject owner;

        internal BehaviorCollection(DependencyObject owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(owner);
        }

        protected override void SetItem(int index, Behavior item)
        {
            this[index].Detach();
            base.SetItem(index, item);
            item.Attach(owner);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (Behavior behavior in this)
            {
                behavior.Detach();
            }
            base.ClearItems();
        }
    }
}
