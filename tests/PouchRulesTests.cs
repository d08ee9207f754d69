/*
 * Tests the server's pouch logic with no running host. RollLoot is given the table plus injected
 * stack-size, chance and amount functions, so every roll is fixed in advance. RequestState is fed
 * explicit sequence numbers and times, and FormatSummary is checked against exact strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenneNex.Models;
using RenneNex.Patches;
using Xunit;
using Decision = RenneNex.Patches.PlayerConsumePatch.RequestDecision;
using Result = RenneNex.Patches.CharacterDropPatch.DeliveryResult;

namespace RenneNex.Tests;

/// <summary>
/// The server's roll of a pouch, its pacing of requests, and the summary the player reads.
/// </summary>
public sealed class PouchRulesTests
{
    /// <summary>
    /// Both rows are tables the roller is expected to refuse because of their largest possible
    /// result, even at chance 0: up to 10001 Coins in stacks of 100, or up to 257 stacks of one.
    /// </summary>
    [Theory]
    [InlineData(1, 10001, 100)]
    [InlineData(1, 257, 1)]
    public void RollLoot_RefusesATableWhoseWorstCasePassesTheLimits_WhateverTheRoll(int min, int max, int stackSize)
    {
        var table = new[] { new LootEntryDto("Coins", 0f, min, max) };

        // The injected functions return the stack size, a 0.5 chance draw and the low end of the
        // range; the refusal must not depend on any of them.
        Assert.Throws<InvalidOperationException>(() => PlayerConsumePatch.RollLoot(table, _ => stackSize, () => 0.5, (low, high) => low));
    }

    [Fact]
    public void RollLoot_RollsEachEntry_AndRefusesAnAmountOutsideItsRange()
    {
        // Coins at chance 1 and Ruby at chance 0, against a 0.5 draw; only Coins is expected to
        // drop.
        var table = new[] { new LootEntryDto("Coins", 1f, 2, 4), new LootEntryDto("Ruby", 0f, 1, 1) };

        // The amount function picks the high end, so Coins comes out as 4; an amount of 5, one
        // past the range, is expected to throw.
        var entry = Assert.Single(PlayerConsumePatch.RollLoot(table, _ => 50, () => 0.5, (low, high) => high));
        Assert.Equal(("Coins", 4), (entry.Prefab, entry.Amount));
        Assert.Throws<InvalidOperationException>(() => PlayerConsumePatch.RollLoot(table, _ => 50, () => 0.5, (low, high) => high + 1));
    }

    [Fact]
    public void RequestState_RefusesReplaysAndOldSequences_AndPacesAcceptedRequests()
    {
        var state = new PlayerConsumePatch.RequestState();

        // Trace: 1 at 10 is accepted, and 1 again is a duplicate. 2 at 10.05 comes too soon and is
        // Busy, and 2 again is a duplicate, so a Busy sequence still counts as used. 4 at 10.2 is
        // accepted even though 3 was skipped, and 3 afterwards is a duplicate because it is older
        // than 4.
        Assert.Equal(Decision.Accepted, state.Accept(1, 10d));
        Assert.Equal(Decision.Duplicate, state.Accept(1, 20d));
        Assert.Equal(Decision.Busy, state.Accept(2, 10.05d));
        Assert.Equal(Decision.Duplicate, state.Accept(2, 20d));
        Assert.Equal(Decision.Accepted, state.Accept(4, 10.2d));
        Assert.Equal(Decision.Duplicate, state.Accept(3, 30d));
    }

    /// <summary>
    /// Builds one delivery result; dropped and undelivered default to zero.
    /// </summary>
    private static Result Delivered(string name, int received, int dropped = 0, int undelivered = 0) => new Result { Name = name, Received = received, Dropped = dropped, Undelivered = undelivered };

    [Fact]
    public void FormatSummary_Wording_WithAndWithoutAnOpenMessage_AndWithNotificationsOff()
    {
        var none = new List<Result>();
        // The two Coins results are expected to be merged by name: 5+3 gained, 2 at your feet, 1
        // not collected.
        var results = new[] { Delivered("Coins", 5, 2), Delivered("Coins", 3, 0, 1), Delivered("Ruby", 1) };

        Assert.Equal("Pouch opened. No rewards this time.", PlayerConsumePatch.FormatSummary(none));
        Assert.Equal("Hi\nNo rewards this time.", PlayerConsumePatch.FormatSummary(none, "Hi"));
        Assert.Equal("Pouch opened!\nCoins: 8 gained, 2 at your feet, 1 not collected; Ruby: 1 gained", PlayerConsumePatch.FormatSummary(results));
        // With notifications off, gained counts are expected to be left out. When nothing else is
        // left to show, only the open message remains.
        Assert.Equal("Hi\nCoins: 2 at your feet, 1 not collected", PlayerConsumePatch.FormatSummary(results, "Hi", false));
        Assert.Equal("Hi", PlayerConsumePatch.FormatSummary(new[] { Delivered("Ruby", 1) }, "Hi", false));
    }

    [Fact]
    public void FormatSummary_CutsALongSummaryWithin400Characters()
    {
        // Fifty results are too long for the summary. It is expected to keep the leading items
        // whole and end with a pointer to the log, landing between 341 and 400 characters.
        var results = Enumerable.Range(0, 50).Select(i => Delivered("Item" + i, 1)).ToList();

        string text = PlayerConsumePatch.FormatSummary(results, "Hi");

        Assert.InRange(text.Length, 341, 400);
        Assert.StartsWith("Hi\nItem0: 1 gained; Item1: 1 gained", text);
        Assert.EndsWith("...; full reward summary in the mod log.", text);
    }
}
