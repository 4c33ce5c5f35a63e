using System.Collections.Generic;
using System.Collections.Specialized;

namespace Core.Elements
{
    /// <summary>
    /// A List&lt;T&gt; (so callers can cast ItemsSource back to a List and use Find/FindAll) that
    /// tells bound lists when Add, AddRange or Clear change it through this type.
    /// </summary>
    public class ZenObservableCollection<T> : List<T>, INotifyCollectionChanged
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public new void Add(T item)
        {
            base.Add(item);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, Count - 1));
        }

        public new void AddRange(IEnumerable<T> items)
        {
            base.AddRange(items);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public new void Clear()
        {
            base.Clear();
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
