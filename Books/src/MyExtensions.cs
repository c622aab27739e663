/*
 * Looks up and stores values in string-keyed dictionaries, including two-level maps from an item
 * id to a property map. A missing property gives default(T), but a missing item id in the
 * two-level helpers throws KeyNotFoundException from the outer indexer.
 */
using System.Collections.Generic;

namespace Books
{
    public static class MyExtensions
    {
        public static T GetValue<T>(this Dictionary<string, T> dict, string property)
        {
            if (!dict.ContainsKey(property)) return default(T);
            return dict[property];
        }
        public static void SetValue<T>(this Dictionary<string, T> dict, string property, T value)
        {
            dict[property] = value;
        }
        public static T GetItemValue<T>(this Dictionary<string, Dictionary<string, T>> dict, string itemId, string property)
        {
            var item = dict[itemId];
            if (item.ContainsKey(property)) return item[property];
            return default(T);
        }
        public static void SetItemValue<T>(this Dictionary<string, Dictionary<string, T>> dict, string itemId, string property, T value)
        {
            var item = dict[itemId];
            // Add and indexer assignment both store the value here; the branch only picks one by
            // whether the property already exists.
            if (item.ContainsKey(property))
                item[property] = value;
            else
                item.Add(property, value);
        }
    }
}
