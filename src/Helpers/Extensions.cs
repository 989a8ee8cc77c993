/*
 * Conversions of the JSON that the web services answer with.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GoogleParser.Helpers
{
    public static class Extensions
    {
        /// <summary>
        /// Each element of a JSON array as T.
        /// </summary>
        public static IEnumerable<T> CastToEnumerable<T>(object array) => ((JArray)array).Select(t => t.ToObject<T>());
    }
}
