/*
 * Registers two cheat console commands with Jotunn's CommandManager and implements them as nested
 * ConsoleCommand classes. vdw_give turns a typed id into a prefab name by trying rods, hooks,
 * tackle boxes, coolers, tackle, buffs, baits and fish in a fixed order, then checks that
 * ZNetScene has that prefab as an item and adds it to the local player's inventory. vdw_debug
 * branches on its first argument. It sets one-shot flags on FishingController, edits the local
 * player's rank, mastery, catch log and reward data, tunes relic visuals, starts the pose
 * recorder, and prints listings from the content registries. Both commands read the shared static
 * registries such as ContentRegistry, FishingBuffs, TackleBoxes and Coolers.
 */
using System;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace ValheimDeepWaters
{
    internal static class CommandRegistry
    {
        /// <summary>
        /// Adds one instance of each command to Jotunn's console command manager.
        /// </summary>
        public static void Initialize()
        {
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new VdwGiveCommand());
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new VdwDebugCommand());
        }

        /// <summary>
        /// Turns one typed id into one prefab name and gives the local player a stack of it.
        /// IsCheat marks the command as a cheat.
        /// </summary>
        private class VdwGiveCommand : ConsoleCommand
        {
            public override string Name => "vdw_give";
            public override bool IsCheat => true;
            public override string Help =>
                "Give Deep Waters fishing content. Usage: vdw_give [rod|rod_<id>|hook_<id>|tackle_<id>|tacklebox_t1..t4|cooler_c1..c3|buff_<id>|bait_id|fish_id] [amount]  (ids come from vdw_debug listrods / listhooks / listbuffs / listbait / listfish)";

            public override void Run(string[] args)
            {
                if (args.Length < 1)
                {
                    Console.instance.Print("Usage: vdw_give rod 1 | vdw_give worm 20 | vdw_give trout 1");
                    return;
                }

                Player player = Player.m_localPlayer;
                if (player == null) return;

                string what = args[0];
                int amount = 1;
                // When the amount fails to parse, TryParse leaves it at 0, and Math.Max below
                // raises that to 1. So "vdw_give worm abc" and "vdw_give worm -5" both give one.
                if (args.Length >= 2) int.TryParse(args[1], out amount);
                amount = Math.Max(1, amount);

                string prefabName;
                RodDefinition rod = null;

                // Plain "rod" takes the first rod in registry order. If there are no rods, rod
                // stays null and the argument falls through to the checks below.
                if (what.Equals("rod", StringComparison.OrdinalIgnoreCase))
                {
                    rod = ContentRegistry.Rods.FirstOrDefault();
                }
                else if (what.StartsWith("rod_", StringComparison.OrdinalIgnoreCase))
                {
                    // Substring(4) cuts off "rod_" and the rest is compared with each rod Id
                    // ignoring case.
                    rod = ContentRegistry.Rods.FirstOrDefault(r => r.Id.Equals(what.Substring(4), StringComparison.OrdinalIgnoreCase));
                }

                // Checks run in this order, and the first match sets the prefab name. Hook, tackle
                // and buff suffixes are passed unchanged to ContainsKey and into the name. Tackle
                // box and cooler suffixes are matched ignoring case and lowercased, so "cooler_C2"
                // becomes "VDW_Cooler_c2". Baits and fish take the whole argument with no prefix.
                // A fish uses the name of its registered item object when FishItems has one, and
                // otherwise a built "VDW_Fish_" name.
                if (rod != null) prefabName = ContentRegistry.RodPrefabName(rod);
                else if (what.StartsWith("hook_", StringComparison.OrdinalIgnoreCase) &&
                         ContentRegistry.Hooks.ContainsKey(what.Substring(5))) prefabName = "VDW_Hook_" + what.Substring(5);
                else if (what.StartsWith("tacklebox_", StringComparison.OrdinalIgnoreCase) &&
                         TackleBoxes.Tiers.Any(t => t.Id.Equals(what.Substring(10), StringComparison.OrdinalIgnoreCase))) prefabName = "VDW_TackleChest_" + what.Substring(10).ToLowerInvariant();
                else if (what.StartsWith("cooler_", StringComparison.OrdinalIgnoreCase) &&
                         Coolers.Tiers.Any(t => t.Id.Equals(what.Substring(7), StringComparison.OrdinalIgnoreCase))) prefabName = "VDW_Cooler_" + what.Substring(7).ToLowerInvariant();
                else if (what.StartsWith("tackle_", StringComparison.OrdinalIgnoreCase) &&
                         ContentRegistry.Tackle.ContainsKey(what.Substring(7))) prefabName = "VDW_Tackle_" + what.Substring(7);
                else if (what.StartsWith("buff_", StringComparison.OrdinalIgnoreCase) &&
                         FishingBuffs.Buffs.ContainsKey(what.Substring(5))) prefabName = "VDW_Buff_" + what.Substring(5);
                else if (ContentRegistry.Baits.ContainsKey(what)) prefabName = "VDW_Bait_" + what;
                else if (ContentRegistry.Fish.ContainsKey(what)) prefabName = ContentRegistry.FishItems.TryGetValue(what, out GameObject fishItem) ? fishItem.name : "VDW_Fish_" + what;
                else
                {
                    Console.instance.Print("Unknown item. See vdw_debug listfish / listbait / listrods / listhooks / listbuffs.");
                    return;
                }

                // A match in the registries does not mean the prefab exists in ZNetScene yet. A
                // prefab without an ItemDrop is also refused, because the inventory can only hold
                // items.
                GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                {
                    Console.instance.Print("Prefab is not available yet: " + prefabName);
                    return;
                }

                // Adds the stack by prefab name at quality 1, variant 0, with crafter id 0 and an
                // empty crafter name.
                player.GetInventory().AddItem(prefabName, amount, 1, 0, 0L, "");
                Console.instance.Print($"Added {prefabName} x{amount}");
            }
        }

        /// <summary>
        /// Runs one subcommand per call, chosen by a case-insensitive match on the first argument.
        /// Each branch returns after it is handled. The listing branches at the end form an else-if
        /// chain, so an unknown first argument prints nothing.
        /// </summary>
        private class VdwDebugCommand : ConsoleCommand
        {
            public override string Name => "vdw_debug";
            public override bool IsCheat => true;
            public override string Help =>
                "Deep Waters testing tools. Usage: vdw_debug [bite | catch <fish> | boss <fish> | worms | horn | resetlog | rank <points> | resetrank | master <fish> <count> | variant <golden|albino> | rarefish <fish> <golden|albino> | wear <crown|pearl|rune> [axis value] | paint <chest|legs|both|alpha|off|dump> | pose <name> [seconds] [delay] [fps] | tokens | listrods | listhooks | listbuffs | listfish | listbait]";

            public override void Run(string[] args)
            {
                // 3rd/4th/5th args for the pose recorder (seconds, delay, fps)
                float F(int i, float def) => args.Length > i
                    && float.TryParse(args[i], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : def;

                // With no arguments, only the Help text is printed.
                if (args.Length < 1)
                {
                    Console.instance.Print(Help);
                    return;
                }

                if (args[0].Equals("bite", StringComparison.OrdinalIgnoreCase))
                {
                    // This only sets the static flag. What happens on the next cast is up to
                    // FishingController.
                    FishingController.DebugQuickBite = true;
                    Console.instance.Print("Next cast: a fish starts right by the bait and bites with no nibbles.");
                    return;
                }

                // "ice" is handled here but is not listed in Help. It prints the IceFishing
                // description for the local player and also writes it to the plugin log.
                if (args[0].Equals("ice", StringComparison.OrdinalIgnoreCase))
                {
                    if (Player.m_localPlayer != null)
                    {
                        string line = IceFishing.Describe(Player.m_localPlayer);
                        Console.instance.Print(line);
                        Plugin.Log.LogInfo("vdw_debug ice\n" + line);
                    }
                    return;
                }

                if (args[0].Equals("boss", StringComparison.OrdinalIgnoreCase))
                {
                    string names = string.Join(", ", BossFish.All.Select(b => b.FishId));
                    // The fish id is valid only when BossFish.ForFish finds a boss for it. The
                    // usage line lists the FishId of every entry in BossFish.All.
                    if (args.Length < 2 || BossFish.ForFish(args[1]) == null)
                    {
                        Console.instance.Print("Usage: vdw_debug boss <fish id>   (" + names + ")");
                        return;
                    }
                    FishingController.DebugBoss = args[1];
                    Console.instance.Print("Next cast summons " + args[1] + ", wherever you are and whatever the bait.");
                    return;
                }

                if (args[0].Equals("catch", StringComparison.OrdinalIgnoreCase))
                {
                    // The id must be a key in ContentRegistry.Fish exactly as typed, so it needs
                    // the same comparer the dictionary uses.
                    if (args.Length < 2 || !ContentRegistry.Fish.ContainsKey(args[1]))
                    {
                        Console.instance.Print("Usage: vdw_debug catch <fish id>   (ids from vdw_debug listfish)");
                        return;
                    }
                    FishingController.DebugCatch = args[1];
                    Console.instance.Print("Next cast: a " + args[1] + " comes straight to the bait and bites.");
                    return;
                }

                if (args[0].Equals("paint", StringComparison.OrdinalIgnoreCase))
                {
                    if (Player.m_localPlayer == null) return;
                    // The mode is lowercased before it is passed on, and an empty string is passed
                    // when it is omitted. ArmorPaintTest.Run returns the text to show.
                    Console.instance.Print(ArmorPaintTest.Run(Player.m_localPlayer, args.Length > 1 ? args[1].ToLowerInvariant() : ""));
                    return;
                }

                if (args[0].Equals("pose", StringComparison.OrdinalIgnoreCase))
                {
                    if (Player.m_localPlayer == null) return;
                    if (args.Length < 2)
                    {
                        Console.instance.Print("Usage: vdw_debug pose <name> [seconds=4] [delay=3] [fps=15]   (saved to " + PoseRecorder.Dir + ")");
                        return;
                    }
                    // The optional arguments go through F with defaults of 4, 3 and 15. For
                    // example, "vdw_debug pose wave 6" records with seconds 6, delay 3 and fps 15.
                    // An unparsable value also falls back to its default.
                    Console.instance.Print(PoseRecorder.Start(Player.m_localPlayer, args[1], F(2, 4f), F(3, 3f), F(4, 15f)));
                    return;
                }

                if (args[0].Equals("worms", StringComparison.OrdinalIgnoreCase))
                {
                    Console.instance.Print(BaitSources.DescribeNearby());
                    return;
                }

                if (args[0].Equals("horn", StringComparison.OrdinalIgnoreCase))
                {
                    // Debug: rest every resting horn in inventory
                    int n = Player.m_localPlayer != null ? HornOfAegir.ResetRest(Player.m_localPlayer) : 0;
                    // ResetRest returns how many horns it reset, and 0 is used when there is no
                    // local player. Either case picks one of the two messages.
                    Console.instance.Print(n > 0 ? "The Horn of Ægir is rested and can be blown again." : "No resting Horn of Ægir in your inventory.");
                    return;
                }

                if (args[0].Equals("resetlog", StringComparison.OrdinalIgnoreCase))
                {
                    // Debug: forget what you've caught, to try discovery again
                    if (Player.m_localPlayer != null)
                        Player.m_localPlayer.m_customData.Remove("vdw_catchlog");
                    Console.instance.Print("Catch log cleared.");
                    return;
                }

                if (args[0].Equals("rank", StringComparison.OrdinalIgnoreCase))
                {
                    // Debug: add rank points to try the progression
                    Player p = Player.m_localPlayer;
                    if (p == null) return;
                    // Points default to 100 when the argument is missing or unparsable. A negative
                    // number is passed through unchanged.
                    int add = args.Length > 1 && int.TryParse(args[1], out int v) ? v : 100;
                    string line = AnglerRanks.DebugAdd(p, add);
                    // Shows the new total and the name at RankIndex in AnglerRanks.Ranks.
                    // DebugAdd's message is flattened onto the same line by turning newlines into
                    // spaces.
                    Console.instance.Print($"Rank points: {AnglerRanks.Points(p)} ({AnglerRanks.Ranks[AnglerRanks.RankIndex(p)].Name}).{line.Replace("\n", " ")}");
                    return;
                }

                if (args[0].Equals("master", StringComparison.OrdinalIgnoreCase))
                {
                    // Debug: set a species' catch count to progress mastery
                    Player p = Player.m_localPlayer;
                    if (p == null || args.Length < 2 || !ContentRegistry.Fish.TryGetValue(args[1], out var fd))
                    {
                        Console.instance.Print("Usage: vdw_debug master <fish id> [count]  (listfish for ids)");
                        return;
                    }
                    // The count defaults to 50. prevCount is read before SetCount overwrites it,
                    // so Mastery.OnCatch can compare the old and new values, for example 3 rising
                    // to 50.
                    int n = args.Length > 2 && int.TryParse(args[2], out int v) ? v : 50;
                    int prevCount = Mastery.Count(p, fd.Id);
                    // After the count is set, lure costs are refreshed and catch-log rewards are
                    // claimed, each claim message added to the line. The catch is then recorded
                    // for the biome at the player's position, with the ocean flag true only when
                    // that biome is Ocean, and biome set rewards are claimed.
                    CatchLog.SetCount(p, fd.Id, n);
                    Endgame.RefreshLureCosts(p);
                    string line = Mastery.OnCatch(fd, prevCount, n);
                    foreach (string claim in CatchLog.ClaimRewards(p))
                        line += " " + claim;
                    var pb = Heightmap.FindBiome(p.transform.position);
                    Rewards.RecordCaughtIn(p, fd.Id, pb, pb == Heightmap.Biome.Ocean, false);
                    line += Rewards.ClaimBiomeSets(p);
                    // Prints "none" when Tier returns Mastery.None, and otherwise the tier's entry
                    // in TierNames.
                    Console.instance.Print($"{fd.Name}: {n} caught, mastery {(Mastery.Tier(p, fd) == Mastery.None ? "none" : Mastery.TierNames[Mastery.Tier(p, fd)])}.{line.Replace("\n", " ")}");
                    return;
                }

                if (args[0].Equals("variant", StringComparison.OrdinalIgnoreCase))
                {
                    // Any argument starting with "a" selects variant 2. Anything else, or no
                    // argument, selects 1. So "albino" gives 2 and "golden" gives 1.
                    int v = args.Length > 1 && args[1].StartsWith("a", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                    FishingController.DebugVariant = v;
                    Console.instance.Print("The next ordinary fish to bite comes up " + RareFish.Name(v).ToLowerInvariant() + ".");
                    return;
                }

                if (args[0].Equals("rarefish", StringComparison.OrdinalIgnoreCase))
                {
                    // Debug: put a golden or albino fish in the inventory
                    Player p = Player.m_localPlayer;
                    // Needs both the fish definition and its registered item object. Without the
                    // item object there is no prefab name to add.
                    if (p == null || args.Length < 2 || !ContentRegistry.Fish.TryGetValue(args[1], out var fish2)
                        || !ContentRegistry.FishItems.TryGetValue(fish2.Id, out GameObject fi))
                    {
                        Console.instance.Print("Usage: vdw_debug rarefish <fish id> [golden|albino]");
                        return;
                    }
                    int v = args.Length > 2 && args[2].StartsWith("a", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                    // Adds one fish at quality 2 with the chosen variant. The stored weight is the
                    // midpoint of the species range, so a 1 kg to 3 kg fish gets "2.00". When
                    // AddItem returns null, "No room." is printed.
                    var item = p.GetInventory().AddItem(fi.name, 1, 2, v, 0L, "");
                    if (item != null)
                        item.m_customData["vdw_weight_kg"] = ((fish2.MinWeightKg + fish2.MaxWeightKg) / 2f).ToString("0.00", CultureInfo.InvariantCulture);
                    Console.instance.Print(item != null ? "Gave you a " + RareFish.Name(v).ToLowerInvariant() + " " + fish2.Name + "." : "No room.");
                    return;
                }

                if (args[0].Equals("wear", StringComparison.OrdinalIgnoreCase))
                {
                    Player p = Player.m_localPlayer;
                    if (p == null || args.Length < 2)
                    {
                        Console.instance.Print("Usage: vdw_debug wear <" + RelicVisuals.WornNames + "> [x|y|z|scale|sx|sy|sz|pitch|yaw|roll] [value | +step | -step | =value]");
                        return;
                    }
                    // With only the relic name, or the relic and an axis but no value, the command
                    // prints the relic's current description instead of changing it.
                    if (args.Length < 4)
                    {
                        Console.instance.Print(RelicVisuals.Describe(args[1]));
                        return;
                    }
                    string raw = args[3];
                    // A leading + or - marks a relative step. A leading = is stripped and the
                    // value is treated as absolute. So "-0.5" steps down by 0.5, while "=-0.5"
                    // sets the value to -0.5. NumberStyles.Float accepts the leading sign left in
                    // place.
                    bool rel = raw.StartsWith("+") || raw.StartsWith("-");
                    if (raw.StartsWith("=")) raw = raw.Substring(1);
                    if (!float.TryParse(raw, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        Console.instance.Print("Value: a number, +step, -step or =value");
                        return;
                    }
                    Console.instance.Print(RelicVisuals.Tune(p, args[1], args[2], value, rel));
                    return;
                }

                if (args[0].Equals("resetrank", StringComparison.OrdinalIgnoreCase))
                {
                    // Clears only what AnglerRanks.Reset clears. The message points to resetlog
                    // for clearing species and catches.
                    if (Player.m_localPlayer != null) AnglerRanks.Reset(Player.m_localPlayer);
                    Console.instance.Print("Rank trophies and weight landed cleared (species and catches still count; resetlog clears those).");
                    return;
                }

                if (args[0].Equals("listbait", StringComparison.OrdinalIgnoreCase))
                {
                    // Bait and fish ids are printed sorted, which makes them easier to find in the
                    // console.
                    Console.instance.Print(string.Join(", ", ContentRegistry.Baits.Keys.OrderBy(x => x)));
                }
                else if (args[0].Equals("listfish", StringComparison.OrdinalIgnoreCase))
                {
                    Console.instance.Print(string.Join(", ", ContentRegistry.Fish.Keys.OrderBy(x => x)));
                }
                else if (args[0].Equals("listrods", StringComparison.OrdinalIgnoreCase))
                {
                    // Rods keep registry order and carry the "rod_" prefix that vdw_give expects.
                    Console.instance.Print(string.Join(", ", ContentRegistry.Rods.Select(r => "rod_" + r.Id)));
                }
                else if (args[0].Equals("tokens", StringComparison.OrdinalIgnoreCase))
                {
                    // A translation template for every piece of mod text
                    string path = System.IO.Path.Combine(Plugin.ConfigDirectory, "translation_template_English.json");
                    // Backslashes are escaped before quotes and newlines. Escaping them later
                    // would double the backslashes just added, so the written string values would
                    // no longer match the original text. Pairs are written in Loc.English's
                    // enumeration order.
                    var rows = Loc.English.Select(kv => "  \"" + kv.Key + "\": \"" + kv.Value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"");
                    // WriteAllText replaces any template already at this path.
                    System.IO.File.WriteAllText(path, "{\n" + string.Join(",\n", rows) + "\n}\n");
                    Console.instance.Print($"Wrote {Loc.English.Count} tokens to {path}. Translate the values and save as Translations/<Language>/vdw.json inside the mod's folder in BepInEx/plugins.");
                }
                else if (args[0].Equals("listbuffs", StringComparison.OrdinalIgnoreCase))
                {
                    // Buffs are sorted by tier and shown with the "buff_" prefix vdw_give expects,
                    // plus their kind and tier.
                    Console.instance.Print(string.Join(", ", FishingBuffs.Buffs.Values.OrderBy(b => b.Tier).Select(
                        b => $"buff_{b.Id} ({b.Kind} T{b.Tier})")));
                }
                else if (args[0].Equals("listhooks", StringComparison.OrdinalIgnoreCase))
                {
                    // The "0.#" format drops a trailing zero, so a hook from 2.5 to 3 kg prints as
                    // "(2.5-3 kg)".
                    Console.instance.Print(string.Join(", ", ContentRegistry.Hooks.Values.Select(
                        h => $"hook_{h.Id} ({h.MinKg:0.#}-{h.MaxKg:0.#} kg)")));
                }
            }
        }
    }
}
