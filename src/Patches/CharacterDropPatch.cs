/*
 * Replaces loot for monsters listed in the loot configuration with loot the server rolls itself,
 * and leaves other monsters' drops untouched. When a configured monster dies, the client that owns
 * it reports the damage totals. ReportCombat sends that report to the server, or hands it straight
 * to HandleCombat on a host. HandleCombat checks that the sender owns the monster, then for each
 * death picks recipients, rolls the drop table once and sends each recipient the same entries.
 * Clients accept grants only from the server peer, drop repeated grant ids and insert the items
 * through Deliver. Tombstones, processed deaths and grant ids are shared static state that Update
 * prunes and Clear resets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using RenneNex.Models;
using RenneNex.Trackers;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RenneNex.Patches
{
    /// <summary>Server-authoritatively replaces configured monster loot while preserving vanilla drops on unconfigured monsters.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class CharacterDropPatch
    {
        /// <summary>
        /// Server-side snapshot of a monster taken from its ZDO. It is kept as a tombstone when
        /// that ZDO is destroyed, so a death report that arrives late can still be resolved. Time
        /// is the capture time, used for the 120-second expiry.
        /// </summary>
        private sealed class MonsterState
        {
            /// <summary>
            /// UID of the peer that owned the ZDO; HandleCombat ignores reports from any other
            /// sender.
            /// </summary>
            internal long Owner;
            internal string Prefab;
            /// <summary>
            /// Star level read from the ZDO's level value, defaulting to 1; it scales drop chance
            /// and amount.
            /// </summary>
            internal int Level;
            internal Vector3 Position;
            internal float Time;
        }

        /// <summary>
        /// A connected, living player character that may receive loot. PeerId is the peer that owns
        /// the character ZDO, and the grant is addressed to it.
        /// </summary>
        internal sealed class Candidate
        {
            internal ZDOID CharacterId;
            internal long PeerId;
            internal Vector3 Position;
        }

        /// <summary>
        /// One item prefab name and a count; the unit used by both the grant packet and Deliver.
        /// </summary>
        internal sealed class GrantEntry
        {
            internal string Prefab;
            internal int Amount;
        }

        /// <summary>
        /// Outcome of Deliver for one entry. While the loops run, Received, Dropped and Undelivered
        /// always add up to the entry's amount.
        /// </summary>
        internal sealed class DeliveryResult
        {
            internal string Name;
            internal int Received;
            internal int Dropped;
            internal int Undelivered;
        }

        /// <summary>
        /// Tombstones keyed by monster ZDOID, written just before the server destroys a configured
        /// monster's ZDO.
        /// </summary>
        private static readonly Dictionary<ZDOID, MonsterState> Destroyed = new Dictionary<ZDOID, MonsterState>();
        /// <summary>
        /// Monsters whose death has already paid out loot, with the time it was processed; this
        /// blocks a second payout for the same death.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> ProcessedDeaths = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Guard on the owning client so that each monster's death is reported at most once, even
        /// if OnDeath runs again.
        /// </summary>
        private static readonly HashSet<ZDOID> ReportedDeaths = new HashSet<ZDOID>();
        /// <summary>
        /// Grant ids already claimed on this client. GrantOrder holds them in arrival order, so the
        /// oldest is forgotten once more than 8192 are held.
        /// </summary>
        private static readonly HashSet<string> ReceivedGrants = new HashSet<string>();
        private static readonly Queue<string> GrantOrder = new Queue<string>();
        /// <summary>
        /// Leading int of both packet formats; if it does not match, the reader throws.
        /// </summary>
        private const int Protocol = 1;
        /// <summary>
        /// Caps on the total items and stacks in one grant. MaxStacksPerGrant also limits the
        /// number of damage entries in a combat packet and the number of entries in a grant packet.
        /// </summary>
        internal const int MaxItemsPerGrant = 10000;
        internal const int MaxStacksPerGrant = 256;
        /// <summary>
        /// How long a tombstone, or a processed death whose ZDO is gone, stays before pruning
        /// removes it.
        /// </summary>
        private const float TombstoneSeconds = 120f;
        private static CustomRPC combatRpc;
        private static CustomRPC grantRpc;
        /// <summary>
        /// Raised by Clear; a grant coroutine that is waiting for the local player gives up
        /// delivery if this changes.
        /// </summary>
        private static int session = 0;
        /// <summary>
        /// Value of realtimeSinceStartup after which Update runs its next pruning pass.
        /// </summary>
        private static float nextPrune;
        /// <summary>
        /// False until InitializeNetwork runs and again after Shutdown; reporting, combat handling
        /// and grant handling all return early while it is false.
        /// </summary>
        private static bool active;

        /// <summary>
        /// Jotunn's AddRPC takes the server handler before the client handler. Combat reports are
        /// therefore handled only on the server and grants only on clients, and the other side
        /// ignores them.
        /// </summary>
        internal static void InitializeNetwork()
        {
            combatRpc = NetworkManager.Instance.AddRPC("MonsterCombatV1", ReceiveCombat, Ignore);
            grantRpc = NetworkManager.Instance.AddRPC("MonsterLootGrantV1", Ignore, ReceiveGrant);
            active = true;
        }

        /// <summary>
        /// True only for a non-player character that this peer owns and whose prefab has an entry
        /// in the current loot configuration snapshot.
        /// </summary>
        internal static bool IsConfiguredOwner(Character character)
        {
            if (!character || character.IsPlayer() || !character.IsOwner()) return false;
            var view = character.GetComponent<ZNetView>();
            if (view && view.IsValid() && Plugin.Instance?.LootConfig != null && Plugin.Instance.LootConfig.TryGetSnapshot(out var config))
                return config.MonsterDrops.ContainsKey(PrefabName(view));
            return false;
        }

        private static string PrefabName(ZNetView view)
        {
            var zdo = view ? view.GetZDO() : null;
            var prefab = zdo != null && ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            return prefab ? prefab.name : string.Empty;
        }

        /// <summary>
        /// Runs before Character.OnDeath, and only on the owner once health has reached zero or
        /// below. The local damage record is removed in finally, so it goes even if reporting
        /// throws.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (!IsConfiguredOwner(__instance) || __instance.GetHealth() > 0f) return;
            var zdoid = __instance.GetZDOID();
            if (!ReportedDeaths.Add(zdoid)) return;
            try
            {
                ReportCombat(zdoid, DamageTracker.GetLocal(zdoid), death: true);
            }
            catch (Exception ex)
            {
                Plugin.Instance?.LogLootError("Monster death reporting failed", ex);
            }
            finally { DamageTracker.RemoveLocal(zdoid); }
        }

        /// <summary>
        /// On the server or a host, the report is handled in-process with this peer's own UID as
        /// the sender, and that UID must match the monster's owner. Otherwise the report is packed
        /// and sent to the server peer, and quietly dropped if there is no server peer.
        /// </summary>
        internal static void ReportCombat(ZDOID monster, CombatUpdate update, bool death)
        {
            if (!active || !ZNet.instance || combatRpc == null) return;
            if (ZNet.instance.IsServer()) { HandleCombat(ZNet.GetUID(), monster, update, death); return; }
            var server = ZNet.instance.GetServerPeer();
            if (server != null) combatRpc.SendPackage(server.m_uid, WriteCombat(monster, update, death));
        }

        /// <summary>
        /// The fields must be written in exactly the order ReadCombat reads them. SetPos(0) rewinds
        /// the package so it is read from the start.
        /// </summary>
        internal static ZPackage WriteCombat(ZDOID monster, CombatUpdate update, bool death)
        {
            var package = new ZPackage();
            package.Write(Protocol); package.Write(monster); package.Write(death);
            package.Write(update.Epoch); package.Write(update.Sequence); package.Write(update.LastPlayer);
            package.Write(update.Damage.Count);
            foreach (var pair in update.Damage) { package.Write(pair.Key); package.Write(pair.Value); }
            package.SetPos(0); return package;
        }

        /// <summary>
        /// Throws on the first invalid field. Limits: packet size 16384 bytes, a 32-hex-digit GUID
        /// epoch, a non-negative sequence and 0 to 256 damage entries. Each entry needs a non-empty
        /// id and a finite positive total. The last hitter must be none or one of the damage keys,
        /// and no bytes may follow the last entry.
        /// </summary>
        internal static CombatUpdate ReadCombat(ZPackage input, out ZDOID monster, out bool death)
        {
            if (input == null || input.Size() > 16384 || input.ReadInt() != Protocol) throw new InvalidOperationException("Invalid combat protocol.");
            monster = input.ReadZDOID(); death = input.ReadBool();
            string epoch = input.ReadString();
            if (!Guid.TryParseExact(epoch, "N", out _)) throw new InvalidOperationException("Invalid combat epoch.");
            long sequence = input.ReadLong(); ZDOID lastPlayer = input.ReadZDOID();
            int count = input.ReadInt();
            if (monster == ZDOID.None || sequence < 0 || count < 0 || count > MaxStacksPerGrant) throw new InvalidOperationException("Invalid combat snapshot.");
            var damage = new Dictionary<ZDOID, double>();
            for (int i = 0; i < count; i++)
            {
                ZDOID key = input.ReadZDOID(); double value = input.ReadDouble();
                if (key == ZDOID.None || double.IsNaN(value) || double.IsInfinity(value) || value <= 0) throw new InvalidOperationException("Invalid damage total.");
                damage.Add(key, value);
            }
            if ((lastPlayer != ZDOID.None && !damage.ContainsKey(lastPlayer)) || input.GetPos() != input.Size())
                throw new InvalidOperationException("Invalid last hitter or trailing combat data.");
            return new CombatUpdate(epoch, sequence, lastPlayer, damage);
        }

        /// <summary>
        /// Server-side RPC handler; a malformed packet is logged and dropped rather than thrown out
        /// of the coroutine.
        /// </summary>
        private static IEnumerator ReceiveCombat(long sender, ZPackage package)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) yield break;
            try { var update = ReadCombat(package, out var monster, out bool death); HandleCombat(sender, monster, update, death); }
            catch (Exception ex) { Plugin.Instance?.LogLootError("Rejected combat report", ex); }
            yield break;
        }

        /// <summary>
        /// A report is used only if the monster has not been paid out yet, is still known (live or
        /// tombstoned), is configured, and was sent by its owner. A damage entry is kept if its id
        /// resolves to a ZDO with a playerID, or if the tracker already lists it as a contributor,
        /// so a player whose ZDO is gone still counts.
        /// </summary>
        private static void HandleCombat(long sender, ZDOID monster, CombatUpdate update, bool death)
        {
            if (!active || ProcessedDeaths.ContainsKey(monster) || Plugin.Instance?.LootConfig == null || !Plugin.Instance.LootConfig.TryGetSnapshot(out var config)) return;
            var owned = GetMonster(monster);
            if (owned == null || owned.Owner != sender || !config.MonsterDrops.TryGetValue(owned.Prefab, out var table)) return;
            var participants = new Dictionary<ZDOID, double>();
            foreach (var pair in update.Damage)
            {
                var player = ZDOMan.instance.GetZDO(pair.Key);
                if ((player != null && player.GetLong("playerID", 0L) != 0) || DamageTracker.HasContributor(monster, pair.Key)) participants.Add(pair.Key, pair.Value);
            }
            // If the last hitter was filtered out above, no last hitter is recorded, which leaves
            // LastHit mode with no recipient.
            var lastPlayer = participants.ContainsKey(update.LastPlayer) ? update.LastPlayer : ZDOID.None;
            var validated = new CombatUpdate(update.Epoch, update.Sequence, lastPlayer, participants);
            DamageTracker.AcceptSnapshot(monster, sender, validated, out bool valid);
            // Reports that are not deaths only update the tracker. A death is marked processed
            // before distribution, so an exception later on cannot lead to a second payout.
            if (!valid || !death) return;
            ProcessedDeaths.Add(monster, Time.realtimeSinceStartup);
            var damage = DamageTracker.Take(monster, lastPlayer);
            try
            {
                var candidates = GetCandidates();
                var mode = table.DistributionMode ?? Plugin.Instance.DefaultDistributionMode.Value;
                // Range is measured from the monster position held in the server's ZDO or
                // tombstone, not from anything in the packet.
                var recipients = SelectRecipients(candidates, damage, mode, owned.Position, Plugin.Instance.MaxParticipantDistance.Value);
                // If there is no recipient, or nothing is rolled, distribution ends but the death
                // stays marked as processed.
                if (recipients.Count == 0) return;
                var entries = RollLoot(table.Drops, owned.Level, Plugin.Instance.DropChanceMultiplierPerStar.Value, Plugin.Instance.DropAmountMultiplierPerStar.Value);
                if (entries.Count == 0) return;
                // Loot is rolled once and the same list goes to every recipient, so in EveryPlayer
                // mode each player gets a full copy.
                foreach (var recipient in recipients) SendGrant(recipient, entries);
            }
            catch (Exception ex) { Plugin.Instance?.LogLootError("Configured loot distribution failed", ex); }
        }

        /// <summary>
        /// Uses the live ZDO first, returning null if its prefab is not a non-player Character.
        /// Without a live ZDO, it falls back to a tombstone that is at most 120 seconds old.
        /// </summary>
        private static MonsterState GetMonster(ZDOID monster)
        {
            var zdo = ZDOMan.instance?.GetZDO(monster);
            if (zdo != null)
            {
                var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                if (!prefab || !prefab.GetComponent<Character>() || prefab.GetComponent<Player>()) return null;
                return new MonsterState { Owner = zdo.GetOwner(), Prefab = prefab.name, Level = zdo.GetInt("level", 1), Position = zdo.GetPosition(), Time = Time.realtimeSinceStartup };
            }
            return Destroyed.TryGetValue(monster, out var tombstone) && Time.realtimeSinceStartup - tombstone.Time <= TombstoneSeconds ? tombstone : null;
        }

        /// <summary>
        /// Collects the host's own living player, if there is one, and the character of each ready
        /// peer.
        /// </summary>
        private static List<Candidate> GetCandidates()
        {
            var result = new List<Candidate>();
            if (Player.m_localPlayer && !Player.m_localPlayer.IsDead()) AddCandidate(result, ZNet.GetUID(), Player.m_localPlayer.GetZDOID());
            foreach (var peer in ZNet.instance.GetPeers()) if (peer.IsReady()) AddCandidate(result, peer.m_uid, peer.m_characterID);
            return result;
        }

        /// <summary>
        /// Skips characters already added, and any character whose ZDO is missing, owned by another
        /// peer, flagged dead or without a playerID.
        /// </summary>
        private static void AddCandidate(List<Candidate> result, long peerId, ZDOID player)
        {
            if (player == ZDOID.None || result.Any(candidate => candidate.CharacterId == player)) return;
            var zdo = ZDOMan.instance.GetZDO(player);
            if (zdo == null || zdo.GetOwner() != peerId || zdo.GetBool("dead", false) || zdo.GetLong("playerID", 0L) == 0) return;
            result.Add(new Candidate { PeerId = peerId, CharacterId = player, Position = zdo.GetPosition() });
        }

        /// <summary>
        /// Drops candidates out of range by comparing squared distances. For example, a limit of 40
        /// gives 1600, so a candidate offset by 30, 0, 30 (1800) is excluded. The rest are sorted
        /// by UserID and then ID, which fixes the order for EveryPlayer; because OrderByDescending
        /// is stable, damage ties also go to the lowest id. LastHit returns at most the last
        /// hitter. Any other mode returns the in-range candidate with the most damage, or nobody if
        /// no one in range dealt damage.
        /// </summary>
        internal static List<Candidate> SelectRecipients(IEnumerable<Candidate> candidates, DamageSnapshot damage, DistributionMode mode, Vector3 position, float distance)
        {
            double squared = (double)distance * distance;
            var eligible = candidates.Where(candidate => SquaredDistance(candidate.Position, position) <= squared).OrderBy(candidate => candidate.CharacterId.UserID).ThenBy(candidate => candidate.CharacterId.ID).ToList();
            if (mode == DistributionMode.EveryPlayer) return eligible;
            if (mode == DistributionMode.LastHit) return eligible.Where(candidate => candidate.CharacterId == damage.LastPlayer).Take(1).ToList();
            return eligible.Where(candidate => damage.Damage.ContainsKey(candidate.CharacterId)).OrderByDescending(candidate => damage.Damage[candidate.CharacterId]).Take(1).ToList();
        }

        private static double SquaredDistance(Vector3 a, Vector3 b) { double dx = (double)a.x - b.x, dy = (double)a.y - b.y, dz = (double)a.z - b.z; return dx * dx + dy * dy + dz * dz; }

        /// <summary>
        /// Each star above level 1 adds perStar times the base chance, and the result is clamped to
        /// [0, 1]. For example, chance 0.2 at level 3 with perStar 0.5 gives 0.2 * (1 + 2 * 0.5) =
        /// 0.4. Levels below 1 count as zero stars.
        /// </summary>
        internal static double ScaleChance(float baseChance, int level, float perStar)
        {
            long stars = Math.Max(0L, level - 1L);
            return Math.Min(1d, Math.Max(0d, baseChance * (1d + stars * perStar)));
        }

        /// <summary>
        /// Uses the same star scaling as ScaleChance, rounded down: amount 3 at level 2 with
        /// perStar 0.5 gives floor(4.5) = 4. A result below 1, above MaxItemsPerGrant or not finite
        /// throws, which makes RollLoot skip that drop.
        /// </summary>
        internal static int ScaleAmount(int amount, int level, float perStar)
        {
            long stars = Math.Max(0L, level - 1L);
            var result = Math.Floor(amount * (1d + stars * perStar));
            if (double.IsNaN(result) || double.IsInfinity(result) || result < 1 || result > MaxItemsPerGrant) throw new OverflowException($"Scaled loot amount must be in [1, {MaxItemsPerGrant}].");
            return (int)result;
        }

        /// <summary>
        /// A chance of 1 or more always succeeds and a chance of 0 or less never does, whatever the
        /// sample. Otherwise the sample must be strictly below the chance.
        /// </summary>
        internal static bool SuccessfulRoll(double chance, double sample) => chance >= 1 || (chance > 0 && sample < chance);

        /// <summary>
        /// Works out how many items are left after one AddItem call. A full add removes the whole
        /// chunk. A partial add removes the chunk minus what was left uninserted: remaining 50,
        /// chunk 20 and 5 left over gives 35. Values outside these bounds throw instead of
        /// corrupting the count.
        /// </summary>
        internal static int RemainingAfterInsertion(int remaining, int chunk, bool added, int uninserted)
        {
            if (chunk < 1 || chunk > remaining || (!added && (uninserted < 0 || uninserted > chunk))) throw new InvalidOperationException("Inventory returned an invalid remainder.");
            return remaining - (added ? chunk : chunk - uninserted);
        }

        /// <summary>
        /// Rolls each configured drop on its own. A failed roll is skipped, and a drop that throws
        /// is logged and skipped without affecting the others. Running totals cap the whole grant
        /// at MaxItemsPerGrant items and MaxStacksPerGrant stacks; a drop that would pass either
        /// cap is discarded, and earlier drops stay.
        /// </summary>
        private static List<GrantEntry> RollLoot(IReadOnlyList<LootEntryDto> drops, int level, float chanceScale, float amountScale)
        {
            var result = new List<GrantEntry>(); int totalItems = 0; long stackCount = 0;
            foreach (var drop in drops)
            {
                try
                {
                    double chance = ScaleChance(drop.Chance, level, chanceScale);
                    if (!SuccessfulRoll(chance, UnityEngine.Random.value)) continue;
                    var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(drop.ItemPrefab) : null;
                    if (!prefab || !prefab.GetComponent<ItemDrop>() || !prefab.GetComponent<ZNetView>()) throw new InvalidOperationException($"Configured item prefab '{drop.ItemPrefab}' is unavailable or is not a networked item.");
                    int scaledMin = ScaleAmount(drop.MinAmount, level, amountScale), scaledMax = ScaleAmount(drop.MaxAmount, level, amountScale);
                    // Unity's integer Range leaves out its upper bound, so + 1 lets scaledMax
                    // itself be rolled.
                    int amount = UnityEngine.Random.Range(scaledMin, scaledMax + 1);
                    if (totalItems + amount > MaxItemsPerGrant) throw new OverflowException("Loot grant exceeds the quantity safety limit.");
                    int maxStack = Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                    // Ceiling division: 250 items with a stack size of 100 need 3 stacks.
                    long stacks = ((long)amount + maxStack - 1) / maxStack;
                    if (stackCount + stacks > MaxStacksPerGrant) throw new OverflowException("Loot grant exceeds the stack safety limit.");
                    totalItems += amount; stackCount += stacks;
                    result.Add(new GrantEntry { Prefab = drop.ItemPrefab, Amount = amount });
                }
                catch (Exception ex) { Plugin.Instance?.LogLootError($"Skipped configured loot '{drop.ItemPrefab}'", ex); }
            }
            return result;
        }

        /// <summary>
        /// A recipient on the host gets items directly, with no id or RPC, and only if the local
        /// player is still that character. Any other recipient is sent a grant packet with a fresh
        /// id, which that client uses to reject duplicates.
        /// </summary>
        private static void SendGrant(Candidate recipient, List<GrantEntry> entries)
        {
            string id = Guid.NewGuid().ToString("N");
            bool fallback = Plugin.Instance.DropOnGroundIfInventoryFull.Value;
            if (recipient.PeerId == ZNet.GetUID())
            {
                if (Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == recipient.CharacterId) Deliver(Player.m_localPlayer, entries, fallback);
                return;
            }
            grantRpc.SendPackage(recipient.PeerId, WriteGrant(id, recipient.CharacterId, entries, fallback));
        }

        /// <summary>
        /// Fields must be written in exactly the order ReadGrant reads them.
        /// </summary>
        internal static ZPackage WriteGrant(string id, ZDOID player, IReadOnlyList<GrantEntry> entries, bool fallback)
        {
            var package = new ZPackage();
            package.Write(Protocol); package.Write(id); package.Write(player); package.Write(fallback); package.Write(entries.Count);
            foreach (var entry in entries) { package.Write(entry.Prefab); package.Write(entry.Amount); }
            package.SetPos(0); return package;
        }

        /// <summary>
        /// Throws on any value out of range. It rejects packets over 65536 bytes, a wrong protocol
        /// number, a non-GUID id and a missing target. It requires 1 to 256 entries, each with a
        /// non-blank prefab name of at most 128 characters. Amounts must stay within 1 to
        /// MaxItemsPerGrant, both per entry and in total, and no bytes may follow the last entry.
        /// </summary>
        internal static List<GrantEntry> ReadGrant(ZPackage input, out string id, out ZDOID player, out bool fallback)
        {
            if (input == null || input.Size() > 65536 || input.ReadInt() != Protocol) throw new InvalidOperationException("Invalid loot grant protocol.");
            id = input.ReadString(); player = input.ReadZDOID(); fallback = input.ReadBool();
            int count = input.ReadInt();
            if (!Guid.TryParseExact(id, "N", out _) || player == ZDOID.None || count < 1 || count > MaxStacksPerGrant) throw new InvalidOperationException("Invalid loot grant.");
            var entries = new List<GrantEntry>();
            int total = 0;
            for (int i = 0; i < count; i++)
            {
                string prefab = input.ReadString(); int amount = input.ReadInt();
                if (string.IsNullOrWhiteSpace(prefab) || prefab.Length > 128 || amount < 1 || amount > MaxItemsPerGrant || total + amount > MaxItemsPerGrant) throw new InvalidOperationException("Invalid grant entry.");
                total += amount; entries.Add(new GrantEntry { Prefab = prefab, Amount = amount });
            }
            if (input.GetPos() != input.Size()) throw new InvalidOperationException("Trailing grant data.");
            return entries;
        }

        /// <summary>
        /// Client handler that accepts packets only from the connected server peer. It waits up to
        /// 10 seconds for a local player to exist, and stops early if Clear changes the session.
        /// Delivery is abandoned unless the local player is owned here and is the targeted
        /// character.
        /// </summary>
        private static IEnumerator ReceiveGrant(long sender, ZPackage package)
        {
            if (!active || !ZNet.instance || ZNet.instance.IsServer() || sender == 0 || sender != (ZNet.instance.GetServerPeer()?.m_uid ?? 0L)) yield break;
            List<GrantEntry> entries; string id; ZDOID target; bool fallback;
            try { entries = ReadGrant(package, out id, out target, out fallback); } catch (Exception ex) { Plugin.Instance?.LogLootError("Rejected loot grant", ex); yield break; }
            if (ReceivedGrants.Contains(id)) yield break;
            int observedSession = session; float timeout = Time.realtimeSinceStartup + 10f;
            while (!Player.m_localPlayer && observedSession == session && Time.realtimeSinceStartup < timeout) yield return null;
            var local = Player.m_localPlayer;
            if (!active || observedSession != session || !local || !local.IsOwner() || local.GetZDOID() != target) yield break;
            // The id is claimed only after the wait and the target checks, so a grant that was
            // abandoned is not recorded. The claim also catches a duplicate that was claimed while
            // this coroutine waited.
            if (!TryClaimGrant(id)) yield break;
            try { Deliver(local, entries, fallback); } catch (Exception ex) { Plugin.Instance?.LogLootError("Loot grant delivery failed", ex); }
        }

        /// <summary>
        /// Returns false for an id that is already held. The oldest id is dropped once more than
        /// 8192 are held, so a duplicate that arrives after that many newer grants is accepted
        /// again.
        /// </summary>
        internal static bool TryClaimGrant(string id)
        {
            if (!ReceivedGrants.Add(id)) return false;
            GrantOrder.Enqueue(id);
            if (GrantOrder.Count > 8192) ReceivedGrants.Remove(GrantOrder.Dequeue());
            return true;
        }

        /// <summary>
        /// Inserts each entry in chunks of at most one stack. Insertion stops when the player dies,
        /// CanAddItem refuses, or an add is only partial. Whatever is left is dropped on the ground
        /// in stack-sized pieces when fallback is set, and otherwise reported as not collected. An
        /// error in one entry is logged and the next entry still runs.
        /// </summary>
        internal static List<DeliveryResult> Deliver(Player player, IReadOnlyList<GrantEntry> entries, bool fallback, bool showOverflowMessages = true)
        {
            var results = new List<DeliveryResult>();
            foreach (var entry in entries)
            {
                var result = new DeliveryResult { Name = entry.Prefab, Undelivered = entry.Amount };
                results.Add(result);
                try
                {
                    var prefab = ObjectDB.instance.GetItemPrefab(entry.Prefab);
                    var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                    if (!item || !prefab.GetComponent<ZNetView>()) throw new InvalidOperationException($"Loot item '{entry.Prefab}' is unavailable on the recipient.");
                    result.Name = ItemName(item);
                    var inventory = player.GetInventory();
                    int remaining = entry.Amount; int maxStack = Math.Max(1, item.m_itemData.m_shared.m_maxStackSize);
                    while (remaining > 0 && !player.IsDead())
                    {
                        int amount = Math.Min(remaining, maxStack);
                        var data = item.m_itemData.Clone(); data.m_stack = amount; data.m_dropPrefab = prefab; data.m_equipped = false;
                        if (!inventory.CanAddItem(data, 1)) break;
                        bool added = inventory.AddItem(data);
                        // data.m_stack is read after AddItem as the count left uninserted when the
                        // add was only partial.
                        int before = remaining; remaining = RemainingAfterInsertion(remaining, amount, added, data.m_stack); result.Received += before - remaining; result.Undelivered = remaining;
                        if (!added) break;
                    }
                    if (result.Received > 0 && Plugin.Instance?.ShowLootNotification?.Value == true)
                        player.Message(MessageHud.MessageType.TopLeft, $"Received {result.Received} {result.Name}");
                    if (remaining <= 0) continue;
                    if (fallback)
                    {
                        int full = remaining;
                        while (remaining > 0)
                        {
                            int amount = Math.Min(remaining, maxStack);
                            var data = item.m_itemData.Clone(); data.m_dropPrefab = prefab; data.m_stack = amount;
                            // Items spawn just above and in front of the player. If a spawn fails,
                            // it throws and the items not yet dropped stay counted in Undelivered.
                            if (!ItemDrop.DropItem(data, amount, player.transform.position + Vector3.up * 0.3f + player.transform.forward * 0.5f, Quaternion.identity)) throw new InvalidOperationException("Ground item creation failed.");
                            remaining -= amount; result.Dropped += amount; result.Undelivered = remaining;
                        }
                        if (showOverflowMessages) player.Message(MessageHud.MessageType.Center, $"Inventory full. {full} {ItemName(item)} dropped at your feet.");
                    }
                    else if (showOverflowMessages) player.Message(MessageHud.MessageType.Center, $"Inventory full. {remaining} {ItemName(item)} could not be collected.");
                }
                catch (Exception ex) { Plugin.Instance?.LogLootError($"Failed to deliver '{entry.Prefab}'", ex); }
            }
            return results;
        }

        private static string ItemName(ItemDrop item) => Localization.instance != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : item.m_itemData.m_shared.m_name;
        private static IEnumerator Ignore(long sender, ZPackage package) { yield break; }

        /// <summary>
        /// Prunes at most once every 30 seconds. A processed death is forgotten only when it is
        /// past the 120-second window and its ZDO is gone, so a monster that still exists cannot
        /// pay out twice. Tracker data is kept for monsters with a live ZDO or a tombstone, and
        /// report guards are removed once their ZDO disappears.
        /// </summary>
        internal static void Update()
        {
            if (!ZNet.instance || ZDOMan.instance == null || Time.realtimeSinceStartup < nextPrune) return;
            nextPrune = Time.realtimeSinceStartup + 30f;
            float now = Time.realtimeSinceStartup;
            foreach (var pair in Destroyed.Where(pair => now - pair.Value.Time > TombstoneSeconds).ToArray()) Destroyed.Remove(pair.Key);
            foreach (var pair in ProcessedDeaths.Where(pair => now - pair.Value > TombstoneSeconds && ZDOMan.instance.GetZDO(pair.Key) == null).ToArray()) ProcessedDeaths.Remove(pair.Key);
            DamageTracker.Prune(id => ZDOMan.instance.GetZDO(id) != null || Destroyed.ContainsKey(id));
            ReportedDeaths.RemoveWhere(id => ZDOMan.instance.GetZDO(id) == null);
        }

        /// <summary>
        /// Raising session makes grant coroutines that are still waiting give up, and setting
        /// nextPrune to 0 lets the next Update prune straight away.
        /// </summary>
        internal static void Clear()
        {
            session++; Destroyed.Clear(); ProcessedDeaths.Clear(); ReportedDeaths.Clear(); ReceivedGrants.Clear(); GrantOrder.Clear(); nextPrune = 0; DamageTracker.Clear();
        }

        /// <summary>
        /// Clears all state and drops the RPC handles; active stays false until InitializeNetwork
        /// runs again.
        /// </summary>
        internal static void Shutdown()
        {
            active = false; Clear(); combatRpc = null; grantRpc = null;
        }

        /// <summary>
        /// On the server, snapshots a configured monster just before its ZDO is removed.
        /// HandleCombat can then check owner, prefab, level and position for a death report that
        /// arrives afterwards. __0 is the ZDOID being destroyed.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO", new Type[] { typeof(ZDOID) })]
        internal static class DestroyedZdoPatch
        {
            private static void Prefix(ZDOID __0)
            {
                if (!ZNet.instance || !ZNet.instance.IsServer()) return;
                var state = GetMonster(__0);
                if (state != null && Plugin.Instance?.LootConfig != null && Plugin.Instance.LootConfig.TryGetSnapshot(out var config) && config.MonsterDrops.ContainsKey(state.Prefab)) Destroyed[__0] = state;
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        internal static class VanillaDropPatch
        {
            /// <summary>
            /// Returning false skips the original method and yields an empty drop list. This
            /// happens only for a configured non-player monster whose table sets
            /// KeepVanillaDropsOnGround to false. A missing value counts as true and keeps the
            /// vanilla drops.
            /// </summary>
            private static bool Prefix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
            {
                var character = __instance.GetComponent<Character>();
                var view = __instance.GetComponent<ZNetView>();
                if (!character || character.IsPlayer() || !view || Plugin.Instance?.LootConfig == null || !Plugin.Instance.LootConfig.TryGetSnapshot(out var config) || !config.MonsterDrops.TryGetValue(PrefabName(view), out var table) || (table.KeepVanillaDropsOnGround ?? true)) return true;
                __result = new List<KeyValuePair<GameObject, int>>();
                return false;
            }
        }
    }
}
