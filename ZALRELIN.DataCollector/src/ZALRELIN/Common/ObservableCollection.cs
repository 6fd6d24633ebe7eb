/*
 * Turns Collection<T>'s insert and remove hooks into CollectionChanged events, each carrying the
 * single affected item.
 */
namespace ZALRELIN.Common
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// A list that raises CollectionChanged with Add or Remove for each item inserted or removed.
    /// </summary>
    public class ObservableCollection<T> : Collection<T>, INotifyCollectionChanged
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            OnCollectionChanged(NotifyCollectionChangedAction.Add, item);
        }

        protected override void RemoveItem(int index)
        {
            // The item is read before the base removal, since afterwards the index points at the
            // next item or past the end.
            T item = this[index];
            base.RemoveItem(index);
            OnCollectionChanged(NotifyCollectionChangedAction.Remove, item);
        }

        private void OnCollectionChanged(NotifyCollectionChangedAction action, T item)
        {
            // The handler is copied to a local, so one removed between the null check and the call
            // cannot cause a null call.
            NotifyCollectionChangedEventHandler handler = CollectionChanged;
            if (handler != null)
            {
                handler(this, new NotifyCollectionChangedEventArgs(action, item));
            }
        }
    }
}
