/*
 * Adds items one at a time through Add, so each item raises its own collection-changed
 * notification.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ADPermissionsReporter.Utils
{
    public static class ObservableCollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (T Item in items)
            {
                collection.Add(Item);
            }
        }
    }
}
