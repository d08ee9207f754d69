/*
 * Loads the plugin, binds the host-controlled loot settings plus a local notification toggle, and
 * connects them to Jotunn's config synchronization, Harmony patches and the pouch and loot-config
 * managers. The last accepted value of each host-controlled entry is kept in serverValues.
 * OnSettingChanged normalizes float edits and, on a connected client that has already received
 * server settings, reverts any local edit to that value. Jotunn patches strip this file's entries
 * from config packets a server receives, and count when a client is applying a server package so
 * those values are not reverted. ZNet Start and OnDestroy patches reset per-session state, and
 * Cleanup undoes what Awake registered.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RenneNex.Managers;
using RenneNex.Models;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;

namespace RenneNex;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
[SynchronizationMode(AdminOnlyStrictness.IfOnServer)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.obvinia.customloottable";
    public const string PluginName = "RenneNex";
    public const string PluginVersion = "0.0.3";
    public const string ConfigFileName = "RenneNex.cfg";

    public static Plugin Instance { get; private set; }
    public ConfigFile ServerConfig { get; private set; }
    public ConfigEntry<float> DropChanceMultiplierPerStar { get; private set; }
    public ConfigEntry<float> DropAmountMultiplierPerStar { get; private set; }
    public ConfigEntry<DistributionMode> DefaultDistributionMode { get; private set; }
    public ConfigEntry<float> MaxParticipantDistance { get; private set; }
    public ConfigEntry<bool> DropOnGroundIfInventoryFull { get; private set; }
    public ConfigEntry<bool> ShowLootNotification { get; private set; }
    public PouchManager Pouches { get; private set; }
    public LootConfigManager LootConfig { get; private set; }

    private Harmony harmony;
    private readonly List<ConfigurationManagerAttributes> configAttributes = new List<ConfigurationManagerAttributes>();
    private readonly Dictionary<ConfigEntryBase, object> serverValues = new Dictionary<ConfigEntryBase, object>();
    private int receivingServerConfig;
    private bool receivedServerConfig;
    private bool revertingClientEdit;

    private void Awake()
    {
        // Set before any other work so patches and managers created below can reach the plugin;
        // Cleanup clears it only if it still points at this instance.
        Instance = this;
        try
        {
            string configPath = System.IO.Path.Combine(Paths.ConfigPath, ConfigFileName);
            // Saving on set is off while binding, so the file is written once by the explicit Save
            // after every entry exists; it is then turned back on so later edits persist
            // immediately.
            ServerConfig = new ConfigFile(configPath, false, Info.Metadata)
            {
                SaveOnConfigSet = false
            };
            BindSettings();
            // Attached only after binding, so the normalizing writes made inside BindNumericFloat
            // do not pass through OnSettingChanged.
            ServerConfig.SettingChanged += OnSettingChanged;
            ServerConfig.Save();
            ServerConfig.SaveOnConfigSet = true;
            // Registering the file with Jotunn makes these entries part of the configuration the
            // server sends to clients.
            SynchronizationManager.Instance.RegisterCustomConfig(ServerConfig);
            harmony = new Harmony(PluginGuid);
            harmony.PatchAll(typeof(RejectRemoteSettingsPatch));
            harmony.PatchAll(typeof(ReceiveServerSettingsPatch));
            harmony.PatchAll(typeof(SessionEndedPatch));
            harmony.PatchAll(typeof(SessionStartedPatch));
            harmony.PatchAll(typeof(RenneNex.Patches.PlayerConsumePatch));
            harmony.PatchAll(typeof(RenneNex.Trackers.DamageTracker.ApplyDamagePatch));
            harmony.PatchAll(typeof(RenneNex.Patches.CharacterDropPatch));
            harmony.PatchAll(typeof(RenneNex.Patches.CharacterDropPatch.DestroyedZdoPatch));
            harmony.PatchAll(typeof(RenneNex.Patches.CharacterDropPatch.VanillaDropPatch));
            SynchronizationManager.OnConfigurationSynchronized += OnConfigurationSynchronized;
            // Pouch and loot data live in a folder named after the plugin, beside the .cfg file.
            string configDirectory = System.IO.Path.Combine(Paths.ConfigPath, PluginName);
            Pouches = new PouchManager(configDirectory, Logger);
            Pouches.Initialize();
            LootConfig = new LootConfigManager(configDirectory, Logger);
            LootConfig.Initialize();
            // Network setup for both patch classes runs last, after the managers it may rely on
            // exist.
            RenneNex.Patches.CharacterDropPatch.InitializeNetwork();
            RenneNex.Patches.PlayerConsumePatch.InitializeNetwork();
            Logger.LogInfo("RenneNex " + PluginVersion + " initialized. Config: " + ServerConfig.ConfigFilePath);
        }
        catch (Exception exception)
        {
            // Cleanup tolerates a partly finished Awake, and the exception is rethrown so the load
            // still fails.
            Logger.LogError("Initialization failed: " + exception);
            Cleanup();
            throw;
        }
    }

    /// <summary>
    /// The five host-controlled entries go through Bind, which marks them admin-only and records
    /// them in serverValues; ShowLootNotification is bound separately and never recorded there, so
    /// OnSettingChanged ignores it.
    /// </summary>
    private void BindSettings()
    {
        // Under the formula in the description, the default 0.5 on a 2-star creature gives 1 + 2 ×
        // 0.5 = 2 times the base chance.
        DropChanceMultiplierPerStar = BindNumericFloat("Star Scaling", "DropChanceMultiplierPerStar", 0.5f,
            "Bonus chance per star: BaseChance * (1 + Stars * Value).");
        DropAmountMultiplierPerStar = BindNumericFloat("Star Scaling", "DropAmountMultiplierPerStar", 1f,
            "Bonus quantity per star: BaseAmount * (1 + Stars * Value).");
        DefaultDistributionMode = Bind("Distribution", "DefaultDistributionMode", DistributionMode.LastHit,
            "Default recipients: LastHit, MostDamage, or EveryPlayer.",
            new AcceptableDistributionMode());
        MaxParticipantDistance = BindNumericFloat("Distribution", "MaxParticipantDistance", 60f,
            "Maximum participant distance in metres.");
        DropOnGroundIfInventoryFull = Bind("Distribution", "DropOnGroundIfInventoryFull", true,
            "Drop excess configured loot at the recipient's feet when inventory is full.");
        ShowLootNotification = BindLootNotification(ServerConfig);
    }

    /// <summary>
    /// Static and given the ConfigFile, so it can bind to any file; the attributes object is not
    /// added to configAttributes, so Update never makes this entry read-only.
    /// </summary>
    internal static ConfigEntry<bool> BindLootNotification(ConfigFile config)
    {
        return config.Bind("UI / Notification", "ShowLootNotification", true,
            new ConfigDescription(
                "Show top-left HUD messages for rewards deposited into inventory. Disabling also hides deposited amounts in pouch summaries; opening messages and overflow warnings remain. Client-side preference; editable locally and never synchronized.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = false, ReadOnly = false, HideDefaultButton = false }));
    }

    private ConfigEntry<float> BindNumericFloat(string section, string key, float value, string description)
    {
        // Bind has already stored the raw loaded value in serverValues; after normalizing, the
        // indexer assignment replaces that snapshot rather than adding a second key.
        ConfigEntry<float> entry = Bind(section, key, value,
            description + " Must be finite and non-negative; invalid values become 0.");
        entry.Value = NormalizeNumericValue(entry.Value);
        serverValues[entry] = entry.Value;
        return entry;
    }

    internal static float NormalizeNumericValue(float value)
    {
        // NaN, either infinity and negatives become 0; everything else passes through, e.g. -1.5
        // gives 0 and 2.5 stays 2.5.
        return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 0f : value;
    }

    private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase acceptable = null)
    {
        // Each entry gets its own attributes object, collected so Update can toggle ReadOnly on
        // all host-controlled entries at once.
        var attributes = new ConfigurationManagerAttributes { IsAdminOnly = true };
        configAttributes.Add(attributes);
        ConfigEntry<T> entry = ServerConfig.Bind(section, key, value,
            new ConfigDescription(description + " Server/host controlled.", acceptable, attributes));
        // Add throws on a duplicate key, so binding the same entry twice through this method
        // fails.
        serverValues.Add(entry, entry.BoxedValue);
        return entry;
    }

    private void Update()
    {
        // Runs every frame: ticks both patch classes, then locks the host-controlled entries.
        RenneNex.Patches.CharacterDropPatch.Update();
        RenneNex.Patches.PlayerConsumePatch.Update();
        // Read-only only while a network session exists and this instance is not the server; with
        // no ZNet, as in the main menu, the entries stay editable.
        bool readOnly = ZNet.instance && !ZNet.instance.IsServer();
        foreach (var attributes in configAttributes)
        {
            attributes.ReadOnly = readOnly;
            attributes.HideDefaultButton = readOnly;
        }
    }

    private void OnSettingChanged(object sender, SettingChangedEventArgs args)
    {
        // The writes below raise SettingChanged again; this flag stops the revert from being
        // processed as a new edit.
        if (revertingClientEdit)
            return;
        ConfigEntryBase entry = args.ChangedSetting;
        // Only entries recorded by Bind are guarded; the notification toggle and unknown entries
        // pass untouched.
        if (!serverValues.ContainsKey(entry))
            return;
        // A local edit is undone only on a connected client that has already received server
        // settings and is not inside ApplyConfigZPackage. Before the first sync, and on the server
        // or host, edits are accepted.
        if (ZNet.instance && !ZNet.instance.IsServer() && receivedServerConfig && receivingServerConfig == 0)
        {
            revertingClientEdit = true;
            try
            {
                entry.BoxedValue = serverValues[entry];
            }
            finally
            {
                revertingClientEdit = false;
            }
            return;
        }
        if (entry.SettingType == typeof(float))
        {
            float value = (float)entry.BoxedValue;
            float normalized = NormalizeNumericValue(value);
            // Writing the normalized value raises SettingChanged again, and that nested call sees
            // a valid value and stores it, so this call must stop here. Example: -3 is written
            // back as 0, and the nested call records 0.
            if (!value.Equals(normalized))
            {
                entry.BoxedValue = normalized;
                return;
            }
        }
        // The accepted value becomes the one later client edits are reverted to.
        serverValues[entry] = entry.BoxedValue;
    }

    private void OnConfigurationSynchronized(object sender, ConfigurationSynchronizationEventArgs args)
    {
        // Synchronization events for other plugins are ignored.
        if (!args.UpdatedPluginGUIDs.Contains(PluginGuid))
            return;
        // True only on a client; on the server, or with no ZNet, it stays false so local edits
        // remain allowed.
        receivedServerConfig = ZNet.instance && !ZNet.instance.IsServer();
        // The snapshot is refreshed from the values just applied, so later reverts restore the
        // server's settings.
        foreach (ConfigDefinition definition in ServerConfig.Keys)
        {
            ConfigEntryBase entry = ServerConfig[definition];
            if (serverValues.ContainsKey(entry))
                serverValues[entry] = entry.BoxedValue;
        }
        Logger.LogInfo(args.InitialSynchronization ? "Received initial server settings." : "Server settings synchronized.");
    }

    private void OnDestroy()
    {
        Cleanup();
    }

    /// <summary>
    /// Every step copes with a partial Awake: removing an unattached handler does nothing, and
    /// ServerConfig, the managers and harmony are null-checked.
    /// </summary>
    private void Cleanup()
    {
        SynchronizationManager.OnConfigurationSynchronized -= OnConfigurationSynchronized;
        if (ServerConfig != null)
            ServerConfig.SettingChanged -= OnSettingChanged;
        Pouches?.Dispose();
        LootConfig?.Dispose();
        RenneNex.Patches.CharacterDropPatch.Shutdown();
        RenneNex.Patches.PlayerConsumePatch.Shutdown();
        harmony?.UnpatchSelf();
        // A different instance that has since taken Instance is left in place.
        if (Instance == this)
            Instance = null;
    }

    internal void LogLootError(string message, Exception exception)
    {
        Logger.LogError(message + ": " + exception);
    }

    internal void LogPouchSummary(string message)
    {
        Logger.LogInfo(message);
    }

    [HarmonyPatch]
    private static class RejectRemoteSettingsPatch
    {
        /// <summary>
        /// The private Jotunn handler is found by name and signature; if it is not found, patching
        /// throws instead of silently doing nothing.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(SynchronizationManager), "ConfigRPC_OnServerReceive",
                new[] { typeof(long), typeof(ZPackage) })
                ?? throw new System.MissingMethodException("Jotunn ConfigRPC_OnServerReceive API changed.");
        }

        /// <summary>
        /// Acts only on the server. The received package is replaced by a copy without this file's
        /// entries, so settings sent by a client for RenneNex.cfg are dropped while other mods'
        /// entries are still applied.
        /// </summary>
        private static bool Prefix(ref ZPackage package, ref System.Collections.IEnumerator __result)
        {
            if (Instance == null || !ZNet.instance || !ZNet.instance.IsServer())
                return true;
            try
            {
                package = ServerConfigPacketFilter.RemoveModEntries(package, ConfigFileName);
                return true;
            }
            catch (Exception exception)
            {
                Instance.Logger.LogWarning("Rejected invalid config packet: " + exception.Message);
                // If the package cannot be parsed, the original handler is skipped and an empty
                // enumerator is returned, so it yields nothing.
                __result = Empty();
                return false;
            }
        }

        private static System.Collections.IEnumerator Empty()
        {
            yield break;
        }
    }

    [HarmonyPatch]
    private static class ReceiveServerSettingsPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(SynchronizationManager), "ApplyConfigZPackage",
                new[] { typeof(ZPackage), typeof(bool).MakeByRefType(), typeof(HashSet<string>).MakeByRefType() })
                ?? throw new System.MissingMethodException("Jotunn ApplyConfigZPackage API changed.");
        }

        /// <summary>
        /// On a client, the counter goes up while Jotunn applies a server package, so
        /// OnSettingChanged stores those values instead of reverting them.
        /// </summary>
        private static void Prefix(out bool __state)
        {
            __state = Instance != null && ZNet.instance && !ZNet.instance.IsServer();
            if (__state)
                Instance.receivingServerConfig++;
        }

        /// <summary>
        /// The finalizer runs even if ApplyConfigZPackage throws, so the counter always comes back
        /// down; returning __exception rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state && Instance != null)
                Instance.receivingServerConfig--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    private static class SessionEndedPatch
    {
        /// <summary>
        /// Runs before other prefixes on ZNet.OnDestroy, so session state is reset before teardown
        /// continues.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            if (Instance != null)
            {
                // Cleared so the next session accepts local edits until it receives its own server
                // settings.
                Instance.receivedServerConfig = false;
                Instance.LootConfig?.EndSession();
                RenneNex.Patches.CharacterDropPatch.Clear();
                RenneNex.Patches.PlayerConsumePatch.Clear();
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Start")]
    private static class SessionStartedPatch
    {
        private static void Prefix(ZNet __instance)
        {
            // Cleared again before ZNet.Start runs, and the loot config is told whether this
            // session is the server.
            RenneNex.Patches.CharacterDropPatch.Clear();
            RenneNex.Patches.PlayerConsumePatch.Clear();
            Plugin.Instance?.LootConfig?.BeginSession(__instance.IsServer());
        }
    }

    /// <summary>
    /// Rejects enum numbers with no defined name, such as a hand-edited 99, and Clamp turns any
    /// invalid value into LastHit.
    /// </summary>
    private sealed class AcceptableDistributionMode : AcceptableValueBase
    {
        public AcceptableDistributionMode() : base(typeof(DistributionMode)) { }

        public override bool IsValid(object value)
        {
            return value is DistributionMode mode && Enum.IsDefined(typeof(DistributionMode), mode);
        }

        public override object Clamp(object value)
        {
            return IsValid(value) ? value : DistributionMode.LastHit;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: LastHit, MostDamage, EveryPlayer";
        }
    }
}
