/*
 * Loads the plugin and checks the settings keys it writes, its three default loot files and its
 * startup log line. The test then destroys the plugin object, edits the settings and one loot
 * file, and loads again. It checks that the edits are read back and not overwritten.
 */
using System.IO;
using Xunit;

namespace RenneNex.Tests;

public sealed class LoadTests : PluginFixture
{
    [Fact]
    public void Load_WritesSettingsAndDefaultFiles_ThenReadsEditsWithoutOverwriting()
    {
        LoadPlugin();
        string cfg = File.ReadAllText(Path.Combine(ConfigPath, "RenneNex.cfg"));
        foreach (string key in new[] { "DropChanceMultiplierPerStar", "DropAmountMultiplierPerStar", "DefaultDistributionMode", "MaxParticipantDistance", "DropOnGroundIfInventoryFull", "ShowLootNotification" })
            Assert.Contains(key + " = ", cfg);
        string folder = Path.Combine(ConfigPath, "RenneNex");
        foreach (string file in new[] { "RenneNex_MonsterDrops.json", "RenneNex_PouchLoot.json", "RenneNex_PouchDefinitions.json" })
            Assert.True(File.Exists(Path.Combine(folder, file)), file);
        Assert.Contains("RenneNex 0.0.3 initialized", Output.ToString());

        UnityEngine.Object.Destroy(PluginObject);
        // A per-star chance multiplier of −2 is read back as 0, as the later assert shows.
        File.WriteAllText(Path.Combine(ConfigPath, "RenneNex.cfg"), cfg.Replace("DropChanceMultiplierPerStar = 0.5", "DropChanceMultiplierPerStar = -2"));
        string edited = "{ \"Troll\": { \"Drops\": [] } }";
        File.WriteAllText(Path.Combine(folder, "RenneNex_MonsterDrops.json"), edited);

        var plugin = LoadPlugin();

        Assert.Equal(0f, plugin.DropChanceMultiplierPerStar.Value);
        Assert.Equal(edited, File.ReadAllText(Path.Combine(folder, "RenneNex_MonsterDrops.json")));
        // The edited file holds one entry, Troll, with an empty drop list.
        Assert.Single(plugin.LootConfig.Snapshot.MonsterDrops);
    }
}
