/*
 * Immutable Newtonsoft.Json data objects for loot tables: a table holds a read-only list of
 * entries, and each entry names an item prefab with a drop chance and an amount range; the table
 * also has two optional settings. Opt-in serialization means only the attributed properties are
 * read or written, and constructor binding fills the get-only properties.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenneNex.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class LootEntryDto
    {
        [JsonProperty(Required = Required.Always)]
        public string ItemPrefab { get; }

        [JsonProperty(Required = Required.Always)]
        public float Chance { get; }

        [JsonProperty(Required = Required.Always)]
        public int MinAmount { get; }

        [JsonProperty(Required = Required.Always)]
        public int MaxAmount { get; }

        /// <summary>
        /// Values are stored as given with no range checks; RollLoot later rejects a chance outside
        /// 0 to 1, a MinAmount below 1, or a MaxAmount below MinAmount.
        /// </summary>
        [JsonConstructor]
        public LootEntryDto(string itemPrefab, float chance, int minAmount, int maxAmount)
        {
            ItemPrefab = itemPrefab;
            Chance = chance;
            MinAmount = minAmount;
            MaxAmount = maxAmount;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class MonsterDropTableDto
    {
        [JsonProperty(Required = Required.Always)]
        public IReadOnlyList<LootEntryDto> Drops { get; }

        /// <summary>
        /// The property may be left out of the JSON and then stays null, but an explicit null is
        /// rejected during deserialization.
        /// </summary>
        [JsonProperty(Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public DistributionMode? DistributionMode { get; }

        [JsonProperty(Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool? KeepVanillaDropsOnGround { get; }

        [JsonConstructor]
        public MonsterDropTableDto(
            List<LootEntryDto> drops,
            DistributionMode? distributionMode = null,
            bool? keepVanillaDropsOnGround = null)
        {
            // Copying the list keeps later changes to the caller's list from showing up in Drops.
            Drops = drops == null ? null : new List<LootEntryDto>(drops).AsReadOnly();
            this.DistributionMode = distributionMode;
            KeepVanillaDropsOnGround = keepVanillaDropsOnGround;
        }
    }
}
