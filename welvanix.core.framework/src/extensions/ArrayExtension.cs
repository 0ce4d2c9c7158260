using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace welvanix.core.framework.extensions
{
    /// <summary>
    ///     Provides extension methods for arrays.
    /// </summary>
    public static class ArrayExtension
    {
        /// <summary>
        ///     Creates a new array with an additional item at the end of the given
        ///     array.
        /// </summary>
        /// <typeparam name="T">
        ///     The type of item to process.
        /// </typeparam>
        /// <param name="array">
        ///     The source array.
        /// </param>
        /// <param name="item">
        ///     The item to add to the source array.
        /// </param>
        /// <returns>
        ///     The new array containing the added item at the end.
        /// </returns>
        public static T[] Add<T>(this T[] array, T item)
        {
            return (array ?? new T[0]).Concat(new[] {item}).ToArray();
        }

        /// <summary>
        ///     Creates a new array with an additional items at the end of the given
        ///     array.
        /// </summary>
        /// <typeparam name="T">
        ///     The type of item to process.
        /// </typeparam>
        /// <param name="array">
        ///     The source array.
        /// </param>
        /// <param name="items">
        ///     The items to add to the source array.
        /// </param>
        /// <returns>
        ///     The new array containing the added items at the end.
        /// </returns>
        public static T[] AddRange<T>(this T[] array, T[] items)
        {
            return (array ?? new T[0]).Concat(items).ToArray();
        }

        /// <summary>
        ///     Converts a list into a JSON array.
        /// </summary>
        /// <param name="list">
        ///     The list to convert.
        /// </param>
        /// <returns>
        ///     The converted array.
        /// </returns>
        public static JArray ToJArray(this IEnumerable list)
        {
            if (list == null)
                return null;

            return list as JArray ?? JArray.Parse(JsonConvert.SerializeObject(list));
        }

        /// <summary>
        ///  This extension method is used to return a byte array as a hexadecimal formatted string
        /// </summary>
        /// <param name="bytes">
        ///  The bytes to convert.
        /// </param>
        /// <returns>
        ///  The hexadecimal formatted string.
        /// </returns>
        public static string ToHexString(this byte[] bytes)
        {
            return string.Concat(Array.ConvertAll(bytes, x => x.ToString("X2")));
        }
    }
}
