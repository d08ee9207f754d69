/*
 * Checks how Plugin normalizes settings: an invalid number becomes zero and an undefined
 * DistributionMode becomes LastHit, both in the static helper and when a loaded plugin's entries
 * are edited.
 */
using RenneNex.Models;
using Xunit;

namespace RenneNex.Tests;

public sealed class SettingsRulesTests : PluginFixture
{
    [Theory]
    [InlineData(-2f, 0f)]
    [InlineData(float.NaN, 0f)]
    [InlineData(float.PositiveInfinity, 0f)]
    [InlineData(1.5f, 1.5f)]
    public void NormalizeNumericValue_TurnsInvalidNumbersToZero(float value, float expected)
    {
        Assert.Equal(expected, Plugin.NormalizeNumericValue(value));
    }

    [Fact]
    public void EditedSettings_AreNormalized_AndAnUndefinedDistributionModeFallsBackToLastHit()
    {
        var plugin = LoadPlugin();

        plugin.MaxParticipantDistance.Value = -5f;
        plugin.DefaultDistributionMode.Value = DistributionMode.MostDamage;
        Assert.Equal(DistributionMode.MostDamage, plugin.DefaultDistributionMode.Value);
        // 7 is cast to the enum without being one of its declared members.
        plugin.DefaultDistributionMode.Value = (DistributionMode)7;

        Assert.Equal(0f, plugin.MaxParticipantDistance.Value);
        Assert.Equal(DistributionMode.LastHit, plugin.DefaultDistributionMode.Value);
    }
}
