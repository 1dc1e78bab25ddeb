using System;
using System.Collections.Generic;
using System.Linq;

namespace VirtFsService.Extensions
{
    /// <summary>
    /// Helpers that mirror List&lt;T&gt; methods on any IEnumerable&lt;T&gt; by copying the source
    /// into a new list first.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Converts the type of the elements of an System.Collections.Generic.IEnumerable`1 to the type of the elements of a System.Collections.Generic.List`1.
        /// </summary>
        /// <typeparam name="TS"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="converter"></param>
        /// <returns></returns>
        public static List<T> ConvertAll<TS, T>(this IEnumerable<TS> source, Converter<TS, T> converter)
        {
            // The source is enumerated once into a new list, so later changes to the source are
            // not reflected in the result.
            return new List<TS>(source).ConvertAll(converter);
        }

        /// <summary>
        /// Retrieves all the elements that match the conditions defined by the specified predicate.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public static List<T> FindAll<T>(this IEnumerable<T> source, Predicate<T> predicate)
        {
            return new List<T>(source).FindAll(predicate);
        }

        /// <summary>Performs the specified action on each element of the System.Collections.Generic.IEnumerable`1</summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="action"></param>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            // The action runs eagerly, once per element in source order. An exception from the
            // action stops the loop and leaves later elements unvisited.
            foreach (T current in source)
            {
                action(current);
            }
        }

        /// <summary>Performs the specified action on each element of the System.Collections.Generic.IEnumerable`1</summary>
        public static void ForEach<T1, T2>(this IEnumerable<T1> source, T2 t2, Action<T1, T2> action)
        {
            foreach (T1 current in source)
            {
                action(current, t2);
            }
        }        

        /// <summary>
        /// Returns the elements of an IEnumerable<T> in a random order.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> source)
        {
            // A new Random per call is seeded by the runtime, so results are not reproducible.
            // Pass an rng to get repeatable orders.
            return Shuffle(source, new Random());
        }

        /// <summary>
        /// Returns the elements of an IEnumerable<T> in a random order.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <param name="rng"></param>
        /// <returns></returns>
        public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> source, Random rng)
        {
            // The argument checks sit outside the iterator so they throw at call time rather than
            // on first enumeration.
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (rng == null) throw new ArgumentNullException(nameof(rng));

            return ShuffleIterator(source, rng);
        }

        private static IEnumerable<T> ShuffleIterator<T>(this IEnumerable<T> source, Random rng)
        {
            // The source is buffered on the first MoveNext, so an infinite source never yields
            // anything.
            var buffer = source.ToList();
            for (int i = 0; i < buffer.Count; i++)
            {
                // Next's upper bound is exclusive, so j ranges over the unvisited slots
                // i..Count-1. For example, with Count 4 and i 1, j is 1, 2 or 3.
                var j = rng.Next(i, buffer.Count);
                yield return buffer[j];

                // The chosen slot j is refilled with the element at i. Every element not yet
                // yielded stays in i+1..Count-1, and each element is yielded exactly once.
                buffer[j] = buffer[i];
            }
        }
    }
}
