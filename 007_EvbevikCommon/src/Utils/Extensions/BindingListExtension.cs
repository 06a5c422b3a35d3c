using System.Collections.Generic;
using System.ComponentModel;

namespace Evbevik.Common.Utils.Extensions
{
    public static class BindingListExtension
    {
        public static void AddRange<T>(this BindingList<T> list, IEnumerable<T> items)
        {
            // Each Add raises its own ListChanged event, so a listener sees one change per item.
            foreach (var item in items)
                list.Add(item);
        }
    }
}
