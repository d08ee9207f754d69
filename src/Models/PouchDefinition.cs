/*
 * Describes a pouch item by name, texts, a base prefab to clone, stack size and weight; with
 * opt-in serialization every property except OpenMessage is required, so JSON missing one fails to
 * deserialize.
 */
using Newtonsoft.Json;

namespace RenneNex.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class PouchDefinition
    {
        [JsonProperty(Required = Required.Always)]
        public string PrefabName { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string DisplayName { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string Description { get; set; }
        [JsonProperty]
        public string OpenMessage { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string BasePrefabToClone { get; set; }
        [JsonProperty(Required = Required.Always)]
        public int MaxStackSize { get; set; }
        [JsonProperty(Required = Required.Always)]
        public float Weight { get; set; }
    }
}
