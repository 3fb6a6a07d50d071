/*
 * Deserializes JSON into the requested type with type-name and metadata handling turned off,
 * nesting limited to 32 levels, and invariant-culture parsing.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace HeadmanPortrait
{
    static class ModelJson
    {
        internal static T Read<T>(string json)
        {
            var settings = new JsonSerializerSettings {
                TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                MaxDepth = 32, Culture = CultureInfo.InvariantCulture,
            };
            return JsonConvert.DeserializeObject<T>(json, settings);
        }
    }
}
