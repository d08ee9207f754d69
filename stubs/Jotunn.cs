// Stand-in for the Jotunn library (a small working replacement): RPCs over the game stand-in's
// peers, settings synchronization from server to joining clients, and custom item prefabs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod = 1
    }

    public enum VersionStrictness
    {
        Patch = 3
    }

    public enum AdminOnlyStrictness
    {
        IfOnServer = 0
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness)
        {
            Strictness = strictness;
        }

        public AdminOnlyStrictness Strictness { get; }
    }

    /// <summary>
    /// A setting's tags for the configuration manager; IsAdminOnly settings are synchronized from
    /// the server.
    /// </summary>
    public sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public bool? ReadOnly;
        public bool? HideDefaultButton;
    }

    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization, HashSet<string> updatedPluginGUIDs)
        {
            InitialSynchronization = initialSynchronization;
            UpdatedPluginGUIDs = updatedPluginGUIDs;
        }

        public bool InitialSynchronization { get; }
        public HashSet<string> UpdatedPluginGUIDs { get; }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomRPC
    {
        private readonly Func<long, ZPackage, IEnumerator> serverReceive;
        private readonly Func<long, ZPackage, IEnumerator> clientReceive;

        internal CustomRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            Name = name;
            this.serverReceive = serverReceive;
            this.clientReceive = clientReceive;
        }

        public string Name { get; }

        /// <summary>
        /// To this process it is handled here; to a connected peer it is kept on that peer.
        /// </summary>
        public void SendPackage(long target, ZPackage package)
        {
            var copy = new ZPackage(package.GetArray());
            if (target == ZNet.GetUID())
                Receive(target, copy);
            else if (ZNet.instance)
                ZNet.instance.GetPeer(target)?.m_sent.Add((Name, copy));
        }

        /// <summary>
        /// Runs the handler of this side, the server's on a server, as a coroutine.
        /// </summary>
        internal void Receive(long sender, ZPackage package)
        {
            ZNet.instance.StartCoroutine((ZNet.instance.IsServer() ? serverReceive : clientReceive)(sender, package));
        }
    }

    public sealed class CustomItem
    {
        /// <summary>
        /// Clones the base prefab under the new name.
        /// </summary>
        public CustomItem(string name, string basePrefabName)
        {
            var basePrefab = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (!basePrefab)
                return;
            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class NetworkManager
    {
        private readonly Dictionary<string, CustomRPC> rpcs = new Dictionary<string, CustomRPC>();

        public static NetworkManager Instance { get; } = new NetworkManager();

        /// <summary>
        /// A later RPC of the same name takes the place of the earlier one.
        /// </summary>
        public CustomRPC AddRPC(string name, Func<long, ZPackage, IEnumerator> serverReceive, Func<long, ZPackage, IEnumerator> clientReceive)
        {
            return rpcs[name] = new CustomRPC(name, serverReceive, clientReceive);
        }

        /// <summary>
        /// A package arriving from a peer, handed to the RPC registered under its name.
        /// </summary>
        public void Receive(long sender, string rpc, ZPackage package)
        {
            rpcs[rpc].Receive(sender, new ZPackage(package.GetArray()));
        }
    }

    public sealed class SynchronizationManager
    {
        private readonly List<ConfigFile> configs = new List<ConfigFile>();
        private readonly Dictionary<string, (CustomRPC Rpc, Func<ZNetPeer, ZPackage> Package)> initial = new Dictionary<string, (CustomRPC, Func<ZNetPeer, ZPackage>)>();
        private readonly CustomRPC configRpc;
        private ZNet synchronizedSession;

        private SynchronizationManager()
        {
            configRpc = NetworkManager.Instance.AddRPC("ConfigSync", ConfigRPC_OnServerReceive, ConfigRPC_OnClientReceive);
            ZNet.PeerJoined += OnPeerJoined;
        }

        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        public void RegisterCustomConfig(ConfigFile config)
        {
            configs.RemoveAll(other => other.ConfigFilePath == config.ConfigFilePath);
            configs.Add(config);
        }

        public void AddInitialSynchronization(CustomRPC rpc, Func<ZNetPeer, ZPackage> package)
        {
            initial[rpc.Name] = (rpc, package);
        }

        /// <summary>
        /// A peer joining a server is sent the admin-only settings, then each initial package.
        /// </summary>
        private void OnPeerJoined(ZNetPeer peer)
        {
            if (!ZNet.instance.IsServer())
                return;
            var entries = configs.SelectMany(config => config.Keys.Select(key => config[key]))
                .Where(entry => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(tags => tags.IsAdminOnly == true)).ToList();
            var package = new ZPackage();
            package.Write((byte)0);
            package.Write(entries.Count);
            foreach (var entry in entries)
            {
                package.Write(RelativePath(entry.ConfigFile));
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }
            configRpc.SendPackage(peer.m_uid, package);
            foreach (var (rpc, create) in initial.Values)
                rpc.SendPackage(peer.m_uid, create(peer));
        }

        /// <summary>
        /// This applies a package from any sender with no admin check. Jotunn's server handler
        /// refuses setting changes from peers that are not admins.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator ConfigRPC_OnServerReceive(long sender, ZPackage package)
        {
            Apply(package);
            yield break;
        }

        private IEnumerator ConfigRPC_OnClientReceive(long sender, ZPackage package)
        {
            ApplyConfigZPackage(package, out bool initialSynchronization, out HashSet<string> updated);
            OnConfigurationSynchronized?.Invoke(this, new ConfigurationSynchronizationEventArgs(initialSynchronization, updated));
            yield break;
        }

        /// <summary>
        /// Applies the server's settings; the first package of a session is its initial one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyConfigZPackage(ZPackage package, out bool initialSynchronization, out HashSet<string> updatedPluginGUIDs)
        {
            initialSynchronization = synchronizedSession != ZNet.instance;
            synchronizedSession = ZNet.instance;
            updatedPluginGUIDs = Apply(package);
        }

        /// <summary>
        /// Sets each carried setting of a registered config; returns the GUIDs of the plugins
        /// whose settings it set.
        /// </summary>
        private HashSet<string> Apply(ZPackage package)
        {
            var updated = new HashSet<string>();
            package.ReadByte();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string file = package.ReadString().Replace('\\', '/');
                var definition = new ConfigDefinition(package.ReadString(), package.ReadString());
                string value = package.ReadString();
                var config = configs.FirstOrDefault(other => RelativePath(other) == file);
                if (config == null || !config.ContainsKey(definition))
                    continue;
                config[definition].SetSerializedValue(value);
                updated.Add(config.OwnerMetadata.GUID);
            }
            return updated;
        }

        /// <summary>
        /// How a settings package names a config file: its path under Paths.ConfigPath.
        /// </summary>
        private static string RelativePath(ConfigFile config)
        {
            return Path.GetRelativePath(Paths.ConfigPath, config.ConfigFilePath);
        }
    }

    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>
        /// Raised when the game has loaded its prefabs.
        /// </summary>
        public static event Action OnPrefabsRegistered;

        /// <summary>
        /// Jotunn's own prefabs first, then the scene's and ObjectDB's.
        /// </summary>
        public GameObject GetPrefab(string name)
        {
            if (ItemManager.Instance.TryGetPrefab(name, out var prefab))
                return prefab;
            return (ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null)
                ?? (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null);
        }

        public void RegisterToZNetScene(GameObject prefab)
        {
            if (!ZNetScene.instance.m_prefabs.Contains(prefab))
                ZNetScene.instance.m_prefabs.Add(prefab);
        }

        internal static void PrefabsRegistered()
        {
            OnPrefabsRegistered?.Invoke();
        }
    }

    public sealed class ItemManager
    {
        private readonly Dictionary<string, CustomItem> items = new Dictionary<string, CustomItem>();

        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>
        /// False for a name already added.
        /// </summary>
        public bool AddItem(CustomItem item)
        {
            // In this stub, an item whose base prefab was not found has a null ItemPrefab, so this
            // line throws for it. Jotunn's AddItem returns false for an invalid item instead.
            return items.TryAdd(item.ItemPrefab.name, item);
        }

        public void RegisterItemInObjectDB(GameObject prefab)
        {
            if (!ObjectDB.instance.m_items.Contains(prefab))
                ObjectDB.instance.m_items.Add(prefab);
        }

        internal bool TryGetPrefab(string name, out GameObject prefab)
        {
            prefab = items.TryGetValue(name, out var item) ? item.ItemPrefab : null;
            return prefab != null;
        }

        internal void Clear()
        {
            items.Clear();
        }
    }
}
