/*
 * Tests the static rules of CharacterDropPatch and DamageTracker directly, with no host running.
 * The tests cover star scaling of chance and amount, roll edges, and counting a partial insertion.
 * They also cover choosing recipients by mode and range, and the damage snapshots that decide
 * MostDamage. DamageTracker keeps static state, so its tests clear it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenneNex.Models;
using RenneNex.Patches;
using RenneNex.Trackers;
using UnityEngine;
using Xunit;

namespace RenneNex.Tests;

/// <summary>
/// Star scaling and rolls, the choice of recipients, and the damage that decides it.
/// </summary>
public sealed class LootRulesTests
{
    private static readonly ZDOID Player = new ZDOID(1, 1);
    private static readonly ZDOID Monster = new ZDOID(1, 100);

    /// <summary>
    /// The rows fit chance × (1 + stars × perStar) clamped to 0..1, where stars = level − 1 and
    /// level 0 counts as no stars. For example, 0.2 at level 3 gives 0.2 × 2 = 0.4, 0.8 gives 1.6
    /// held at 1, and −1 gives −0.2 held at 0.
    /// </summary>
    [Theory]
    [InlineData(0.2f, 3, 0.5f, 0.4)]
    [InlineData(0.8f, 3, 0.5f, 1.0)]
    [InlineData(0.2f, 3, -1f, 0.0)]
    [InlineData(0.2f, 0, 0.5f, 0.2)]
    public void ScaleChance_AddsEachStar_WithinZeroAndOne(float chance, int level, float perStar, double expected)
    {
        Assert.Equal(expected, CharacterDropPatch.ScaleChance(chance, level, perStar), 6);
    }

    /// <summary>
    /// With 3 at level 2 and 0.5 per star, 3 × 1.5 = 4.5 floors to 4. With 1 at level 3 and −1 per
    /// star, the result is −1, below 1, so it throws. With 5000 at level 3 and 1 per star, the
    /// result is 15000, past the grant limit, so it throws.
    /// </summary>
    [Theory]
    [InlineData(3, 2, 0.5f, 4)]
    [InlineData(1, 3, -1f, -1)]
    [InlineData(5000, 3, 1f, -1)]
    public void ScaleAmount_FloorsEachStar_AndThrowsOutsideOneToTheGrantLimit(int amount, int level, float perStar, int expected)
    {
        if (expected < 0)
            Assert.Throws<OverflowException>(() => CharacterDropPatch.ScaleAmount(amount, level, perStar));
        else
            Assert.Equal(expected, CharacterDropPatch.ScaleAmount(amount, level, perStar));
    }

    /// <summary>
    /// A sample equal to the chance fails at 0 and 0.5 but succeeds at 1.
    /// </summary>
    [Theory]
    [InlineData(1.0, 1.0, true)]
    [InlineData(0.0, 0.0, false)]
    [InlineData(0.5, 0.5, false)]
    public void SuccessfulRoll_AtTheEdges(double chance, double sample, bool expected)
    {
        Assert.Equal(expected, CharacterDropPatch.SuccessfulRoll(chance, sample));
    }

    /// <summary>
    /// With 10 remaining and a chunk of 5 that was not fully added, 2 left over means 3 went in,
    /// leaving 7. An empty chunk, a chunk bigger than the remainder, or a leftover outside 0..chunk
    /// throws.
    /// </summary>
    [Theory]
    [InlineData(10, 5, true, 0, 5)]
    [InlineData(10, 5, false, 2, 7)]
    [InlineData(10, 0, true, 0, -1)]
    [InlineData(4, 5, true, 0, -1)]
    [InlineData(10, 5, false, 6, -1)]
    [InlineData(10, 5, false, -1, -1)]
    public void RemainingAfterInsertion_CountsWhatWentIn_AndRefusesAnInvalidRemainder(int remaining, int chunk, bool added, int uninserted, int expected)
    {
        if (expected < 0)
            Assert.Throws<InvalidOperationException>(() => CharacterDropPatch.RemainingAfterInsertion(remaining, chunk, added, uninserted));
        else
            Assert.Equal(expected, CharacterDropPatch.RemainingAfterInsertion(remaining, chunk, added, uninserted));
    }

    [Theory]
    [InlineData(DistributionMode.EveryPlayer, 2u, "1,2")]
    [InlineData(DistributionMode.LastHit, 2u, "2")]
    [InlineData(DistributionMode.LastHit, 3u, "")]
    [InlineData(DistributionMode.MostDamage, 2u, "1")]
    public void SelectRecipients_ByMode_InRangeOnly_TiesByCharacterOrder(DistributionMode mode, uint lastHitter, string expected)
    {
        // The candidates stand 0, 100 and 10 from the origin with a range of 10. ID 3 is out of
        // range and ID 1 sits exactly on the range edge.
        var candidates = new[]
        {
            new CharacterDropPatch.Candidate { CharacterId = new ZDOID(1, 2), Position = new Vector3(0f, 0f, 0f) },
            new CharacterDropPatch.Candidate { CharacterId = new ZDOID(1, 3), Position = new Vector3(100f, 0f, 0f) },
            new CharacterDropPatch.Candidate { CharacterId = new ZDOID(1, 1), Position = new Vector3(10f, 0f, 0f) },
        };
        var damage = new DamageSnapshot(new ZDOID(1, lastHitter), new Dictionary<ZDOID, double> { [new ZDOID(1, 1)] = 10d, [new ZDOID(1, 2)] = 10d, [new ZDOID(1, 3)] = 50d });

        // EveryPlayer gives "1,2", ordered by ID though listed 2, 3, 1. LastHit on out-of-range 3
        // gives nobody. MostDamage skips 3's 50 and breaks the 10–10 tie toward ID 1.
        var recipients = CharacterDropPatch.SelectRecipients(candidates, damage, mode, new Vector3(), 10f);

        Assert.Equal(expected, string.Join(",", recipients.Select(recipient => recipient.CharacterId.ID)));
    }

    private static CombatUpdate Update(string epoch, long sequence, double damage) => new CombatUpdate(epoch, sequence, Player, new Dictionary<ZDOID, double> { [Player] = damage });

    [Fact]
    public void AcceptSnapshot_TakesNewerGrowingUpdates_RefusesOlderOrShrinkingOnes_AndTakeConsumesTheSum()
    {
        // DamageTracker state is static, so results of other tests would otherwise carry over.
        DamageTracker.Clear();
        string epoch = Guid.NewGuid().ToString("N");

        Assert.True(DamageTracker.AcceptSnapshot(Monster, 5, Update(epoch, 1, 10d)));
        Assert.True(DamageTracker.AcceptSnapshot(Monster, 5, Update(epoch, 2, 15d)));
        // The out flag is false for the older sequence 1 and true for a repeat of the latest, 2.
        // Sequence 3 is refused because 12 is below 15.
        Assert.False(DamageTracker.AcceptSnapshot(Monster, 5, Update(epoch, 1, 10d), out bool older));
        Assert.False(older);
        Assert.False(DamageTracker.AcceptSnapshot(Monster, 5, Update(epoch, 2, 15d), out bool resend));
        Assert.True(resend);
        Assert.False(DamageTracker.AcceptSnapshot(Monster, 5, Update(epoch, 3, 12d)));
        Assert.True(DamageTracker.AcceptSnapshot(Monster, 6, Update(epoch, 1, 5d)));

        // Owner 5's latest 15 plus owner 6's 5 gives 20. Take removes the sum, so the second call
        // is empty.
        Assert.Equal(20d, DamageTracker.Take(Monster, Player).Damage[Player]);
        Assert.Empty(DamageTracker.Take(Monster, Player).Damage);
    }

    [Fact]
    public void AcceptSnapshot_RefusesANewSegmentPastTheContributorCap_ButUpdatesAnOldOne()
    {
        DamageTracker.Clear();
        string first = Guid.NewGuid().ToString("N");
        DamageTracker.AcceptSnapshot(Monster, 5, Update(first, 1, 1d));
        // Owner 5 plus owners 1001 up to 1000 + MaxContributors − 1 fill the cap exactly.
        for (int owner = 1; owner < DamageTracker.MaxContributors; owner++)
            DamageTracker.AcceptSnapshot(Monster, 1000 + owner, Update(first, 1, 1d));

        Assert.False(DamageTracker.AcceptSnapshot(Monster, 999, Update(first, 1, 1d)));
        Assert.True(DamageTracker.AcceptSnapshot(Monster, 5, Update(first, 2, 2d)));
    }

    [Theory]
    [InlineData(40d, -10d, 40d)]
    [InlineData(40d, 30d, 10d)]
    [InlineData(40d, 50d, 0d)]
    [InlineData(double.NaN, 0d, 0d)]
    public void EffectiveDamage_IsCappedAtRemainingHealth_AndIgnoresHealing(double before, double after, double expected)
    {
        // The rows show: a drop below zero counts only the 40 health there was, a rise counts as
        // 0, and NaN gives 0.
        Assert.Equal(expected, DamageTracker.EffectiveDamage(before, after));
    }
}
