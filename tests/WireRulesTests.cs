/*
 * Round-trips each network message through its writer and reader, one theory per message. A row
 * with a null fault must read back. Every other row either builds the message with one bad field
 * or tampers with its bytes afterwards, and the reader is expected to throw
 * InvalidOperationException. RemoveModEntries is tested separately, both for the entries it
 * removes and for the packets it rejects with InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenneNex.Patches;
using RenneNex.Trackers;
using Xunit;
using Entry = RenneNex.Patches.CharacterDropPatch.GrantEntry;
using Status = RenneNex.Patches.PlayerConsumePatch.OpenStatus;

namespace RenneNex.Tests;

/// <summary>
/// Each reader takes what its writer wrote (the row without a fault) and refuses each fault.
/// </summary>
public sealed class WireRulesTests
{
    /// <summary>
    /// A Guid in "N" form, 32 hex digits; the id faults replace it with "x".
    /// </summary>
    private static readonly string Id = Guid.NewGuid().ToString("N");
    private static readonly ZDOID Player = new ZDOID(1, 1);

    /// <summary>
    /// The package as written, with another protocol number or a byte added at its end.
    /// </summary>
    private static ZPackage Tamper(ZPackage package, string fault)
    {
        // The protocol fault overwrites the leading byte with 2, and the trailing fault appends
        // one zero byte; any other fault leaves the bytes as written.
        var bytes = package.GetArray().ToList();
        if (fault == "protocol")
            bytes[0] = 2;
        if (fault == "trailing")
            bytes.Add(0);
        return new ZPackage(bytes.ToArray());
    }

    /// <summary>
    /// With no fault the read must succeed, including its inner assertion. Otherwise it must throw
    /// exactly InvalidOperationException, since Assert.Throws rejects subclasses.
    /// </summary>
    private static void ReadsOrRefuses(string fault, Action read)
    {
        if (fault == null)
            read();
        else
            Assert.Throws<InvalidOperationException>(read);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("protocol")]
    [InlineData("trailing")]
    [InlineData("epoch")]
    [InlineData("monster")]
    [InlineData("count")]
    [InlineData("lastHitter")]
    public void ReadCombat_RefusesEachFault(string fault)
    {
        // The count fault writes 257 damage entries. Every other row writes one entry, keyed
        // (1,1), the same id as Player.
        var damage = Enumerable.Range(1, fault == "count" ? 257 : 1).ToDictionary(id => new ZDOID(1, (uint)id), id => 5d);
        // The lastHitter fault names player (1,900), which has no damage entry.
        var update = new CombatUpdate(fault == "epoch" ? "x" : Id, 1, fault == "lastHitter" ? new ZDOID(1, 900) : Player, damage);
        // The monster fault writes ZDOID.None as the monster's id.
        var package = Tamper(CharacterDropPatch.WriteCombat(fault == "monster" ? ZDOID.None : new ZDOID(1, 100), update, true), fault);

        ReadsOrRefuses(fault, () => Assert.Equal(5d, CharacterDropPatch.ReadCombat(package, out _, out _).Damage[Player]));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("protocol")]
    [InlineData("trailing")]
    [InlineData("id")]
    [InlineData("player")]
    [InlineData("count")]
    [InlineData("amount")]
    public void ReadGrant_RefusesEachFault(string fault)
    {
        var entries = new List<Entry>();
        // The count fault leaves the grant empty, so zero entries is expected to be refused; the
        // amount fault writes 10001.
        if (fault != "count")
            entries.Add(new Entry { Prefab = "Coins", Amount = fault == "amount" ? 10001 : 5 });
        var package = Tamper(CharacterDropPatch.WriteGrant(fault == "id" ? "x" : Id, fault == "player" ? ZDOID.None : Player, entries, true), fault);

        ReadsOrRefuses(fault, () => Assert.Equal(5, Assert.Single(CharacterDropPatch.ReadGrant(package, out _, out _, out _)).Amount));
    }

    /// <summary>
    /// One valid request; each named fault replaces one field: id "x", sequence 0, no player, or a
    /// pouch name containing a space.
    /// </summary>
    private static PlayerConsumePatch.OpenRequest Request(string fault) => new PlayerConsumePatch.OpenRequest
    {
        Id = fault == "id" ? "x" : Id,
        Sequence = fault == "sequence" ? 0 : 1,
        PlayerId = fault == "player" ? ZDOID.None : Player,
        Pouch = fault == "pouch" ? "a pouch" : "Pouch"
    };

    [Theory]
    [InlineData(null)]
    [InlineData("protocol")]
    [InlineData("trailing")]
    [InlineData("id")]
    [InlineData("sequence")]
    [InlineData("player")]
    [InlineData("pouch")]
    public void ReadRequest_RefusesEachFault(string fault)
    {
        var package = Tamper(PlayerConsumePatch.WriteRequest(Request(fault)), fault);

        ReadsOrRefuses(fault, () => Assert.Equal("Pouch", PlayerConsumePatch.ReadRequest(package).Pouch));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("trailing")]
    [InlineData("status")]
    [InlineData("entriesWhenBusy")]
    [InlineData("entry")]
    public void ReadResponse_RefusesEachFault(string fault)
    {
        // The status fault uses 9, which is not an OpenStatus member; entriesWhenBusy sends a Busy
        // answer that still carries an entry.
        var response = new PlayerConsumePatch.OpenResponse { Request = Request(null), Status = fault == "status" ? (Status)9 : fault == "entriesWhenBusy" ? Status.Busy : Status.Approved };
        if (fault != "status")
            response.Entries.Add(new Entry { Prefab = fault == "entry" ? "a coin" : "Coins", Amount = 5 });
        var package = Tamper(PlayerConsumePatch.WriteResponse(response), fault);

        ReadsOrRefuses(fault, () => Assert.Equal(5, Assert.Single(PlayerConsumePatch.ReadResponse(package).Entries).Amount));
    }

    [Fact]
    public void RemoveModEntries_RemovesOnlyTheNamedFile_InAnyCaseAndEitherSlash()
    {
        // Only the bare file name is expected to be removed, in any case and with one leading
        // slash of either kind; the subfolder path and the other file survive.
        string[] files = { "RenneNex.cfg", "RENNENEX.CFG", "\\RenneNex.cfg", "/RenneNex.cfg", "sub/RenneNex.cfg", "Other.cfg" };
        var package = PluginFixture.Settings(files.Select(file => (file, "Section", "Key", "Value")).ToArray());

        var filtered = ServerConfigPacketFilter.RemoveModEntries(package, "RenneNex.cfg");

        // Reads the layout back: the leading byte, the kept count, then four strings per entry, so
        // kept[0] and kept[4] are the two file names.
        filtered.ReadByte();
        Assert.Equal(2, filtered.ReadInt());
        var kept = Enumerable.Range(0, 8).Select(_ => filtered.ReadString()).ToList();
        Assert.Equal(new[] { "sub/RenneNex.cfg", "Other.cfg" }, new[] { kept[0], kept[4] });
    }

    /// <summary>
    /// A count of -1, a count of 65537, or a valid count of 0 followed by an extra byte are each
    /// expected to throw InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData(-1, false)]
    [InlineData(65537, false)]
    [InlineData(0, true)]
    public void RemoveModEntries_RefusesABadCountOrTrailingBytes(int count, bool trailing)
    {
        var package = new ZPackage();
        package.Write((byte)0);
        package.Write(count);
        if (trailing)
            package.Write((byte)1);

        Assert.Throws<InvalidDataException>(() => ServerConfigPacketFilter.RemoveModEntries(package, "RenneNex.cfg"));
    }
}
