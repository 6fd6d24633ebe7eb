/*
 * Supplies a minimal collection-change notification: an interface exposing a CollectionChanged
 * event, the kinds of change, and event args that carry one action and one changed item.
 */
namespace ZALRELIN.Common
{
    public delegate void NotifyCollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);

    public interface INotifyCollectionChanged
    {
        // Occurs when the collection changes.
        event NotifyCollectionChangedEventHandler CollectionChanged;
    }

    public enum NotifyCollectionChangedAction
    {
        Add,

        Remove,

        Replace,

        Move,

        Reset
    }

    /// <summary>
    /// Carries no indexes or item lists, so handlers learn only what happened and to which single
    /// object; both values are fixed at construction.
    /// </summary>
    public class NotifyCollectionChangedEventArgs : System.EventArgs
    {
        public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, object changedItem)
        {
            Action = action;
            ChangedItem = changedItem;
        }

        public NotifyCollectionChangedAction Action { get; private set; }

        public object ChangedItem { get; private set; }
    }
}
