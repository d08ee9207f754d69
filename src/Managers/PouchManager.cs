/*
 * Loads pouch item definitions from a JSON file in the given directory, checks each entry, and
 * turns each one into a consumable item cloned from an existing networked item prefab once Jotunn
 * raises its prefab-registration event. Initialize must run first: it writes an example file if
 * none exists, parses the file into the read-only Definitions list, and subscribes
 * OnPrefabsRegistered. On each event the handler makes a pouch for any definition not yet cached,
 * stores its open message, and registers the prefab with ZNetScene and, when present, ObjectDB.
 * The lookup methods read those two dictionaries by exact prefab name, and Dispose removes the
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using RenneNex.Models;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;

namespace RenneNex.Managers
{
    public sealed class PouchManager : IDisposable
    {
        public const string DefinitionsFileName = "RenneNex_PouchDefinitions.json";
        /// <summary>
        /// Largest number of array entries ParseDefinitions accepts before it throws.
        /// </summary>
        private const int MaxDefinitions = 256;
        /// <summary>
        /// 1 MiB, or 1,048,576 bytes; it is checked only for a file that already exists, before it
        /// is read.
        /// </summary>
        private const long MaxFileBytes = 1024L * 1024;
        /// <summary>
        /// The first character must be a letter, digit or underscore, followed by up to 127 more
        /// that may also be dots or hyphens, so names are 1 to 128 characters long; "chest_hildir1"
        /// matches, while ".x" and "a b" do not.
        /// </summary>
        private static readonly Regex PrefabNamePattern = new Regex(
            "^[A-Za-z0-9_][A-Za-z0-9_.-]{0,127}$", RegexOptions.CultureInvariant);
        private readonly string directory;
        private readonly ManualLogSource logger;
        /// <summary>
        /// Pouches created so far, keyed case-sensitively by prefab name; entries stay across
        /// events, so each clone is built only once.
        /// </summary>
        private readonly Dictionary<string, CustomItem> registered =
            new Dictionary<string, CustomItem>(StringComparer.Ordinal);
        /// <summary>
        /// Resolved open message per prefab name, rewritten on every registration event.
        /// </summary>
        private readonly Dictionary<string, string> openMessages =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Empty until Initialize succeeds, and then replaced as a whole rather than changed in
        /// place.
        /// </summary>
        private IReadOnlyList<PouchDefinition> definitions = new List<PouchDefinition>().AsReadOnly();
        private bool initialized;
        private bool disposed;

        public string DefinitionsPath => Path.Combine(directory, DefinitionsFileName);
        public IReadOnlyList<PouchDefinition> Definitions => definitions;
        public int RegisteredCount => registered.Count;

        public PouchManager(string directory, ManualLogSource logger)
        {
            this.directory = directory ?? throw new ArgumentNullException(nameof(directory));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Calling it again does nothing, and calling it after Dispose throws. If reading or
        /// validation throws, initialized stays false and nothing is subscribed, so a later call
        /// tries again.
        /// </summary>
        public void Initialize()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(PouchManager));
            }

            if (initialized)
            {
                return;
            }

            Directory.CreateDirectory(directory);
            CreateDefaultsIfMissing();
            // Parsing comes before the subscription, so a file that fails validation throws here
            // and the event handler is never attached.
            definitions = ParseDefinitions(File.ReadAllText(DefinitionsPath, Encoding.UTF8));
            PrefabManager.OnPrefabsRegistered += OnPrefabsRegistered;
            initialized = true;
            logger.LogInfo($"Loaded {definitions.Count} pouch definitions from {DefinitionsPath}.");
        }

        /// <summary>
        /// An existing file is only size-checked; a missing one is written with one example entry.
        /// FileMode.CreateNew throws rather than overwrite if the file appears between the Exists
        /// check and the write.
        /// </summary>
        private void CreateDefaultsIfMissing()
        {
            if (File.Exists(DefinitionsPath))
            {
                if (new FileInfo(DefinitionsPath).Length > MaxFileBytes)
                {
                    throw new InvalidDataException("Pouch definitions exceed the 1 MiB size limit.");
                }

                return;
            }

            var example = new[]
            {
                new PouchDefinition
                {
                    PrefabName = "ObviniaRewardPouch",
                    DisplayName = "Obvinia's Reward Pouch",
                    Description = "A sealed pouch containing a collection of rewards.",
                    OpenMessage = "You opened Obvinia's Reward Pouch!",
                    BasePrefabToClone = "chest_hildir1",
                    MaxStackSize = 20,
                    Weight = 0.1f
                }
            };

            using (var stream = new FileStream(
                DefinitionsPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                // The encoding is UTF-8 without a byte-order mark.
                writer.Write(JsonConvert.SerializeObject(example, Formatting.Indented));
            }

            logger.LogInfo($"Created example pouch definitions: {DefinitionsPath}");
        }

        /// <summary>
        /// Throws InvalidDataException at the first bad entry, so one invalid pouch rejects the
        /// whole file. JSON type names are ignored, unknown properties are errors, nesting is
        /// limited to 16 levels, and any content after the array is an error.
        /// </summary>
        internal static IReadOnlyList<PouchDefinition> ParseDefinitions(string json)
        {
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MissingMemberHandling = MissingMemberHandling.Error,
                MaxDepth = 16,
                CheckAdditionalContent = true
            };

            var parsed = JsonConvert.DeserializeObject<List<PouchDefinition>>(json, settings)
                ?? throw new InvalidDataException("Pouch definitions must be a JSON array, not null.");
            if (parsed.Count > MaxDefinitions)
            {
                throw new InvalidDataException($"At most {MaxDefinitions} pouches are supported.");
            }

            // Names are compared ignoring case here, so "Pouch" and "pouch" count as duplicates.
            // Stable hashes must also be distinct, because CreatePouch looks prefabs up in
            // ZNetScene and ObjectDB by that hash.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hashes = new HashSet<int>();
            foreach (var item in parsed)
            {
                if (item == null)
                {
                    throw new InvalidDataException("Pouch definitions cannot contain null entries.");
                }

                if (!IsPrefabName(item.PrefabName) || !IsPrefabName(item.BasePrefabToClone))
                {
                    throw new InvalidDataException(
                        "Prefab names must contain only letters, digits, underscores, dots, or hyphens.");
                }

                if (!names.Add(item.PrefabName) || !hashes.Add(item.PrefabName.GetStableHashCode()))
                {
                    throw new InvalidDataException("Duplicate name or prefab hash: " + item.PrefabName);
                }

                if (string.Equals(item.PrefabName, item.BasePrefabToClone,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        item.PrefabName + ": clone name must differ from its base.");
                }

                // DisplayName must be non-blank and at most 256 characters; Description may be
                // empty but not null, and at most 4096 characters.
                if (string.IsNullOrWhiteSpace(item.DisplayName) || item.DisplayName.Length > 256
                    || item.Description == null || item.Description.Length > 4096)
                {
                    throw new InvalidDataException(
                        item.PrefabName + ": invalid display name or description.");
                }

                // OpenMessage is optional; null or blank falls back to the default text in
                // ResolveOpenMessage.
                if (item.OpenMessage != null && item.OpenMessage.Length > 4096)
                {
                    throw new InvalidDataException(
                        item.PrefabName + ": OpenMessage must be at most 4096 characters.");
                }

                if (item.MaxStackSize < 1 || item.MaxStackSize > 9999)
                {
                    throw new InvalidDataException(
                        item.PrefabName + ": MaxStackSize must be between 1 and 9999.");
                }

                // Zero is allowed; NaN, infinities and negative values are not.
                if (float.IsNaN(item.Weight) || float.IsInfinity(item.Weight) || item.Weight < 0f)
                {
                    throw new InvalidDataException(
                        item.PrefabName + ": Weight must be finite and non-negative.");
                }
            }

            return parsed.AsReadOnly();
        }

        private static bool IsPrefabName(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && PrefabNamePattern.IsMatch(value);
        }

        /// <summary>
        /// Each definition is handled on its own: an exception is logged and the loop goes on to
        /// the next one. A null from CreatePouch is not cached, so that definition is tried again
        /// on the next event.
        /// </summary>
        private void OnPrefabsRegistered()
        {
            foreach (var definition in definitions)
            {
                try
                {
                    if (!registered.TryGetValue(definition.PrefabName, out var pouch))
                    {
                        pouch = CreatePouch(definition);
                        if (pouch == null)
                        {
                            continue;
                        }

                        registered.Add(definition.PrefabName, pouch);
                    }

                    // Refreshed even for cached pouches, before the prefab is registered again.
                    openMessages[definition.PrefabName] = ResolveOpenMessage(definition);
                    PrefabManager.Instance.RegisterToZNetScene(pouch.ItemPrefab);
                    // Unity's bool conversion is false when ObjectDB is missing or destroyed, and
                    // then only the ZNetScene registration happens.
                    if (ObjectDB.instance)
                    {
                        ItemManager.Instance.RegisterItemInObjectDB(pouch.ItemPrefab);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError($"Pouch '{definition.PrefabName}' registration failed: {ex}");
                }
            }

            // The first number can be lower than the second when a base prefab is unusable or
            // creation threw.
            logger.LogInfo($"Pouch registration complete: {registered.Count}/{definitions.Count} definitions created.");
        }

        /// <summary>
        /// Returns null when the base is not a networked item prefab, and throws when the name or
        /// hash is already taken. Otherwise it overwrites the clone's shared data so it becomes a
        /// plain consumable with no food values or status effects.
        /// </summary>
        private CustomItem CreatePouch(PouchDefinition definition)
        {
            int hash = definition.PrefabName.GetStableHashCode();
            // Jotunn's prefabs are checked by name and the game's by hash, each game check running
            // only when that instance exists.
            if (PrefabManager.Instance.GetPrefab(definition.PrefabName)
                || (ZNetScene.instance && ZNetScene.instance.GetPrefab(hash))
                || (ObjectDB.instance && ObjectDB.instance.GetItemPrefab(hash)))
            {
                throw new InvalidDataException(
                    "Prefab name/hash is already in use: " + definition.PrefabName);
            }

            var basePrefab = PrefabManager.Instance.GetPrefab(definition.BasePrefabToClone);
            if (!basePrefab || !basePrefab.GetComponent<ItemDrop>()
                || !basePrefab.GetComponent<ZNetView>())
            {
                logger.LogWarning(
                    $"Cannot create '{definition.PrefabName}': base '{definition.BasePrefabToClone}' " +
                    "must be a networked item prefab.");
                return null;
            }

            var customItem = new CustomItem(definition.PrefabName, definition.BasePrefabToClone);
            // Stays false on every failure path, including exceptions, so the finally block
            // destroys the unused clone.
            bool added = false;
            try
            {
                if (!customItem.ItemPrefab || !customItem.ItemDrop)
                {
                    throw new InvalidDataException("Cloning failed.");
                }

                var item = customItem.ItemDrop.m_itemData;
                var shared = item.m_shared;
                shared.m_name = definition.DisplayName;
                shared.m_description = definition.Description;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_maxStackSize = definition.MaxStackSize;
                shared.m_weight = definition.Weight;
                shared.m_maxQuality = 1;
                shared.m_useDurability = false;
                shared.m_questItem = false;
                shared.m_teleportable = true;
                shared.m_food = 0f;
                shared.m_foodStamina = 0f;
                shared.m_foodEitr = 0f;
                shared.m_foodBurnTime = 0f;
                shared.m_foodRegen = 0f;
                shared.m_consumeStatusEffect = null;
                shared.m_equipStatusEffect = null;
                shared.m_attackStatusEffect = null;
                // Each clone starts as a single level-1 item, and its drop prefab is set to the
                // clone itself rather than the base.
                item.m_stack = 1;
                item.m_quality = 1;
                item.m_dropPrefab = customItem.ItemPrefab;

                added = ItemManager.Instance.AddItem(customItem);
                if (!added)
                {
                    throw new InvalidDataException("Jotunn rejected the custom item.");
                }

                logger.LogInfo(
                    $"Registered pouch '{definition.PrefabName}' cloned from '{definition.BasePrefabToClone}'.");
                return customItem;
            }
            finally
            {
                // Unity's bool check skips destruction when cloning never produced a prefab.
                if (!added && customItem.ItemPrefab)
                {
                    UnityEngine.Object.Destroy(customItem.ItemPrefab);
                }
            }
        }

        /// <summary>
        /// Only pouches that were created successfully count, and matching is case-sensitive.
        /// </summary>
        public bool IsPouch(string prefabName)
        {
            return prefabName != null && registered.ContainsKey(prefabName);
        }

        public bool TryGetPouch(string prefabName, out CustomItem item)
        {
            item = null;
            return prefabName != null && registered.TryGetValue(prefabName, out item);
        }

        /// <summary>
        /// Returns false until a registration event has handled the definition, even if it was
        /// parsed.
        /// </summary>
        public bool TryGetOpenMessage(string prefabName, out string openMessage)
        {
            openMessage = null;
            return prefabName != null && openMessages.TryGetValue(prefabName, out openMessage);
        }

        /// <summary>
        /// For example, OpenMessage "  " with DisplayName "Lucky Pouch" gives "You opened Lucky
        /// Pouch!".
        /// </summary>
        internal static string ResolveOpenMessage(PouchDefinition definition)
        {
            if (!string.IsNullOrWhiteSpace(definition.OpenMessage))
            {
                return definition.OpenMessage;
            }

            return "You opened " + definition.DisplayName + "!";
        }

        /// <summary>
        /// Only removes the event subscription; registered items and their prefabs stay in place.
        /// Unsubscribing only when initialized mirrors Initialize, which subscribes only on
        /// success.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            if (initialized)
            {
                PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;
            }

            disposed = true;
        }
    }
}
