/*
 * Wraps Json.NET with one shared set of settings, so every call uses camelCase property names,
 * omits null values and writes enums as their names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace LanriLor.Utilities
{
    public static class ObjectMapper
    {
        private static readonly JsonSerializerSettings _settings = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };

        public static string Serialize(object value, bool indented = false)
        {
            // Indentation is opted into per call; otherwise the shared settings' formatting
            // applies, which defaults to none and so gives compact output.
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : _settings.Formatting, _settings);
        }

        public static T? Deserialize<T>(string json)
        {
            // The JSON text "null" yields the default of T.
            return JsonConvert.DeserializeObject<T>(json, _settings);
        }

        public static List<T>? DeserializeList<T>(string json)
        {
            return JsonConvert.DeserializeObject<List<T>>(json, _settings);
        }
    }
}
