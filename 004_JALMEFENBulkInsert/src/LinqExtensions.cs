/*
 * Helpers for dictionaries that map keys to lists, where a null list stands for a key with no
 * items yet.
 */
using System.Collections.Generic;
using System.Linq;
using JALMEFEN.DbServices.Points;

namespace JALMEFEN.BulkInsert
{
    public static class LinqExtensions
    {
        public static Dictionary<T1, List<T2>> ToEmptyDictionary<T1, T2>(this IEnumerable<T1> list)
        {
            var dict = new Dictionary<T1, List<T2>>();
            foreach (var item in list)
            {
                // Indexer assignment means a repeated key overwrites its entry instead of
                // throwing.
                dict[item] = null;
            }
            return dict;
        }

        public static void AddEmptyRange<T1, T2>(this Dictionary<T1, List<T2>> dict, IEnumerable<T1> list)
        {
            foreach (var item in list)
            {
                dict[item] = null;
            }
        }

        public static void AddEmpty<T1, T2>(this Dictionary<T1, List<T2>> dict, T1 item)
        {
            dict[item] = null;
        }

        public static void Add<T1, T2>(this Dictionary<T1, List<T2>> dict, T1 item, params T2[] list)
        {
            // An empty params array stores null, so Add(key) behaves like AddEmpty(key); Add(k, 1,
            // 2) stores the list [1, 2].
            dict[item] = list.Length == 0 ? null : list.ToList();
        }
    }
}
