/*
 * Runs the plugin on a hosted game started from the fixture's config folder and drives it with
 * text commands through Host.Run. Each test then checks item counts through InInventory and
 * OnGround and the messages recorded in MessageHud.m_shown. The four tests cover kill loot,
 * opening a pouch, a kill with a full inventory and a loot file that fails to load.
 */
using System.Linq;
using Xunit;

namespace RenneNex.Tests;

/// <summary>
/// The plugin on a hosted game, as the example joins it, played with the example's commands.
/// </summary>
public sealed class HostedGameTests : PluginFixture
{
    [Fact]
    public void Kills_GiveConfiguredLootByMode_AndKeepVanillaDropsOnlyWhereConfigured()
    {
        Host.Start(ConfigPath);

        Host.Run("spawn Troll");
        Host.Run("hit 1 10000");
        int coins = InInventory("Coins");
        // A Troll kill yields between 20 and 40 coins. All of them go to the inventory with a
        // TopLeft notice that quotes the same count, and none reach the ground.
        Assert.InRange(coins, 20, 40);
        Assert.Contains("TopLeft: Received " + coins + " Coins", MessageHud.m_shown);
        Assert.Equal(0, OnGround("Coins"));

        Host.Run("spawn Greydwarf");
        Host.Run("hit 2 10000");
        // Resin in both the inventory and on the ground shows a Greydwarf kill keeping its vanilla
        // drops next to the configured loot.
        Assert.InRange(InInventory("Resin"), 1, 2);
        Assert.InRange(OnGround("Resin"), 1, 3);

        Host.Run("spawn Eikthyr");
        Host.Run("hit 3 10000");
        Assert.InRange(InInventory("HardAntler"), 1, 3);
        Assert.True(InInventory("ObviniaRewardPouch") >= 1);
    }

    [Fact]
    public void UsingAPouch_OpensItThroughTheServer()
    {
        Host.Start(ConfigPath);
        Host.Run("give ObviniaRewardPouch 2");

        Host.Run("use ObviniaRewardPouch");

        // Of the two pouches given, using one leaves one, and the coins start from zero, so the
        // message quotes the whole inventory count.
        Assert.Equal(1, InInventory("ObviniaRewardPouch"));
        Assert.InRange(InInventory("Coins"), 10, 30);
        Assert.StartsWith("Center: You opened Obvinia's Reward Pouch!\nCoins: " + InInventory("Coins") + " gained", MessageHud.m_shown.Last());
    }

    [Theory]
    [InlineData(true, "dropped at your feet.")]
    [InlineData(false, "could not be collected.")]
    public void KillWithAFullInventory_DropsOrReportsTheOverflow(bool dropOnGround, string message)
    {
        // Only the false case writes the setting, so the true case relies on the default.
        if (!dropOnGround)
            WriteConfig("RenneNex.cfg", "[Distribution]\nDropOnGroundIfInventoryFull = false\n");
        Host.Start(ConfigPath);
        // Thirty-two chests are what fill the inventory, so nothing from the kill can go in.
        Host.Run("give chest_hildir1 32");

        Host.Run("spawn Troll");
        Host.Run("hit 1 10000");

        Assert.Equal(0, InInventory("Coins"));
        Assert.Matches("^Center: Inventory full\\. [0-9]+ Coins " + message + "$", MessageHud.m_shown.First());
        // The 20-coin threshold matches the Troll's lowest coin drop in the first test, so the
        // coins on the ground reach it only when they are dropped.
        Assert.Equal(dropOnGround, OnGround("Coins") >= 20);
    }

    [Fact]
    public void InvalidLootFile_IsLogged_AndLeavesVanillaDropsAndKeepsPouches()
    {
        // A Chance of 2, above 1, is what makes this file fail to load.
        WriteConfig("RenneNex/RenneNex_MonsterDrops.json", "{ \"Troll\": { \"Drops\": [ { \"ItemPrefab\": \"Coins\", \"Chance\": 2, \"MinAmount\": 1, \"MaxAmount\": 1 } ] } }");
        Host.Start(ConfigPath);
        Assert.Contains("Loot JSON loading failed", Output.ToString());
        Host.Run("give ObviniaRewardPouch");

        Host.Run("spawn Troll");
        Host.Run("hit 1 10000");
        Host.Run("use ObviniaRewardPouch");

        // The Troll falls back to vanilla drops, so coins lie on the ground. The pouch is refused
        // with a message and stays in the inventory.
        Assert.Equal(0, InInventory("Coins"));
        Assert.True(OnGround("Coins") > 0);
        Assert.Equal(1, InInventory("ObviniaRewardPouch"));
        Assert.Equal("Center: Server loot tables are not ready. Your pouch was kept.", MessageHud.m_shown.Last());
    }
}
