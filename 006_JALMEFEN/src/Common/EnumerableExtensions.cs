using System;
using System.Collections.Generic;
using System.Linq;

namespace JALMEFEN.Common
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Flattens a sequence of parents that each own a collection: one result for each pair of
        /// a parent and one of its items. A parent with no items yields nothing.
        /// </summary>
        public static IEnumerable<TResult> Denormalize<TSource, TItem, TResult>(this IEnumerable<TSource> source,
            Func<TSource, IEnumerable<TItem>> itemsSelector, Func<TSource, TItem, TResult> resultSelector)
        {
            return source.SelectMany(itemsSelector, resultSelector);
        }
    }
}
