using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace MideDex.UniConfig
{
    static class Extensions
    {
        /// <summary>
        /// UTF-8 without a byte-order mark.
        /// </summary>
        public static byte[] ToBytes(this string s)
        {
            return new UTF8Encoding(false).GetBytes(s);
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC, as a JavaScript Date takes them.
        /// </summary>
        public static long ToJSTime(this DateTime time)
        {
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Lower-case hex MD5 of the document's XML.
        /// </summary>
        public static string Hash(this XmlDocument xml)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(xml.OuterXml.ToBytes()).Select(b => b.ToString("x2")));
            }
        }

        public static int IndexOf<T>(this IEnumerable<T> items, T item)
        {
            return items.IndicesOf(item).DefaultIfEmpty(-1).First();
        }

        public static IEnumerable<int> IndicesOf<T>(this IEnumerable<T> items, T item)
        {
            return items.Select((x, i) => EqualityComparer<T>.Default.Equals(x, item) ? i : -1).Where(i => i >= 0);
        }

        /// <summary>
        /// True when no element is smaller than the one before it.
        /// </summary>
        public static bool SequenceOrdered(this IEnumerable<int> items)
        {
            return items.Zip(items.Skip(1), (a, b) => a <= b).All(ordered => ordered);
        }
    }
}
