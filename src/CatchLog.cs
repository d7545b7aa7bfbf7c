using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimDeepWaters
{
    // Per-player catch log: how many of each species caught, biggest catch
    // per fish. Stored as paired strings in the player's Custom Data dict
    // (saved per character) - "id:count:bestKg;id:count:bestKg;...".
    internal static class CatchLog
    {
        /// <summary>
        /// Custom Data key holding the serialised log; renaming it leaves every existing character
        /// with an empty log.
        /// </summary>
        private const string Key = "vdw_catchlog";

        /// <summary>
        /// One-entry parse cache shared by all players. A hit needs the stored string to match
        /// exactly, so any Save that changes the text forces a fresh parse.
        /// </summary>
        private static string _lastRaw;

        private static Dictionary<string, CatchEntry> _lastParsed;

        public static Dictionary<string, CatchEntry> Load(Player player)
        {
            var result = new Dictionary<string, CatchEntry>();
            // A missing player or missing custom data gives an empty log, not an exception.
            if (player == null || player.m_customData == null)
            {
                return result;
            }

            if (!player.m_customData.TryGetValue(Key, out string raw) || string.IsNullOrEmpty(raw))
            {
                return result;
            }

            // Nothing changed since the last parse: hand out a copy of the
            // cached result instead of re-splitting the string.
            if (raw == _lastRaw && _lastParsed != null)
            {
                // A new dictionary on each call, so callers can add keys without altering the
                // cached one.
                return new Dictionary<string, CatchEntry>(_lastParsed);
            }

            // Empty tokens, such as those left by a trailing or doubled ';', are skipped.
            foreach (string token in raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = token.Split(':');
                // Tokens without exactly three fields, or with numbers that won't parse, are
                // dropped silently. An id containing ':' therefore never survives a reload.
                if (parts.Length == 3
                    && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count)
                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float best))
                {
                    // If an id appears twice, the later token wins.
                    result[parts[0]] = new CatchEntry { Count = count, BestKg = best };
                }
            }
            _lastRaw = raw;
            _lastParsed = new Dictionary<string, CatchEntry>(result);
            return result;
        }

        /// <summary>
        /// Empty data writes an empty string, which Load reads back as an empty log.
        /// </summary>
        private static void Save(Player player, Dictionary<string, CatchEntry> data)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, CatchEntry> kv in data)
            {
                if (sb.Length > 0)
                {
                    sb.Append(';');
                }

                // Invariant culture keeps '.' as the decimal mark so Load parses it in any locale.
                // Best weight is kept to two decimals: 3.456 kg is saved as "3.46", and after a
                // reload a 3.455 kg catch no longer beats it.
                sb.Append(kv.Key).Append(':')
                  .Append(kv.Value.Count.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(kv.Value.BestKg.ToString("0.00", CultureInfo.InvariantCulture));
            }
            player.m_customData[Key] = sb.ToString();
        }

        // --- Milestone rewards ---
        // Which reward batches a player has already collected, per character.
        private const string RewardsKey = "vdw_rewards";

        // A milestone's Species threshold is how many different fish the
        // player must have caught. Species == -1 means every fish in the
        // roster; that number moves with the roster, so it isn't hard-coded.
        private const int AllSpecies = -1;

        // Reward batches, ascending; each label matches its item list.
        private static readonly Milestone[] Milestones =
        {
            new Milestone { Species = 5, Label = "3 Small Hooks", Items = new[] { ("VDW_Hook_small", 3) } },
            new Milestone { Species = 10, Label = "2 Angler's Meads", Items = new[] { ("VDW_Buff_angler_medium", 2) } },
            new Milestone { Species = 15, Label = "2 Chum Buckets and a Lantern Float", Items = new[] { ("VDW_Buff_chum_basic", 2), ("VDW_Buff_lantern_float", 1) } },
            new Milestone { Species = 20, Label = "3 Large Hooks and 10 Shrimp Bait", Items = new[] { ("VDW_Hook_large", 3), ("VDW_Bait_shrimp", 10) } },
            new Milestone { Species = 25, Label = "2 Steady-Hand Tonics", Items = new[] { ("VDW_Buff_steady_medium", 2) } },
            new Milestone { Species = 30, Label = "a Trophy Fin and 500 coins", Items = new[] { ("VDW_Mat_trophy", 1), ("Coins", 500) } },
            new Milestone { Species = 35, Label = "1,000 coins", Items = new[] { ("Coins", 1000) } },
            new Milestone { Species = AllSpecies, Label = "the Pearl of Njord", Items = new[] { ("VDW_Buff_relic_pearl", 1) } },
        };

        // Species needed to unlock a batch - read off the milestone itself,
        // since special milestones aren't tied to a fixed number.
        private static int Needed(Milestone m) => m.Species == AllSpecies ? ContentRegistry.Fish.Count : m.Species;

        /// <summary>
        /// Claimed batches are stored as comma-separated Species values, e.g. "5,10,-1".
        /// </summary>
        private static HashSet<string> Claimed(Player player)
        {
            if (!player.m_customData.TryGetValue(RewardsKey, out string raw) || string.IsNullOrEmpty(raw))
            {
                return new HashSet<string>();
            }
            return new HashSet<string>(raw.Split(','));
        }

        // Grants every milestone batch the player has qualified for but
        // not yet collected. Returns the batches claimed, for a message.
        public static List<string> ClaimRewards(Player player)
        {
            var granted = new List<string>();
            // Counts distinct ids in the log, including entries whose count was set to zero.
            int caught = Load(player).Count;
            HashSet<string> collected = Claimed(player);
            foreach (Milestone m in Milestones)
            {
                // The claim key is the Species value, so the all-fish batch is stored as "-1".
                // Changing a milestone's number makes that batch claimable again.
                string key = m.Species.ToString(CultureInfo.InvariantCulture);
                if (collected.Contains(key) || caught < Needed(m))
                {
                    continue;
                }
                foreach ((string item, int amount) in m.Items)
                {
                    // An item whose prefab can't be found is skipped, yet the batch is still
                    // marked claimed below.
                    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(item)?.GetComponent<ItemDrop>() : null;
                    if (prefab == null)
                    {
                        continue;
                    }
                    // Room is checked for the whole amount. If it doesn't fit, the full stack is
                    // dropped one unit above the player instead.
                    if (player.GetInventory().CanAddItem(prefab.m_itemData, amount))
                    {
                        player.GetInventory().AddItem(item, amount, 1, 0, 0L, "", false, false);
                    }
                    else
                    {
                        Drops.Spawn(prefab, amount, player.transform.position + Vector3.up);
                    }
                }
                collected.Add(key);
                granted.Add($"Catch log: {Needed(m)} species! You receive {m.Label}.");
            }
            // Written back on every call, even when nothing new was granted.
            player.m_customData[RewardsKey] = string.Join(",", collected);
            return granted;
        }

        // All batches in ascending order, each with whether it's been
        // collected - for the catch log page.
        public static List<(string Threshold, string Label, bool Claimed)> Ladder(Player player)
        {
            HashSet<string> claimed = Claimed(player);
            return Milestones.Select(m => (
                m.Species == AllSpecies ? "All" : m.Species.ToString(CultureInfo.InvariantCulture),
                m.Label,
                claimed.Contains(m.Species.ToString(CultureInfo.InvariantCulture)))).ToList();
        }

        // Records a catch. Returns whether this is a new species for the
        // player and whether it beat their personal best weight.
        public static void Record(Player player, string fishId, float weightKg, out bool newSpecies, out bool newRecord)
        {
            Dictionary<string, CatchEntry> data = Load(player);
            newSpecies = !data.TryGetValue(fishId, out CatchEntry entry);
            newRecord = false;
            if (entry == null)
            {
                entry = new CatchEntry { Count = 0, BestKg = 0f };
                data[fishId] = entry;
            }
            entry.Count++;
            // Only a repeat species counts as a record - the first catch of
            // anything is a milestone, not a personal best.
            if (weightKg > entry.BestKg)
            {
                // Best weight starts at 0, so a first catch with a positive weight sets it but
                // never reports a record. A weight equal to the best isn't a record either.
                newRecord = !newSpecies;
                entry.BestKg = weightKg;
            }
            Save(player, data);
        }

        // Corrects a fish's catch count.
        public static void SetCount(Player player, string fishId, int count)
        {
            Dictionary<string, CatchEntry> data = Load(player);
            if (!data.TryGetValue(fishId, out CatchEntry entry))
            {
                entry = new CatchEntry { Count = 0, BestKg = 0f };
                data[fishId] = entry;
            }
            // Negative counts are stored as 0; the entry stays in the log and still counts as a
            // caught species.
            entry.Count = Mathf.Max(0, count);
            Save(player, data);
        }

        private sealed class Milestone
        {
            public int Species;

            public string Label = "";

            public (string, int)[] Items = Array.Empty<(string, int)>();
        }
    }
}
