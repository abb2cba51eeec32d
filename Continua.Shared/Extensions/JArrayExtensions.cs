using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Continua.Shared.Extensions
{
    public static class JArrayExtensions
    {
        /// <summary>
        /// Appends each of the items to the array.
        /// </summary>
        public static void AddRange(this JArray array, IEnumerable<JToken> items)
        {
            foreach (var item in items)
                array.Add(item);
        }
    }
}
