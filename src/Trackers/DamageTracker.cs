/*
 * Tracks how much health players take off configured creatures, in two layers. The local layer,
 * fed by the ApplyDamage patch, keeps cumulative damage per player for each creature, with a
 * random epoch and a rising sequence. It hands out immutable CombatUpdate copies that are reported
 * through CharacterDropPatch. The server layer keeps one update per owner and epoch, accepting
 * only newer ones whose totals never shrink; Take sums the stored segments into a DamageSnapshot
 * and forgets the creature. Every access to both dictionaries goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using HarmonyLib;

namespace RenneNex.Trackers
{
    public static class DamageTracker
    {
        /// <summary>
        /// Caps both the distinct players in a local record and the segments in a server record.
        /// </summary>
        internal const int MaxContributors = 256;
        private static readonly object Gate = new object();
        private static readonly Dictionary<ZDOID, LocalRecord> Local = new Dictionary<ZDOID, LocalRecord>();
        private static readonly Dictionary<ZDOID, ServerRecord> Server = new Dictionary<ZDOID, ServerRecord>();

        private sealed class LocalRecord
        {
            /// <summary>
            /// Each new record gets a fresh epoch, so after RemoveLocal or Clear the restarted
            /// sequence forms a separate server segment instead of looking older.
            /// </summary>
            internal readonly string Epoch = Guid.NewGuid().ToString("N");
            internal long Sequence;
            internal ZDOID LastPlayer;
            internal readonly Dictionary<ZDOID, double> Damage = new Dictionary<ZDOID, double>();
        }

        private sealed class ServerRecord
        {
            internal readonly Dictionary<string, CombatUpdate> Segments = new Dictionary<string, CombatUpdate>();
        }

        /// <summary>
        /// Sequence and LastPlayer advance on every call, even when the damage is not counted
        /// because there is no player or the amount is non-positive or not finite. Example: player
        /// A hits for 30, then 20, giving Damage[A] = 50 and Sequence 2.
        /// </summary>
        internal static CombatUpdate RecordLocal(ZDOID monster, ZDOID player, double damage)
        {
            lock (Gate)
            {
                if (!Local.TryGetValue(monster, out LocalRecord record))
                    Local.Add(monster, record = new LocalRecord());
                record.Sequence++;
                record.LastPlayer = player;
                if (player != ZDOID.None && damage > 0 && !double.IsNaN(damage) && !double.IsInfinity(damage))
                {
                    // Once 256 players are recorded, a newcomer's hit is not counted and
                    // LastPlayer is set to None.
                    if (record.Damage.Count >= MaxContributors && !record.Damage.ContainsKey(player))
                    {
                        record.LastPlayer = ZDOID.None;
                        return Copy(record);
                    }
                    record.Damage.TryGetValue(player, out double old);
                    record.Damage[player] = old + damage;
                }
                return Copy(record);
            }
        }

        /// <summary>
        /// Creates an empty record if none exists, so the caller still gets an epoch that later
        /// hits will continue.
        /// </summary>
        internal static CombatUpdate GetLocal(ZDOID monster)
        {
            lock (Gate)
            {
                if (!Local.TryGetValue(monster, out LocalRecord record))
                    Local.Add(monster, record = new LocalRecord());
                return Copy(record);
            }
        }

        /// <summary>
        /// The dictionary is copied by CombatUpdate, so later hits do not change an update already
        /// handed out.
        /// </summary>
        private static CombatUpdate Copy(LocalRecord record)
        {
            return new CombatUpdate(record.Epoch, record.Sequence, record.LastPlayer, record.Damage);
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage", new[] {
            typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) })]
        internal static class ApplyDamagePatch
        {
            internal sealed class HitState
            {
                internal ZDOID Monster;
                internal ZDOID Player;
                internal float Before;
            }

            // Runs last among prefixes, so health is read just before ApplyDamage. Only live
            // creatures accepted by IsConfiguredOwner are tracked; non-player attackers are
            // recorded as None.
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit, out HitState __state)
            {
                __state = null;
                if (!Patches.CharacterDropPatch.IsConfiguredOwner(__instance) || __instance.IsDead() || hit == null)
                    return;
                __state = new HitState
                {
                    Monster = __instance.GetZDOID(),
                    Player = hit.GetAttacker() is Player player ? player.GetZDOID() : ZDOID.None,
                    Before = __instance.GetHealth()
                };
            }

            private static void Postfix(Character __instance, HitState __state)
            {
                // The Unity check skips creatures destroyed during the hit.
                if (__state == null || !__instance)
                    return;
                // Damage comes from the health drop, not from HitData, so it reflects what was
                // actually removed.
                double doneDamage = EffectiveDamage(__state.Before, __instance.GetHealth());
                if (doneDamage <= 0)
                    return;
                try
                {
                    CombatUpdate update = RecordLocal(__state.Monster, __state.Player, doneDamage);
                    Patches.CharacterDropPatch.ReportCombat(__state.Monster, update, false);
                }
                catch (Exception exception)
                {
                    // Errors are logged so they do not escape into ApplyDamage.
                    Plugin.Instance?.LogLootError("Damage reporting failed", exception);
                }
            }
        }

        internal static bool AcceptSnapshot(ZDOID monster, long owner, CombatUpdate update)
            => AcceptSnapshot(monster, owner, update, out _);

        /// <summary>
        /// Segments are keyed by owner and epoch. An equal or older sequence is refused, with valid
        /// true only for an exact repeat of the stored update. A newer update is refused if any
        /// player's total is missing or lower. A new segment is refused once the cap is reached.
        /// Example: stored seq 3 {A:50}, incoming seq 4 {A:40} returns false, valid false.
        /// </summary>
        internal static bool AcceptSnapshot(ZDOID monster, long owner, CombatUpdate update, out bool valid)
        {
            lock (Gate)
            {
                valid = false;
                if (!Server.TryGetValue(monster, out ServerRecord record))
                    Server.Add(monster, record = new ServerRecord());
                string key = owner + ":" + update.Epoch;
                if (record.Segments.TryGetValue(key, out CombatUpdate previous) && previous.Sequence >= update.Sequence)
                {
                    valid = previous.Sequence == update.Sequence
                        && previous.LastPlayer == update.LastPlayer
                        && previous.Damage.Count == update.Damage.Count
                        && previous.Damage.All(entry => update.Damage.TryGetValue(entry.Key, out double value)
                            && value == entry.Value);
                    return false; // Exact duplicate or older segment.
                }
                if (previous != null)
                    foreach (var entry in previous.Damage)
                        if (!update.Damage.TryGetValue(entry.Key, out double value) || value < entry.Value)
                            return false;
                if (record.Segments.Count >= MaxContributors && previous == null)
                    return false;
                record.Segments[key] = update;
                valid = true;
                return true;
            }
        }

        /// <summary>
        /// Sums every segment per player and removes the server record; local records are
        /// untouched. Example: {A:50} and {A:20, B:10} give {A:70, B:10}.
        /// </summary>
        internal static DamageSnapshot Take(ZDOID monster, ZDOID lastPlayer)
        {
            lock (Gate)
            {
                var totals = new Dictionary<ZDOID, double>();
                if (Server.TryGetValue(monster, out ServerRecord record))
                    foreach (CombatUpdate update in record.Segments.Values)
                        foreach (var entry in update.Damage)
                        {
                            totals.TryGetValue(entry.Key, out double value);
                            totals[entry.Key] = value + entry.Value;
                        }
                Server.Remove(monster);
                return new DamageSnapshot(lastPlayer, totals);
            }
        }

        internal static void RemoveLocal(ZDOID monster)
        {
            lock (Gate)
                Local.Remove(monster);
        }

        internal static bool HasContributor(ZDOID monster, ZDOID player)
        {
            lock (Gate)
                return Server.TryGetValue(monster, out ServerRecord record)
                    && record.Segments.Values.Any(segment => segment.Damage.ContainsKey(player));
        }

        /// <summary>
        /// Keys are copied with ToArray before removal, so the dictionaries are not changed while
        /// being enumerated.
        /// </summary>
        internal static void Prune(Func<ZDOID, bool> retain)
        {
            lock (Gate)
            {
                foreach (ZDOID id in Local.Keys.Where(id => !retain(id)).ToArray())
                    Local.Remove(id);
                foreach (ZDOID id in Server.Keys.Where(id => !retain(id)).ToArray())
                    Server.Remove(id);
            }
        }

        public static void Clear()
        {
            lock (Gate)
            {
                Local.Clear();
                Server.Clear();
            }
        }

        /// <summary>
        /// The health drop is clamped to between 0 and the health before the hit, so overkill and
        /// healing add nothing. Example: 30 before and -20 after gives 30; 10 before and 15 after
        /// gives 0.
        /// </summary>
        internal static double EffectiveDamage(double before, double after)
        {
            if (double.IsNaN(before) || double.IsInfinity(before)
                || double.IsNaN(after) || double.IsInfinity(after))
                return 0;
            return Math.Max(0, Math.Min(Math.Max(0, before), before - after));
        }
    }

    internal sealed class CombatUpdate
    {
        internal string Epoch { get; }
        internal long Sequence { get; }
        internal ZDOID LastPlayer { get; }
        internal IReadOnlyDictionary<ZDOID, double> Damage { get; }

        internal CombatUpdate(string epoch, long sequence, ZDOID lastPlayer, IDictionary<ZDOID, double> damage)
        {
            Epoch = epoch;
            Sequence = sequence;
            LastPlayer = lastPlayer;
            // The damage is copied into a new dictionary and wrapped read-only, so the caller's
            // dictionary can keep changing.
            Damage = new ReadOnlyDictionary<ZDOID, double>(new Dictionary<ZDOID, double>(damage));
        }
    }

    public sealed class DamageSnapshot
    {
        public ZDOID LastPlayer { get; }
        public IReadOnlyDictionary<ZDOID, double> Damage { get; }

        internal DamageSnapshot(ZDOID lastPlayer, IDictionary<ZDOID, double> damage)
        {
            LastPlayer = lastPlayer;
            // Copied the same way, so the summed totals cannot be changed through the snapshot.
            Damage = new ReadOnlyDictionary<ZDOID, double>(new Dictionary<ZDOID, double>(damage));
        }
    }
}
