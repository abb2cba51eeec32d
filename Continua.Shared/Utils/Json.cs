using Newtonsoft.Json;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Turns objects into JSON and back.
    /// </summary>
    public static class ObjectToJson
    {
        public static T FromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }

    public static class JsonUtils
    {
        /// <summary>
        /// Escapes a value for use inside a JSON string literal (without the surrounding quotes).
        /// </summary>
        public static string EscapeValue(string value)
        {
            if (value == null)
                return null;
            var quoted = JsonConvert.ToString(value);
            return quoted.Substring(1, quoted.Length - 2);
        }
    }
}
