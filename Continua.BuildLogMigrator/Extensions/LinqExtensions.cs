/*
 * Splits a sequence lazily into consecutive chunks of a fixed size, enumerating the source once;
 * the selector overload maps each chunk to a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.BuildLogMigrator.Extensions
{
	public static class LinqExtensions
	{
		public static IEnumerable<IEnumerable<TSource>> Batch<TSource>(this IEnumerable<TSource> source, int size)
		{
			return Batch(source, size, x => x);
		}

		public static IEnumerable<TResult> Batch<TSource, TResult>(this IEnumerable<TSource> source, int size, Func<IEnumerable<TSource>, TResult> resultSelector)
		{
			return BatchImpl(source, size, resultSelector);
		}

		/// <summary>
		/// size must be at least 1, because the first item goes to index 0 of a size-long array;
		/// e.g. 5 items with size 2 yield [a,b], [c,d], [e].
		/// </summary>
		private static IEnumerable<TResult> BatchImpl<TSource, TResult>(this IEnumerable<TSource> source, int size, Func<IEnumerable<TSource>, TResult> resultSelector)
		{
			TSource[] bucket = null;
			var count = 0;

			foreach (var item in source)
			{
				if (bucket == null)
				{
					bucket = new TSource[size];
				}

				bucket[count++] = item;

				if (count != size)
				{
					continue;
				}

				// Each full chunk wraps its own array, which is then dropped rather than refilled,
				// so earlier chunks keep their items.
				yield return resultSelector(bucket.Select(x => x));

				bucket = null;
				count = 0;
			}

			if (bucket != null && count > 0)
			{
				// Take(count) drops the unused default slots of the partial last chunk.
				yield return resultSelector(bucket.Take(count));
			}
		}
	}
}
