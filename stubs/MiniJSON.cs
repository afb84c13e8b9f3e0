// Stand-in for MiniJSON, the JSON reader that SpeechCallback parses its messages with. The parsing
// itself is System.Text.Json's.
using System.Collections.Generic;
using System.Text.Json;

namespace MiniJSON
{
    public static class Json
    {
        public static object Deserialize(string json)
        {
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                return ToObject(document.RootElement);
            }
        }

        /// <summary>
        /// An object becomes a Dictionary, an array a List, a number a long or, if it has no such
        /// value, a double.
        /// </summary>
        private static object ToObject(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    {
                        var dict = new Dictionary<string, object>();
                        foreach (JsonProperty property in element.EnumerateObject())
                        {
                            dict[property.Name] = ToObject(property.Value);
                        }
                        return dict;
                    }
                case JsonValueKind.Array:
                    {
                        var list = new List<object>();
                        foreach (JsonElement item in element.EnumerateArray())
                        {
                            list.Add(ToObject(item));
                        }
                        return list;
                    }
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    {
                        long value;
                        if (element.TryGetInt64(out value))
                            return value;
                        return element.GetDouble();
                    }
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
