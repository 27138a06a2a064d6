// Stand-in for DrWPF.Windows.Data.ObservableDictionary (Dr. WPF's observable dictionary),
// which no package registry serves. Written from this project's callers only: Add(key, value),
// enumeration as KeyValuePairs in the order added, and use as a ComboBox ItemsSource.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace DrWPF.Windows.Data
{
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged
    {
        private readonly Dictionary<TKey, TValue> values = new Dictionary<TKey, TValue>();
        private readonly List<KeyValuePair<TKey, TValue>> entries = new List<KeyValuePair<TKey, TValue>>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public void Add(TKey key, TValue value)
        {
            values.Add(key, value);
            var entry = new KeyValuePair<TKey, TValue>(key, value);
            entries.Add(entry);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, entry, entries.Count - 1));
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
