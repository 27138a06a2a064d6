// Stand-in for DrWPF.Windows.Data.ObservableDictionary (Dr. WPF's observable dictionary),
// which no package registry serves. Written from this project's callers only: Add(key, value),
// enumeration as KeyValuePairs in the order added, and use as a ComboBox ItemsSource.
using System.Collections;
using System.Collections.Generic;

namespace DrWPF.Windows.Data
{
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly Dictionary<TKey, TValue> values = new Dictionary<TKey, TValue>();
        private readonly List<KeyValuePair<TKey, TValue>> entries = new List<KeyValuePair<TKey, TValue>>();

        public void Add(TKey key, TValue value)
        {
            values.Add(key, value);
            entries.Add(new KeyValuePair<TKey, TValue>(key, value));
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
