/*
 * Immutable snapshot of both loot tables: the constructor copies the parsed dictionaries and pouch
 * lists into read-only wrappers, and only the three opt-in properties are serialized, the shape
 * LootConfigManager.ParseSnapshot checks.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RenneNex.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class LootConfigurationDto
    {
        public const int CurrentSchemaVersion = 1;
        [JsonProperty]
        public int SchemaVersion { get { return CurrentSchemaVersion; } }
        [JsonProperty]
        public IReadOnlyDictionary<string, MonsterDropTableDto> MonsterDrops { get; }
        [JsonProperty]
        public IReadOnlyDictionary<string, IReadOnlyList<LootEntryDto>> PouchLoot { get; }
        internal LootConfigurationDto(Dictionary<string, MonsterDropTableDto> monsters, Dictionary<string, List<LootEntryDto>> pouches)
        {
            // The dictionary is copied with an ordinal, case-sensitive comparer, so later changes
            // to the input dictionary do not reach the snapshot.
            MonsterDrops = new ReadOnlyDictionary<string, MonsterDropTableDto>(new Dictionary<string, MonsterDropTableDto>(monsters, System.StringComparer.Ordinal));
            Dictionary<string, IReadOnlyList<LootEntryDto>> frozen = new Dictionary<string, IReadOnlyList<LootEntryDto>>(System.StringComparer.Ordinal);
            // Each pouch list is copied before wrapping, so the snapshot shares no list with the
            // caller.
            foreach (KeyValuePair<string, List<LootEntryDto>> pair in pouches) frozen.Add(pair.Key, new List<LootEntryDto>(pair.Value).AsReadOnly());
            PouchLoot = new ReadOnlyDictionary<string, IReadOnlyList<LootEntryDto>>(frozen);
        }
    }
}
