/*
 * Pairs two sequences element by element into tuples, lazily, and stops at the end of the shorter
 * one.
 */
using System;
using System.Collections.Generic;

namespace JALMEFEN.DbServices
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<Tuple<T1, T2>> TupleWith<T1, T2>(this IEnumerable<T1> collection1, IEnumerable<T2> collection2)
        {
            // This is an iterator method, so these null checks run on the first MoveNext of the
            // result, not when TupleWith is called.
            if (collection1 == null)
            {
                throw new ArgumentNullException("collection1");
            }
            if (collection2 == null)
            {
                throw new ArgumentNullException("collection2");
            }
            using (var enumerator1 = collection1.GetEnumerator())
            using (var enumerator2 = collection2.GetEnumerator())
            {
                // The && short-circuits, so the second enumerator is not advanced once the first
                // is exhausted. With 3 and 5 items, 3 tuples are yielded.
                while (enumerator1.MoveNext() && enumerator2.MoveNext())
                {
                    yield return new Tuple<T1, T2>(enumerator1.Current, enumerator2.Current);
                }
            }
        }
    }
}
