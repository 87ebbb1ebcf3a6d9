/*
 * Defines a JSON key/value pair model with lowercase property names, plus a shared empty array for
 * each element type.
 */
using Newtonsoft.Json;

namespace JalroLor.Models
{
    internal static class EmptyArray<T>
    {
        public static readonly T[] Value = new T[0];
    }

    public class LicenseExtraData
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
