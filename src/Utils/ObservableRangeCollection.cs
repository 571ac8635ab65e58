using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ADPermissionsReporter.Utils
{
    /// <summary>
    /// ObservableCollection with AddRange
    /// This class raises only one CollectionChanged event, after all the inserts/removes.,
    /// It works only with reset notification. Because if you are adding more then one item,
    /// notyfing views with new and old items is not simple.
    /// and usually you do need both notifiactions when you do add many items. When you add
    /// many items you want clear all, add and notify views with one event.
    /// </summary>
    public sealed class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        private bool disableOnChangeEvent;

        private readonly object locked = new object();

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            lock (locked)
            {
                // During AddRange, collection notices, including the one from ClearItems, are
                // dropped.
                if (!disableOnChangeEvent)
                    base.OnCollectionChanged(e);
            }
        }

        public void AddRange(IEnumerable<T> collection, bool clearOld = false)
        {
            if (collection == null)
            {
                throw new ArgumentNullException(nameof(collection));
            }

            lock (locked)
            {
                disableOnChangeEvent = true;
                if (clearOld)
                    ClearItems();

                foreach (var i in collection)
                {
                    // Adding to Items directly skips InsertItem, so no per-item notices are
                    // raised.
                    Items.Add(i);
                }

                // Must be cleared before the reset below, or the override would drop it too.
                disableOnChangeEvent = false;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                // Raised even for empty input. The lock is reentrant, so this call from inside it
                // does not block.
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}
