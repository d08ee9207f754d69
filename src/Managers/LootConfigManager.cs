/*
 * Loads, validates and shares the loot tables: two JSON files in a directory are bounded in size,
 * parsed strictly into a LootConfigurationDto and serialized once into a payload string.
 * Initialize writes default files when they are missing, loads them, and registers an RPC whose
 * initial-synchronization package carries that payload to each connecting peer. Sessions switch
 * the visible snapshot: a server reloads its own files, while a client clears it and waits for
 * ReceiveServerSnapshot to install the server's copy, and EndSession falls back to the local
 * files. Any validation failure leaves the snapshot null instead of partially loaded.
 */
using RenneNex.Models;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace RenneNex.Managers
{
    public sealed class LootConfigManager : IDisposable
    {
        /// <summary>
        /// These names are joined to the directory by LoadDirectory, EnsureDefaultFiles and the
        /// path properties, so renaming one changes the file all three use.
        /// </summary>
        public const string MonsterDropsFileName = "RenneNex_MonsterDrops.json";
        public const string PouchLootFileName = "RenneNex_PouchLoot.json";
        /// <summary>
        /// Cap of 1 MiB (1048576 bytes) per JSON file, checked on the file length before reading
        /// and again on the UTF-8 byte count of the text.
        /// </summary>
        private const int MaxJsonBytes = 1048576;
        /// <summary>
        /// The synchronized snapshot carries both tables in one string, so its cap is three file
        /// caps, 3145728 bytes.
        /// </summary>
        private const int MaxSyncBytes = 3 * MaxJsonBytes;
        /// <summary>
        /// Exceeding either table limit rejects the whole load rather than truncating it.
        /// </summary>
        private const int MaxTables = 4096;
        private const int MaxEntriesPerTable = 256;
        /// <summary>
        /// A prefab name starts with a letter, digit or underscore and continues with up to 127 of
        /// those or dot and hyphen, so it is at most 128 characters: 'Resin' passes, while '.Resin'
        /// or a name with a space fails.
        /// </summary>
        private static readonly Regex PrefabPattern = new Regex("^[A-Za-z0-9_][A-Za-z0-9_.-]{0,127}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Guards current, local, payload and the two session flags; every read or write of those
        /// fields takes this lock.
        /// </summary>
        private readonly object gate = new object();
        private readonly string directory;
        private readonly ManualLogSource logger;
        /// <summary>
        /// The snapshot callers see; null when loading failed, before the server's copy arrives on
        /// a client, or after disposal.
        /// </summary>
        private LootConfigurationDto current;
        /// <summary>
        /// Last good snapshot from this machine's files, restored by EndSession.
        /// </summary>
        private LootConfigurationDto local;
        /// <summary>
        /// Serialized form of local, produced when the files load and handed unchanged to each
        /// connecting peer.
        /// </summary>
        private string payload;
        private bool initialized;
        private bool disposed;
        /// <summary>
        /// sessionActive is true between BeginSession and EndSession; remoteSession marks a client
        /// session whose snapshot must come from the server.
        /// </summary>
        private bool sessionActive;
        private bool remoteSession;
        private CustomRPC syncRpc;

        /// <summary>
        /// Written only when the monster file is absent; each key is a prefab name mapping to its
        /// Drops plus optional DistributionMode and KeepVanillaDropsOnGround, the shape ParseTables
        /// validates.
        /// </summary>
        public const string DefaultMonsterDropsJson = "{\n"
        + "  \"Greydwarf\": {\n    \"Drops\": [\n      { \"ItemPrefab\": \"Resin\", \"Chance\": 1.0, \"MinAmount\": 1, \"MaxAmount\": 2 },\n      { \"ItemPrefab\": \"ObviniaRewardPouch\", \"Chance\": 0.1, \"MinAmount\": 1, \"MaxAmount\": 1 }\n    ],\n    \"KeepVanillaDropsOnGround\": true\n  },\n"
        + "  \"Troll\": {\n    \"Drops\": [\n      { \"ItemPrefab\": \"Coins\", \"Chance\": 1.0, \"MinAmount\": 20, \"MaxAmount\": 40 },\n      { \"ItemPrefab\": \"ObviniaRewardPouch\", \"Chance\": 0.5, \"MinAmount\": 1, \"MaxAmount\": 2 }\n    ],\n    \"DistributionMode\": \"MostDamage\",\n    \"KeepVanillaDropsOnGround\": false\n  },\n"
        + "  \"Eikthyr\": {\n    \"Drops\": [\n      { \"ItemPrefab\": \"HardAntler\", \"Chance\": 1.0, \"MinAmount\": 1, \"MaxAmount\": 3 },\n      { \"ItemPrefab\": \"ObviniaRewardPouch\", \"Chance\": 1.0, \"MinAmount\": 1, \"MaxAmount\": 1 }\n    ],\n    \"DistributionMode\": \"EveryPlayer\",\n    \"KeepVanillaDropsOnGround\": true\n  }\n"
        + "}";

        /// <summary>
        /// Each pouch key maps straight to an entry array, without the wrapper object that monster
        /// tables use.
        /// </summary>
        public const string DefaultPouchLootJson = "{\n"
        + "  \"ObviniaRewardPouch\": [\n    { \"ItemPrefab\": \"Coins\", \"Chance\": 1.0, \"MinAmount\": 10, \"MaxAmount\": 30 },\n    { \"ItemPrefab\": \"Amber\", \"Chance\": 0.25, \"MinAmount\": 1, \"MaxAmount\": 2 },\n    { \"ItemPrefab\": \"Ruby\", \"Chance\": 0.05, \"MinAmount\": 1, \"MaxAmount\": 1 }\n  ]\n"
        + "}";

        public LootConfigManager(string directory, ManualLogSource logger)
        {
            this.directory = directory ?? throw new ArgumentNullException(nameof(directory));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public string MonsterDropsPath { get { return Path.Combine(directory, MonsterDropsFileName); } }
        public string PouchLootPath { get { return Path.Combine(directory, PouchLootFileName); } }
        public bool IsReady { get { lock (gate) return current != null; } }
        /// <summary>
        /// True only on a client once a server snapshot has been installed.
        /// </summary>
        public bool IsServerSynchronized { get { lock (gate) return remoteSession && current != null; } }
        /// <summary>
        /// Throws instead of returning null, so code that may run before loading or during a
        /// client's wait should use TryGetSnapshot.
        /// </summary>
        public LootConfigurationDto Snapshot { get { lock (gate) return current ?? throw new InvalidOperationException("Loot configuration is not ready."); } }
        public bool TryGetSnapshot(out LootConfigurationDto snapshot) { lock (gate) { snapshot = current; return snapshot != null; } }

        /// <summary>
        /// Runs once: a repeat call returns early and a call after Dispose throws. Defaults are
        /// written before loading so a first run finds valid JSON, and the RPC is created before
        /// the initial-synchronization registration that takes it.
        /// </summary>
        public void Initialize()
        {
            if (disposed) throw new ObjectDisposedException(nameof(LootConfigManager));
            if (initialized) return;
            EnsureDefaultFiles(directory);
            LoadLocalFiles();
            // Uploads arriving at the server go to RejectClientUpload; on a client, the server's
            // data is handled by ReceiveServerSnapshot.
            syncRpc = NetworkManager.Instance.AddRPC("LootConfigurationV1", RejectClientUpload, ReceiveServerSnapshot);
            SynchronizationManager.Instance.AddInitialSynchronization(syncRpc, CreateInitialPackage);
            initialized = true;
        }

        internal void BeginSession(bool isServer)
        {
            // Clearing current means a client exposes no tables until the server snapshot arrives,
            // rather than falling back to its own files.
            lock (gate) { sessionActive = true; remoteSession = !isServer; current = null; }
            // A server rereads its files at each session start, so edits made between sessions
            // take effect and the payload sent to peers matches them.
            if (isServer) LoadLocalFiles();
        }

        /// <summary>
        /// Falls back to the local files, which is null if the last local load failed.
        /// </summary>
        internal void EndSession() { lock (gate) { sessionActive = false; remoteSession = false; current = local; } }

        private void LoadLocalFiles()
        {
            try
            {
                // Loading and serializing happen outside the lock, then all three fields are
                // published together so readers never see a snapshot without its matching payload.
                LootConfigurationDto snapshot = LoadDirectory(directory);
                string package = SerializeSnapshot(snapshot);
                lock (gate) { local = snapshot; current = snapshot; payload = package; }
                logger.LogInfo($"Loaded loot tables: {snapshot.MonsterDrops.Count} monsters, {snapshot.PouchLoot.Count} pouches.");
            }
            catch (Exception ex)
            {
                logger.LogError($"Loot JSON loading failed; loot data is unavailable. Existing files were preserved. {ex}");
                // On failure all three are cleared and the files on disk are left untouched;
                // CreateInitialPackage then disconnects each connecting peer.
                lock (gate) { current = null; local = null; payload = null; }
            }
        }

        private ZPackage CreateInitialPackage(ZNetPeer peer)
        {
            // Builds the data sent to a peer on connect; on anything other than a live server it
            // returns an empty package.
            if (disposed || !ZNet.instance || !ZNet.instance.IsServer()) return new ZPackage();
            string data; 
            lock (gate) data = payload;
            // With no valid server configuration the peer is disconnected, since there are no
            // tables to send it.
            if (data == null) { logger.LogError("Refusing client connection: server loot configuration is invalid."); ZNet.instance.Disconnect(peer); return new ZPackage(); }
            // The position is rewound to 0 so the package is read from the start of the written
            // string.
            ZPackage package = new ZPackage(); package.Write(data); package.SetPos(0); return package;
        }

        private IEnumerator RejectClientUpload(long sender, ZPackage package)
        {
            // Clients never supply configuration; the upload is only logged and discarded.
            logger.LogWarning($"Ignored client loot configuration upload from peer {sender}."); yield break;
        }

        private IEnumerator ReceiveServerSnapshot(long sender, ZPackage package)
        {
            // Runs only on a client and only for data from the server peer's id; anything else is
            // dropped without a reply.
            if (disposed || !ZNet.instance || ZNet.instance.IsServer() || !IsAuthorizedSender(sender, ZNet.instance.GetServerPeer()?.m_uid ?? 0)) yield break;
            try
            {
                LootConfigurationDto snapshot = ReadSyncPackage(package);
                // If the session ended or this machine is not in a client session when the package
                // is handled, the snapshot is discarded.
                lock (gate) { if (!sessionActive || !remoteSession) yield break; current = snapshot; }
                logger.LogInfo($"Received server loot tables: {snapshot.MonsterDrops.Count} monsters, {snapshot.PouchLoot.Count} pouches.");
            }
            catch (Exception ex)
            {
                // Any parse or validation error clears the snapshot and disconnects from the
                // sender, which was already checked to be the server.
                logger.LogError($"Invalid server loot configuration; disconnecting. {ex}");
                lock (gate) current = null;
                ZNetPeer peer = ZNet.instance.GetPeer(sender); if (peer != null) ZNet.instance.Disconnect(peer);
            }
        }

        internal static bool IsAuthorizedSender(long sender, long server)
        {
            // A server id of 0 means no server peer is known, so nothing is accepted; otherwise
            // the ids must match exactly, for example 42 against 42.
            return server != 0 && sender == server;
        }

        internal static LootConfigurationDto ReadSyncPackage(ZPackage package)
        {
            // The whole package must be non-empty and at most 3145728 bytes before any string is
            // read from it.
            if (package == null || package.Size() <= 0 || package.Size() > MaxSyncBytes) throw new InvalidDataException("Invalid loot synchronization package size.");
            // Reading from a copy of the bytes starts at position 0 wherever the incoming
            // package's cursor stands.
            ZPackage reader = new ZPackage(package.GetArray());
            string json = reader.ReadString();
            // The package must hold exactly one string and nothing after it.
            if (reader.GetPos() != reader.Size()) throw new InvalidDataException("Trailing loot synchronization data.");
            return ParseSnapshot(json);
        }

        public static void EnsureDefaultFiles(string directory)
        {
            // Creates the directory when absent; existing files are never overwritten.
            Directory.CreateDirectory(directory);
            CreateIfMissing(Path.Combine(directory, MonsterDropsFileName), DefaultMonsterDropsJson);
            CreateIfMissing(Path.Combine(directory, PouchLootFileName), DefaultPouchLootJson);
        }

        private static void CreateIfMissing(string path, string json)
        {
            // Quick exit when present; CreateNew below still fails if the file appears between
            // this check and the open.
            if (File.Exists(path)) return;
            FileStream stream;
            try
            {
                stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            }
            catch (IOException) when (File.Exists(path)) { return; }
            using (stream)
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(json);
        }

        /// <summary>
        /// Both files must load and validate; an exception from either aborts the whole load.
        /// </summary>
        public static LootConfigurationDto LoadDirectory(string directory)
        {
            string monster = ReadBoundedFile(Path.Combine(directory, MonsterDropsFileName));
            string pouch = ReadBoundedFile(Path.Combine(directory, PouchLootFileName));
            return ParseTables(monster, pouch);
        }

        private static string ReadBoundedFile(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Length is checked before reading so an oversized file is never pulled into
                // memory.
                if (stream.Length > MaxJsonBytes) throw new InvalidDataException(path + ": file exceeds 1 MiB.");
                // The decoder throws on invalid UTF-8 instead of substituting characters, and a
                // byte order mark, if present, selects the encoding.
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
            }
        }

        public static LootConfigurationDto ParseTables(string monsterJson, string pouchJson)
        {
            return ParseTables(ParseObject(monsterJson, MaxJsonBytes), ParseObject(pouchJson, MaxJsonBytes));
        }

        /// <summary>
        /// Every rule is checked on the raw JSON tokens first so errors name the offending table;
        /// only then does the serializer map them into DTOs, rejecting unknown properties and
        /// integer enum values.
        /// </summary>
        private static LootConfigurationDto ParseTables(JObject monstersRoot, JObject pouchesRoot)
        {
            ValidateKeys(monstersRoot, "MonsterDrops");
            ValidateKeys(pouchesRoot, "PouchLoot");
            foreach (JProperty item in monstersRoot.Properties())
            {
                JObject table = item.Value as JObject;
                if (table == null) throw new InvalidDataException(item.Name + ": expected an object.");
                ValidateEntries(table["Drops"], item.Name);
                JToken mode = table["DistributionMode"];
                // The mode must be a string exactly matching an enum member name,
                // case-sensitively; a number such as 1 is rejected here.
                if (mode != null && (mode.Type != JTokenType.String || !Enum.GetNames(typeof(DistributionMode)).Contains((string)mode))) throw new InvalidDataException(item.Name + ": invalid DistributionMode.");
                JToken keep = table["KeepVanillaDropsOnGround"];
                // An absent flag is allowed; a present one must be a JSON boolean, so "true" as a
                // string fails.
                if (keep != null && keep.Type != JTokenType.Boolean) throw new InvalidDataException(item.Name + ": KeepVanillaDropsOnGround must be a boolean.");
            }
            // Pouch values are the entry array itself, with no wrapper object.
            foreach (JProperty item in pouchesRoot.Properties()) ValidateEntries(item.Value, item.Name);
            JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MissingMemberHandling = MissingMemberHandling.Error,
                Converters = { new StringEnumConverter { AllowIntegerValues = false } }
            });
            var monsters = monstersRoot.ToObject<Dictionary<string, MonsterDropTableDto>>(serializer);
            var pouches = pouchesRoot.ToObject<Dictionary<string, List<LootEntryDto>>>(serializer);
            return new LootConfigurationDto(monsters, pouches);
        }

        private static JObject ParseObject(string json, int limit)
        {
            // The limit counts UTF-8 bytes, not characters, so multi-byte text reaches it sooner.
            if (json == null || Encoding.UTF8.GetByteCount(json) > limit) throw new InvalidDataException("Loot JSON exceeds its size limit.");
            using (StringReader stringReader = new StringReader(json))
            using (JsonTextReader reader = new JsonTextReader(stringReader) { MaxDepth = 16, DateParseHandling = DateParseHandling.None })
            {
                // A property repeated within one object is an error instead of the later value
                // winning.
                JObject root = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // After the root object the reader must be at end of input, so '{}{}' fails.
                if (reader.Read()) throw new InvalidDataException("Trailing JSON content.");
                return root;
            }
        }

        /// <summary>
        /// Rejects more than 4096 tables, names not matching PrefabPattern, names equal ignoring
        /// case such as 'Troll' and 'troll', and distinct names whose GetStableHashCode values
        /// coincide.
        /// </summary>
        private static void ValidateKeys(JObject root, string context)
        {
            if (root.Count > MaxTables) throw new InvalidDataException(context + ": too many tables.");
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<int> hashes = new HashSet<int>();
            foreach (JProperty property in root.Properties())
                if (!ValidPrefab(property.Name) || !names.Add(property.Name) || !hashes.Add(property.Name.GetStableHashCode())) throw new InvalidDataException(context + ": invalid, duplicate or colliding prefab name '" + property.Name + "'.");
        }

        private static bool ValidPrefab(string name) { return name != null && PrefabPattern.IsMatch(name); }

        private static void ValidateEntries(JToken token, string context)
        {
            JArray array = token as JArray;
            // A missing Drops property or a non-array yields null here and fails, as does an array
            // of over 256 entries; an empty array is accepted.
            if (array == null || array.Count > MaxEntriesPerTable) throw new InvalidDataException(string.Format("{0}: expected an array with at most {1} drops.", context, MaxEntriesPerTable));
            foreach (JToken entryToken in array)
            {
                JObject entry = entryToken as JObject;
                if (entry == null) throw new InvalidDataException(context + ": null or invalid drop entry.");
                JToken item = entry["ItemPrefab"];
                if (item == null || item.Type != JTokenType.String || !ValidPrefab((string)item)) throw new InvalidDataException(context + ": invalid ItemPrefab.");
                JToken chanceToken = entry["Chance"];
                // Integer chances such as 1 are accepted alongside floats; strings such as "0.5"
                // are not.
                if (chanceToken == null || chanceToken.Type != JTokenType.Float && chanceToken.Type != JTokenType.Integer) throw new InvalidDataException(context + ": Chance must be numeric.");
                double chance = (double)chanceToken;
                // Chance is an inclusive probability: 0 and 1 pass, while 1.5 or -0.1 fail.
                if (double.IsNaN(chance) || double.IsInfinity(chance) || chance < 0 || chance > 1) throw new InvalidDataException(context + ": Chance must be in [0, 1].");
                JToken minToken = entry["MinAmount"], maxToken = entry["MaxAmount"];
                if (minToken == null || maxToken == null || minToken.Type != JTokenType.Integer || maxToken.Type != JTokenType.Integer) throw new InvalidDataException(context + ": amounts must be integers.");
                // Amounts are read as long so values beyond Int32 range are caught rather than
                // overflowing.
                long min = (long)minToken, max = (long)maxToken;
                // MinAmount 1 with MaxAmount 2 passes, while 0 to 2 or 3 to 2 fail.
                if (min < 1 || max < min || max > int.MaxValue) throw new InvalidDataException(context + ": require 1 <= MinAmount <= MaxAmount <= Int32.MaxValue.");
            }
        }

        public static string SerializeSnapshot(LootConfigurationDto snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // The DTO's opt-in properties produce the three-member object ParseSnapshot expects.
            string json = JsonConvert.SerializeObject(snapshot, Formatting.None);
            // Keeps the string 16 bytes under the package cap, at most 3145712 bytes, leaving room
            // for the bytes the package adds around it.
            if (Encoding.UTF8.GetByteCount(json) > MaxSyncBytes - 16) throw new InvalidDataException("Loot snapshot is too large.");
            return json;
        }

        public static LootConfigurationDto ParseSnapshot(string json)
        {
            JObject root = ParseObject(json, MaxSyncBytes - 16);
            // Exactly the three members SerializeSnapshot emits must be present, with
            // SchemaVersion an integer equal to CurrentSchemaVersion; an extra member or version 2
            // fails before the tables are checked by the same rules as local files.
            if (root.Count != 3 || root["SchemaVersion"]?.Type != JTokenType.Integer || (int)root["SchemaVersion"] != LootConfigurationDto.CurrentSchemaVersion || !(root["MonsterDrops"] is JObject monsters) || !(root["PouchLoot"] is JObject pouches)) throw new InvalidDataException("Invalid or unsupported loot snapshot schema.");
            return ParseTables(monsters, pouches);
        }

        /// <summary>
        /// Callbacks that run afterwards see disposed and return without touching the cleared
        /// state.
        /// </summary>
        public void Dispose() { disposed = true; lock (gate) { current = null; local = null; payload = null; } }
    }
}
