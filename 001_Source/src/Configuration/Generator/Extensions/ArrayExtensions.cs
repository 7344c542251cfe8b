using System;
using System.Collections.Generic;

namespace Configuration.Generator.Extensions
{
    public static class ArrayExtensions
    {
        /// <summary>Splits the array into consecutive chunks of <paramref name="size"/> items; the last chunk holds the rest.</summary>
        public static IEnumerable<T[]> Split<T>(this T[] array, int size)
        {
            for (var offset = 0; offset < array.Length; offset += size)
            {
                var chunk = new T[Math.Min(size, array.Length - offset)];
                Array.Copy(array, offset, chunk, 0, chunk.Length);
                yield return chunk;
            }
        }
    }
}
