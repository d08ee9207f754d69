/*
 * Checks LootConfigManager's table and snapshot parsing and PouchManager's pouch definitions. Each
 * case starts from one valid JSON text and applies a single find-and-replace. The valid text is
 * shown to parse, so each expected throw comes from that one change.
 */
using System;
using System.Linq;
using RenneNex.Managers;
using RenneNex.Models;
using Xunit;

namespace RenneNex.Tests;

/// <summary>
/// Loot tables and pouch definitions: each bad input is one change to a valid file.
/// </summary>
public sealed class TableRulesTests
{
    /// <summary>
    /// One valid drop with chance 0.5 and amounts 1 to 2; several bad rows edit exactly these
    /// values.
    /// </summary>
    private const string Entry = "{'ItemPrefab':'Coins','Chance':0.5,'MinAmount':1,'MaxAmount':2}";
    private const string Monsters = "{'Troll':{'Drops':[" + Entry + "],'DistributionMode':'MostDamage','KeepVanillaDropsOnGround':false}}";
    private const string Pouches = "[{'PrefabName':'Pouch','DisplayName':'A Pouch','Description':'','BasePrefabToClone':'chest','MaxStackSize':20,'Weight':0.1}]";

    /// <summary>
    /// Turns every single quote into a double quote, so no test value can contain an apostrophe.
    /// </summary>
    private static string Json(string text) => text.Replace('\'', '"');

    /// <summary>
    /// Find-and-replace pairs on Monsters: a non-object table, a misnamed field, 257 drops, a
    /// prefab starting with a dot, and a chance above 1 or given as a string. Also a fractional
    /// MinAmount or one above MaxAmount, a numeric or unknown mode, a non-boolean flag, an extra
    /// field, a duplicate name in another case or the same case, and trailing text after the
    /// object.
    /// </summary>
    public static TheoryData<string, string> BadMonsterTables => new TheoryData<string, string>
    {
        { "'Troll':{", "'Troll':1,'Other':{" },
        { "'Drops':", "'Items':" },
        { Entry, string.Join(",", Enumerable.Repeat(Entry, 257)) },
        { "'Coins'", "'.Coins'" },
        { "0.5", "1.5" },
        { "0.5", "'0.5'" },
        { "'MinAmount':1", "'MinAmount':1.5" },
        { "'MinAmount':1", "'MinAmount':3" },
        { "'MostDamage'", "1" },
        { "'MostDamage'", "'Random'" },
        { "false", "'no'" },
        { "'MaxAmount':2", "'MaxAmount':2,'Extra':1" },
        { "'Troll':{", "'troll':{'Drops':[]},'Troll':{" },
        { "}}", "}}{}" },
        { "'Troll':{", "'Troll':{'Drops':[]},'Troll':{" },
    };

    [Fact]
    public void ParseTables_TakesAValidTable()
    {
        // The second argument is the pouch loot text; "{}" is an empty pouch table.
        var table = LootConfigManager.ParseTables(Json(Monsters), "{}").MonsterDrops["Troll"];

        Assert.Equal(DistributionMode.MostDamage, table.DistributionMode);
        Assert.False(table.KeepVanillaDropsOnGround);
        Assert.Equal(2, Assert.Single(table.Drops).MaxAmount);
    }

    [Theory]
    [MemberData(nameof(BadMonsterTables))]
    public void ParseTables_RefusesEachKindOfBadInput(string find, string replace)
    {
        Assert.ThrowsAny<Exception>(() => LootConfigManager.ParseTables(Json(Monsters.Replace(find, replace)), "{}"));
    }

    [Fact]
    public void Snapshot_RoundTrips_AndRefusesAnotherSchemaExtraKeysOrTrailingData()
    {
        // Builds a snapshot from both tables and serializes it. Edits to the JSON, a changed
        // SchemaVersion or an unknown first key, are then expected to be refused.
        string json = LootConfigManager.SerializeSnapshot(LootConfigManager.ParseTables(Json(Monsters), Json("{'Pouch':[" + Entry + "]}")));

        Assert.Equal(0.5f, LootConfigManager.ParseSnapshot(json).PouchLoot["Pouch"][0].Chance);
        Assert.ThrowsAny<Exception>(() => LootConfigManager.ParseSnapshot(json.Replace("\"SchemaVersion\":1", "\"SchemaVersion\":2")));
        Assert.ThrowsAny<Exception>(() => LootConfigManager.ParseSnapshot(json.Replace("{\"SchemaVersion\"", "{\"Extra\":0,\"SchemaVersion\"")));
        // A byte after the JSON string in a sync package is expected to be refused as well.
        var package = new ZPackage();
        package.Write(json);
        package.Write((byte)0);
        Assert.ThrowsAny<Exception>(() => LootConfigManager.ReadSyncPackage(package));
    }

    /// <summary>
    /// Rows: a null list, a null item, a second pouch whose name differs only in case, a pouch
    /// cloned from itself in another case, a name starting with a dash, a blank display name, a
    /// stack size of zero and a negative weight.
    /// </summary>
    [Theory]
    [InlineData(Pouches, "null")]
    [InlineData("}]", "},null]")]
    [InlineData("}]", "}," + "{'PrefabName':'POUCH','DisplayName':'B','Description':'','BasePrefabToClone':'chest','MaxStackSize':1,'Weight':0}]")]
    [InlineData("'chest'", "'POUCH'")]
    [InlineData("'Pouch'", "'-Pouch'")]
    [InlineData("'A Pouch'", "' '")]
    [InlineData("20", "0")]
    [InlineData("0.1", "-1")]
    public void ParseDefinitions_RefusesEachKindOfBadPouch(string find, string replace)
    {
        Assert.ThrowsAny<Exception>(() => PouchManager.ParseDefinitions(Json(Pouches.Replace(find, replace))));
    }

    [Fact]
    public void ParseDefinitions_TakesAValidPouch_WhoseOpenMessageFallsBackToItsDisplayName()
    {
        var pouch = Assert.Single(PouchManager.ParseDefinitions(Json(Pouches)));

        // With no OpenMessage, the text is built from DisplayName; once OpenMessage is set, it is
        // used as is.
        Assert.Equal("You opened A Pouch!", PouchManager.ResolveOpenMessage(pouch));
        pouch.OpenMessage = "Welcome";
        Assert.Equal("Welcome", PouchManager.ResolveOpenMessage(pouch));
    }
}
