/*
 * Plays server and client one after the other in a single process, carrying each ZPackage by hand.
 * Packages the server queued on a connected peer's m_sent list are replayed into
 * NetworkManager.Receive under the server's uid on the client side. Each test starts the Host in a
 * role-specific subfolder of the fixture's config folder, so server and client files stay apart,
 * and the fixture quits the host afterwards. The tests cover settings and loot-table sync on
 * joining, packages from a peer that is not the server, per-player death grants, and pouch open
 * requests and their answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Example;
using Jotunn.Managers;
using Jotunn.Utils;
using RenneNex.Managers;
using RenneNex.Patches;
using RenneNex.Trackers;
using UnityEngine;
using Xunit;

namespace RenneNex.Tests;

/// <summary>
/// Server and client played in turn in one process: packages move only through CustomRPC, read
/// off a peer on the server and handed in as arriving from a peer on the client.
/// </summary>
public sealed class MultiplayerTests : PluginFixture
{
    /// <summary>
    /// The client always connects to ServerUid, so only packages received from sender 7 count as
    /// coming from its server. RemoteUid is the uid under which the server sees a joining peer.
    /// </summary>
    private const long ServerUid = 7, RemoteUid = 42;

    /// <summary>
    /// Keeps server and client files apart under the per-test config folder, for example
    /// ConfigPath/server/RenneNex.cfg.
    /// </summary>
    private string Folder(string role) => Path.Combine(ConfigPath, role);

    /// <summary>
    /// Starts the host as a client reading Folder("client"), then connects it to ServerUid;
    /// packages handed in later are judged against that uid.
    /// </summary>
    private void StartClient()
    {
        Host.Start(Folder("client"), server: false);
        ZNet.instance.Connect(ServerUid, default);
    }

    /// <summary>
    /// Hands a package in as if it had arrived over the network from sender, going through
    /// NetworkManager's dispatch for that rpc name.
    /// </summary>
    private static void Receive(long sender, string rpc, ZPackage package) => NetworkManager.Instance.Receive(sender, rpc, package);

    /// <summary>
    /// Takes the latest package sent to the peer under that rpc name; Last throws if none was sent,
    /// which fails the test.
    /// </summary>
    private static ZPackage Sent(ZNetPeer peer, string rpc) => peer.m_sent.Last(sent => sent.Rpc == rpc).Package;

    /// <summary>
    /// The client's own tables, written as a server's snapshot.
    /// </summary>
    private ZPackage Snapshot()
    {
        // Reads the client's own RenneNex folder, so a test gets valid tables without running a
        // server first.
        var package = new ZPackage();
        package.Write(LootConfigManager.SerializeSnapshot(LootConfigManager.LoadDirectory(Path.Combine(Folder("client"), "RenneNex"))));
        return package;
    }

    /// <summary>
    /// Single throws unless the entry carries exactly one ConfigurationManagerAttributes tag.
    /// </summary>
    private static bool? ReadOnly(ConfigEntryBase entry) => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().ReadOnly;

    [Fact]
    public void JoiningClient_TakesTheServersSettingsAndTables_AndRevertsItsOwnEditsUntilItLeaves()
    {
        // The server runs with the multiplier at 0.25 and only a Troll table, values the client
        // must end up with.
        WriteConfig("server/RenneNex.cfg", "[Star Scaling]\nDropChanceMultiplierPerStar = 0.25\n");
        WriteConfig("server/RenneNex/RenneNex_MonsterDrops.json", "{ \"Troll\": { \"Drops\": [] } }");
        Host.Start(Folder("server"));
        // Connecting a peer on the server queues the join packages on it; the assert fixes their
        // order: settings before tables.
        var joining = ZNet.instance.Connect(RemoteUid, default);
        Assert.Equal(new[] { "ConfigSync", "LootConfigurationV1" }, joining.m_sent.Select(sent => sent.Rpc));
        // Both roles share one process, so the server host is stopped before the client host
        // starts; the recorded packages carry everything across.
        Host.Quit();

        StartClient();
        var plugin = Plugin.Instance;
        // Replays the join packages under the server's uid in the order the server sent them.
        foreach (var (rpc, package) in joining.m_sent)
            Receive(ServerUid, rpc, package);

        Assert.Equal(0.25f, plugin.DropChanceMultiplierPerStar.Value);
        Assert.Contains("Received initial server settings.", Output.ToString());
        Assert.True(plugin.LootConfig.IsServerSynchronized);
        Assert.Equal(new[] { "Troll" }, plugin.LootConfig.Snapshot.MonsterDrops.Keys);
        // Edits one server-synced setting and one local setting; after a frame the synced one is
        // expected back at 0.25 while the local edit stays.
        plugin.DropChanceMultiplierPerStar.Value = 3f;
        plugin.ShowLootNotification.Value = false;
        Frame.Step();
        Assert.Equal(0.25f, plugin.DropChanceMultiplierPerStar.Value);
        Assert.False(plugin.ShowLootNotification.Value);
        // Synced entries are expected to be marked read-only for the configuration manager, and
        // local ones not.
        Assert.True(ReadOnly(plugin.DropChanceMultiplierPerStar));
        Assert.False(ReadOnly(plugin.ShowLootNotification));
        // A later settings push from the server still applies while the client is connected.
        Receive(ServerUid, "ConfigSync", Settings(("RenneNex.cfg", "Star Scaling", "DropChanceMultiplierPerStar", "0.75")));
        Assert.Equal(0.75f, plugin.DropChanceMultiplierPerStar.Value);

        // Destroying ZNet ends the session. The client's tables are then expected to revert to its
        // own, three monster tables instead of the server's Troll-only one.
        UnityEngine.Object.Destroy(ZNet.instance.gameObject);
        Assert.Equal(3, plugin.LootConfig.Snapshot.MonsterDrops.Count);
    }

    [Fact]
    public void Client_IgnoresASnapshotFromAnotherPeer_AndLeavesAServerWhoseSnapshotIsInvalid()
    {
        StartClient();
        // Connects a second peer, uid 8, so there is a sender that is not the server.
        ZNet.instance.Connect(8, default);

        // Even a valid snapshot is expected to be ignored when uid 8 sends it, so the loot config
        // stays not ready.
        Receive(8, "LootConfigurationV1", Snapshot());
        Assert.False(Plugin.Instance.LootConfig.IsReady);

        // A JSON object with none of the snapshot's fields, sent by the real server, is expected
        // to make the client drop that server's peer.
        var invalid = new ZPackage();
        invalid.Write("{}");
        Receive(ServerUid, "LootConfigurationV1", invalid);
        Assert.Null(ZNet.instance.GetPeer(ServerUid));
    }

    [Fact]
    public void ServerWithBrokenTables_DisconnectsAJoiningPeer()
    {
        // The pouch loot file holds a JSON array where an object is expected. The server is
        // expected to disconnect the joining peer and never send it the tables.
        WriteConfig("server/RenneNex/RenneNex_PouchLoot.json", "[]");
        Host.Start(Folder("server"));

        var joining = ZNet.instance.Connect(RemoteUid, default);

        Assert.Null(ZNet.instance.GetPeer(RemoteUid));
        Assert.DoesNotContain(joining.m_sent, sent => sent.Rpc == "LootConfigurationV1");
    }

    [Fact]
    public void ClientSettingsUpload_LosesItsRenneNexEntries_AndAnUnparsableOneIsDroppedWhole()
    {
        Host.Start(Folder("server"));
        // A second config file registered with SynchronizationManager shows that a client's upload
        // is filtered per file rather than dropped whole.
        var other = new ConfigFile(Path.Combine(Folder("server"), "Other.cfg"), false, new BepInPlugin("other", "Other", "1.0"));
        var otherValue = other.Bind("General", "Value", 1);
        SynchronizationManager.Instance.RegisterCustomConfig(other);
        ZNet.instance.Connect(RemoteUid, default);

        // The upload sets both files. Other.cfg is expected to become 2, while the RenneNex entry
        // is stripped and the multiplier stays 0.5.
        Receive(RemoteUid, "ConfigSync", Settings(("Other.cfg", "General", "Value", "2"), ("RenneNex.cfg", "Star Scaling", "DropChanceMultiplierPerStar", "9")));
        Assert.Equal(2, otherValue.Value);
        Assert.Equal(0.5f, Plugin.Instance.DropChanceMultiplierPerStar.Value);

        // One trailing byte after the entries is expected to make the filter reject the whole
        // packet, so Other.cfg stays at 2.
        var trailing = Settings(("Other.cfg", "General", "Value", "3"));
        trailing.Write((byte)1);
        Receive(RemoteUid, "ConfigSync", trailing);
        Assert.Equal(2, otherValue.Value);
        Assert.Contains("Rejected invalid config packet", Output.ToString());
    }

    [Fact]
    public void ClientOwnedMonster_ReportsDamageAndDeathToTheServer()
    {
        StartClient();
        // Makes the loot config ready from a server snapshot before any combat happens.
        Receive(ServerUid, "LootConfigurationV1", Snapshot());

        // These commands are expected to produce three MonsterCombatV1 reports, with only the last
        // one marked as a death.
        Host.Run("spawn Troll");
        Host.Run("hit 1 100");
        Host.Run("hit 1 1000");

        var deaths = new List<bool>();
        CombatUpdate last = null;
        // Decodes every combat report sent to the server peer, collecting each death flag and
        // keeping the last update, which carries the damage credited per player.
        foreach (var (rpc, package) in ZNet.instance.GetServerPeer().m_sent.Where(sent => sent.Rpc == "MonsterCombatV1"))
        {
            last = CharacterDropPatch.ReadCombat(package, out _, out bool death);
            deaths.Add(death);
        }
        Assert.Equal(new[] { false, false, true }, deaths);
        Assert.Equal(Host.Player.GetZDOID(), last.LastPlayer);
        Assert.Equal(600d, last.Damage[Host.Player.GetZDOID()]);
    }

    [Fact]
    public void Server_GrantsADeathReportToEveryPlayerInRange()
    {
        Host.Start(Folder("server"));
        // The monster spawns at x=2, so the peer at x=5 is 3 units away and the peer at x=500 is
        // far off. Only the near peer is expected to receive a grant.
        var near = ZNet.instance.Connect(RemoteUid, new Vector3(5f, 0f, 0f));
        var far = ZNet.instance.Connect(43, new Vector3(500f, 0f, 0f));
        var monster = Host.Spawn("Eikthyr", new Vector3(2f, 0f, 0f)).GetComponent<ZNetView>().GetZDO();
        // The remote peer is made the monster's owner before it reports the death.
        monster.SetOwner(RemoteUid);
        var damage = new Dictionary<ZDOID, double> { [near.m_characterID] = 500d };

        // A death report crediting 500 damage to the near player, built with the same writer the
        // client side uses.
        Receive(RemoteUid, "MonsterCombatV1", CharacterDropPatch.WriteCombat(monster.m_uid, new CombatUpdate(Guid.NewGuid().ToString("N"), 1, near.m_characterID, damage), true));

        // The host's own player is also expected to receive 1 to 3 HardAntler.
        Assert.InRange(InInventory("HardAntler"), 1, 3);
        var grant = CharacterDropPatch.ReadGrant(Sent(near, "MonsterLootGrantV1"), out _, out ZDOID target, out _);
        Assert.Equal(near.m_characterID, target);
        Assert.Contains(grant, entry => entry.Prefab == "HardAntler");
        Assert.DoesNotContain(far.m_sent, sent => sent.Rpc == "MonsterLootGrantV1");
    }

    [Fact]
    public void Client_DeliversAGrantFromItsServerOnce_AndIgnoresOneFromAnotherPeer()
    {
        StartClient();
        ZNet.instance.Connect(8, default);
        var entries = new[] { new CharacterDropPatch.GrantEntry { Prefab = "Coins", Amount = 5 } };
        // The same grant package is received twice from the server; its repeated id is expected to
        // be delivered only once.
        var grant = CharacterDropPatch.WriteGrant(Guid.NewGuid().ToString("N"), Host.Player.GetZDOID(), entries, true);

        Receive(ServerUid, "MonsterLootGrantV1", grant);
        Receive(ServerUid, "MonsterLootGrantV1", grant);
        // A grant with a fresh id from uid 8 is expected to be ignored, so the total stays at 5
        // Coins.
        Receive(8, "MonsterLootGrantV1", CharacterDropPatch.WriteGrant(Guid.NewGuid().ToString("N"), Host.Player.GetZDOID(), entries, true));

        Assert.Equal(5, InInventory("Coins"));
    }

    [Fact]
    public void ClientPouch_IsKeptUntilTheServersTables_ThenOpensOnAnApprovedResponse()
    {
        StartClient();
        // Before any snapshot, using a pouch is expected to be refused with a center message, and
        // the pouch is kept.
        Host.Run("give ObviniaRewardPouch 2");
        Host.Run("use ObviniaRewardPouch");
        Assert.Equal("Center: Server loot tables are not ready. Your pouch was kept.", MessageHud.m_shown.Last());

        Receive(ServerUid, "LootConfigurationV1", Snapshot());
        Host.Run("use ObviniaRewardPouch");
        // Once tables are loaded, using a pouch only sends an open request and consumes nothing
        // yet, so both pouches remain.
        var request = PlayerConsumePatch.ReadRequest(Sent(ZNet.instance.GetServerPeer(), "PouchOpenRequestV1"));
        Assert.Equal(2, InInventory("ObviniaRewardPouch"));

        // An approved response echoing the request is expected to take one pouch and give its
        // entries, here 3 Ruby.
        var response = new PlayerConsumePatch.OpenResponse { Request = request, Status = PlayerConsumePatch.OpenStatus.Approved };
        response.Entries.Add(new CharacterDropPatch.GrantEntry { Prefab = "Ruby", Amount = 3 });
        Receive(ServerUid, "PouchOpenResponseV1", PlayerConsumePatch.WriteResponse(response));

        Assert.Equal(1, InInventory("ObviniaRewardPouch"));
        Assert.Equal(3, InInventory("Ruby"));
    }

    [Fact]
    public void Server_AnswersPouchRequests_ApprovedThenBusy_AndNotAtAllForAReplayOrAnotherCharacter()
    {
        Host.Start(Folder("server"));
        var peer = ZNet.instance.Connect(RemoteUid, default);
        // Every request gets a fresh id, so only the sequence number and the named character
        // decide the answer.
        void Request(long sequence, ZDOID character) => Receive(RemoteUid, "PouchOpenRequestV1", PlayerConsumePatch.WriteRequest(
            new PlayerConsumePatch.OpenRequest { Id = Guid.NewGuid().ToString("N"), Sequence = sequence, PlayerId = character, Pouch = "ObviniaRewardPouch" }));

        // Sequence 1 is expected to be approved, and 2 right after it to be Busy. A replayed 2 and
        // a request naming the host's character instead of the peer's are expected to get no
        // answer at all.
        Request(1, peer.m_characterID);
        Request(2, peer.m_characterID);
        Request(2, peer.m_characterID);
        Request(3, Host.Player.GetZDOID());

        var answers = peer.m_sent.Where(sent => sent.Rpc == "PouchOpenResponseV1").Select(sent => PlayerConsumePatch.ReadResponse(sent.Package)).ToList();
        Assert.Equal(new[] { PlayerConsumePatch.OpenStatus.Approved, PlayerConsumePatch.OpenStatus.Busy }, answers.Select(answer => answer.Status));
        // The approved answer is expected to include Coins from the server's pouch table.
        Assert.Contains(answers[0].Entries, entry => entry.Prefab == "Coins");
    }
}
