/*
 * Defines the tackle box tiers and registers each one as a wearable utility item cloned from
 * "BeltStrength". When a bundle model exists, it also registers a placeable chest cloned from the
 * wood chest. Every box item owns a drawer Inventory that Contents builds on first use, caches per
 * item object, and writes back into the item's custom data whenever it changes. UpdateLocal, run
 * for the local player, opens the worn box through a hidden Container parented to the player, or
 * sets it down as a chest by moving the drawer items across; Alt+Use on that chest reverses the
 * move. Harmony patches refuse non-tackle moves into any inventory in BoxInventories, add drawer
 * weight to the box, and give each player a carry component, while placed boxes swing their lid
 * from the container's in-use state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    // ----------------------------------------------------------------------
    // THE TACKLE BOX. A worn utility item with drawers of its own that only
    // take tackle. It opens from a key, can be set down as a chest, and is
    // picked up again with its contents poured back into it.
    // ----------------------------------------------------------------------
    static class TackleBoxes
    {
        // ---------------------------------------------------------------- worn box tiers

        // The drawer inventory lives on the item, saved base64 in its custom data,
        // so it travels with the item.
        const string DataKey = "vdw_box";
        /// <summary>
        /// Multiplies the bundle model's local scale on the placed chest; the chest's BoxCollider
        /// is sized from the already scaled renderer bounds, so this value sets the collider size
        /// as well.
        /// </summary>
        const float PlacedScale = 1.4f;

        // ---------------------------------------------------------------- the tiers

        internal static readonly Tier[] Tiers =
        {
            new Tier
            {
                // Drawer count is W×H, here 4×2 = 8 stacks. Ids must be distinct because they
                // build the prefab names, model keys and localization tokens. Tiers that leave
                // Recipe empty get no ItemConfig, so they are never craftable.
                Id = "t1", Name = "Tackle Box", Biome = "Black Forest",
                W = 4, H = 2, Station = "piece_workbench", Level = 2,
                Desc = "A wooden box of little compartments for your tackle.",
                Recipe = new[] { ("FineWood", 6), ("LeatherScraps", 4), ("BronzeNails", 10) },
            },
            new Tier
            {
                Id = "t2", Name = "Iron-Bound Tackle Box", Biome = "Swamp",
                W = 4, H = 3, Station = "forge", Level = 2,
                Desc = "Stained wood strapped with iron, made for the wet of the swamp.",
                Recipe = new[] { ("FineWood", 8), ("Iron", 4), ("LeatherScraps", 2), ("VDW_Mat_oil", 4) },
            },
            new Tier
            {
                Id = "t3", Name = "Silver Tackle Box", Biome = "Mountain",
                W = 4, H = 4, Station = "forge", Level = 4,
                Desc = "Pale birch bound in silver, with a silver handle.",
                Recipe = new[] { ("FineWood", 8), ("Silver", 4), ("WolfPelt", 2), ("VDW_Mat_fins", 4) },
            },
            new Tier
            {
                Id = "t4", Name = "Black-Metal Tackle Box", Biome = "Plains",
                W = 5, H = 4, Station = "forge", Level = 4,
                Desc = "Sun-bleached ochre paint over plains oak, bound in black metal, with a linen-wrapped grip.",
                Recipe = new[] { ("FineWood", 8), ("BlackMetal", 4), ("LinenThread", 6), ("VDW_Mat_roe", 4) },
            },
            new Tier
            {
                Id = "mistlands", Name = "Dvergr-Mended Tackle Box", Biome = "Mistlands",
                W = 6, H = 5, Station = "",
                Desc = "Hildir's own make, bound in dvergr iron by the people who mended hers, eitr rivets glowing in the bands.",
            },
            new Tier
            {
                Id = "swamp", Name = "Charred Tackle Box", Biome = "Ashlands",
                W = 7, H = 5, Station = "",
                Desc = "Hildir's own make, scorched black and still glowing in the cracks, as the one she lost in the Ashlands.",
            },
            new Tier
            {
                Id = "mountain", Name = "Rime-Crusted Tackle Box", Biome = "Deep North",
                W = 8, H = 5, Station = "",
                Desc = "Hildir's own make, frost-pale paint under a crust of rime and snow that never quite comes off.",
            },
        };

        /// <summary>
        /// Plain tier data; the three names below are recomputed from Id each time, so the item,
        /// the placed piece and the model all hang off that one key.
        /// </summary>
        internal sealed class Tier
        {
            public string Id = "", Name = "", Desc = "", Station = "", Biome = "";
            /// <summary>
            /// Each pair is a prefab name and an amount, turned into a RequirementConfig when the
            /// item is registered.
            /// </summary>
            public (string, int)[] Recipe = Array.Empty<(string, int)>();
            public int W, H, Level;

            /// <summary>
            /// These exact strings are what the managers register and what ZNetScene and the lookup
            /// tables are later searched by.
            /// </summary>
            public string ItemPrefab => "VDW_TackleChest_" + Id;     // worn / carried box
            public string PlacedPrefab => "VDW_TackleChestPlaced_" + Id;     // set down
            public string ModelKey => "tacklebox_" + Id;
        }

        /// <summary>
        /// Keyed by the shared m_name token set in RegisterItem, which is what TierOf reads back
        /// from any ItemData.
        /// </summary>
        static readonly Dictionary<string, Tier> ByItemName = new Dictionary<string, Tier>();
        /// <summary>
        /// Keyed by the stable hash of the item prefab name, for callers that only hold a hash
        /// (TierByItemHash).
        /// </summary>
        static readonly Dictionary<int, Tier> ByItemHash = new Dictionary<int, Tier>();
        /// <summary>
        /// Keyed by placed prefab name; filled only when RegisterPlaced finds a model.
        /// </summary>
        static readonly Dictionary<string, Tier> ByPlaced = new Dictionary<string, Tier>();
        /// <summary>
        /// Ties one drawer Inventory to each ItemData object without keeping that object alive, so
        /// repeated Contents calls share one inventory and one save hook.
        /// </summary>
        static readonly ConditionalWeakTable<ItemDrop.ItemData, Inventory> Cache = new ConditionalWeakTable<ItemDrop.ItemData, Inventory>();

        // Every drawer inventory, worn or placed, so the move filter can say "only
        // tackle in here".
        internal static readonly HashSet<Inventory> BoxInventories = new HashSet<Inventory>();

        /// <summary>
        /// Private fields reached by reflection. If a lookup comes back null, the ?. uses below
        /// make WornBox return null and Reachable skip the open chest.
        /// </summary>
        static readonly System.Reflection.FieldInfo? UtilityField = AccessTools.Field(typeof(Humanoid), "m_utilityItem");
        static readonly System.Reflection.FieldInfo? OpenContainer = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        /// <summary>
        /// The single hidden Container used to display the worn box; it is rebuilt when it is no
        /// longer parented to the current player.
        /// </summary>
        static Container? _view;
        /// <summary>
        /// The worn item whose drawers the GUI is showing, or null; UpdateLocal uses it to close
        /// the GUI when the box comes off.
        /// </summary>
        static ItemDrop.ItemData? _viewing;
        /// <summary>
        /// Toggle writes the worn box's Inventory into this field of the view container, so the GUI
        /// shows those drawers instead of the container's own.
        /// </summary>
        static readonly System.Reflection.FieldInfo? InventoryField = AccessTools.Field(typeof(Container), "m_inventory");
        /// <summary>
        /// Layers the set-down raycast may land on.
        /// </summary>
        static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

        /// <summary>
        /// A match is decided by the shared name alone. A null item, null shared data or null name
        /// all give null.
        /// </summary>
        public static Tier? TierOf(ItemDrop.ItemData? item)
        {
            if (item?.m_shared?.m_name != null && ByItemName.TryGetValue(item.m_shared.m_name, out var t))
            {
                return t;
            }
            return null;
        }

        /// <summary>
        /// Only pieces built by RegisterPlaced are in ByPlaced, so every other container gives null
        /// and the patches leave it alone.
        /// </summary>
        static Tier? TierOfPlaced(UnityEngine.Component c)
        {
            if (ByPlaced.TryGetValue(Utils.GetPrefabName(c.gameObject), out var t))
            {
                return t;
            }
            return null;
        }

        // ---------------------------------------------------------------- registration

        public static void Register()
        {
            // Each tier is tried on its own. A failure is logged and the loop moves on, so a tier
            // can keep its item even when its placed prefab throws.
            foreach (var t in Tiers)
            {
                try
                {
                    RegisterItem(t);
                    RegisterPlaced(t);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Tackle box '{t.Id}' failed: {e}");
                }
            }
        }

        static void RegisterItem(Tier t)
        {
            // Both branches clone the same belt. Requirements use 0 per level and set recover to
            // true, so materials come back when the item is deconstructed.
            var item = t.Recipe.Length == 0
                // Tiers without a recipe are gifts, never crafted.
                ? new CustomItem(t.ItemPrefab, "BeltStrength")
                : new CustomItem(t.ItemPrefab, "BeltStrength", new ItemConfig
                {
                    CraftingStation = t.Station,
                    MinStationLevel = t.Level,
                    Requirements = t.Recipe.Select(r => new RequirementConfig(r.Item1, r.Item2, 0, true)).ToArray(),
                });

            // The cloned belt's shared data is overwritten so the box gives no status effect, set
            // bonus, movement penalty or durability loss.
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = Loc.Token("vdw_tacklebox_item_" + t.Id, t.Name);
            // The slot count is worked out here, for example 4×3 = 12 stacks for t2, so it stays
            // in step with W and H.
            shared.m_description = Loc.Token("vdw_tacklebox_item_" + t.Id + "_desc", t.Desc + $" Holds {t.W * t.H} stacks of tackle: bait, hooks, lures, weights, leaders and floats - and keeps them when you put it away. " +
                "Wear it (utility slot) and press the Tackle Box key to open it, or Shift + the key to set it down as a chest (Shift+E picks it up again). Your bait, hook, weight and leader slots refill from the box you're wearing.");
            shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            shared.m_equipStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_setName = "";
            shared.m_setSize = 0;
            shared.m_movementModifier = 0f;
            shared.m_weight = 2f;
            // Stack size 1 matters because each item object carries its own drawers; stacking
            // would merge two boxes into one ItemData.
            shared.m_maxStackSize = 1;
            shared.m_teleportable = true;
            shared.m_value = 0;
            shared.m_useDurability = false;

            // Drop the base prefab's own skin attach, so only the custom model shows.
            var skin = item.ItemPrefab.transform.Find("attach_skin");
            // Only removed when present, because the base prefab may not have this child.
            if (skin != null)
            {
                UnityEngine.Object.DestroyImmediate(skin.gameObject);
            }
            // The collider is refitted only when the custom model was actually applied.
            if (CustomModels.ApplyToPrefab(item.ItemPrefab, t.ModelKey))
            {
                GroundPose.FitCollider(item.ItemPrefab);
            }
            VanillaFx.AttachToBox(item.ItemPrefab, t.Id);
            ItemManager.Instance.AddItem(item);
            // Both lookups are filled after AddItem. They use the same token and prefab name set
            // above, so TierOf and TierByItemHash find this tier.
            ByItemName[shared.m_name] = t;
            ByItemHash[StringExtensionMethods.GetStableHashCode(t.ItemPrefab)] = t;
        }

        /// <summary>
        /// With no bundle model the tier is skipped, so the box can still be worn but SetDown
        /// reports that it can't be set down.
        /// </summary>
        static void RegisterPlaced(Tier t)
        {
            var model = CustomModels.GetBundlePrefab(t.ModelKey);
            if (model == null)
            {
                Plugin.Log.LogWarning($"Tackle box '{t.Id}': no {t.ModelKey} model; it can't be set down.");
                return;
            }

            // Cloned off the wood chest: its renderers are hidden and its colliders and
            // wear dropped, so the model below takes their place.
            var b = PrefabManager.Instance.CreateClonedPrefab(t.PlacedPrefab, "piece_chest_wood");
            // Renderers are only disabled, not destroyed, so the chest's other components keep
            // whatever references they hold to them.
            foreach (var r in b.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false; // the real model is a child below
            }
            // DestroyImmediate takes effect at once, so the GetComponent and AddComponent calls
            // later in this method already see the trimmed prefab.
            foreach (var c in b.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            // With WearNTear removed, the piece carries no wear-and-tear component of its own.
            if (b.GetComponent<WearNTear>() is WearNTear w)
            {
                UnityEngine.Object.DestroyImmediate(w);
            }

            // Parented without keeping world position, so the model sits at the chest's local
            // origin before it is scaled.
            var m = UnityEngine.Object.Instantiate(model, b.transform, false);
            m.name = "vdw_model";
            m.transform.localScale = UnityEngine.Vector3.one * PlacedScale;
            // The model's own colliders go too; the single BoxCollider added below is the only
            // collider left on the piece.
            foreach (var c in m.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }

            // Taken after scaling and in world space. InverseTransformPoint then moves the centre
            // into the chest's local space for the collider.
            var bounds = Bounds(m);
            VanillaFx.AttachToBox(m, t.Id);
            var col = b.AddComponent<BoxCollider>();
            col.center = b.transform.InverseTransformPoint(bounds.center);
            col.size = bounds.size;

            // The cloned wood chest's Container becomes the W×H drawers, matching the worn
            // inventory's size so grid positions carry over in SetDown and PickUp.
            var cont = b.GetComponent<Container>();
            cont.m_name = Loc.Token("vdw_tacklebox_item_" + t.Id, t.Name);
            cont.m_width = t.W;
            cont.m_height = t.H;
            cont.m_privacy = Container.PrivacySetting.Public;
            cont.m_checkGuardStone = true;
            cont.m_autoDestroyEmpty = false;
            cont.m_open = null;                                  // no vanilla chest sounds
            cont.m_closed = null;
            // An empty DropTable keeps a new chest from filling itself with default loot.
            cont.m_defaultItems = new DropTable();               // a tackle box doesn't restock itself

            var piece = b.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = cont.m_name;
                // Picking the box up through PickUp is therefore the only way to take it back.
                piece.m_canBeRemoved = false; // not torn down with the hammer
            }
            // Drives the lid and adds this chest's inventory to BoxInventories once it starts.
            b.AddComponent<TackleBoxLid>();

            PrefabManager.Instance.AddPrefab(b);
            ByPlaced[t.PlacedPrefab] = t;
        }

        // World-space bounds of all the renderers under a node.
        internal static Bounds Bounds(GameObject g)
        {
            // Starting from the first renderer's bounds keeps the node's origin out of the result.
            // With no renderers at all, a 0.3 cube at the node's position is returned.
            var rs = g.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0)
            {
                return new Bounds(g.transform.position, UnityEngine.Vector3.one * 0.3f);
            }
            var b = rs[0].bounds;
            foreach (var r in rs)
            {
                b.Encapsulate(r.bounds);
            }
            return b;
        }

        // ---------------------------------------------------------------- behaviour

        // The box's drawers, made if need be, and saved whenever they change.
        public static Inventory? Contents(ItemDrop.ItemData? item)
        {
            // Returns null for null or non-box items. Otherwise the cached inventory is reused, so
            // every caller sees the same drawers.
            var t = TierOf(item);
            if (item == null || t == null)
            {
                return null;
            }
            if (Cache.TryGetValue(item, out var inv))
            {
                return inv;
            }

            inv = new Inventory(Loc.Text(item.m_shared.m_name), null, t.W, t.H);
            // A missing or empty entry leaves the drawers empty. A failed read is logged and does
            // not stop the inventory from being returned.
            if (item.m_customData.TryGetValue(DataKey, out var data) && !string.IsNullOrEmpty(data))
            {
                try
                {
                    inv.Load(new ZPackage(data));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Tackle box: couldn't read its contents ({e.Message}).");
                }
            }
            // The save hook runs after this method returns, so it keeps its own reference to the
            // item.
            var owner = item; // the captured 'item' is null-checked above
            // Every change re-saves the whole grid as base64 into the item's custom data, so the
            // contents move with the item wherever it is stored.
            inv.m_onChanged += () =>
            {
                var z = new ZPackage();
                inv.Save(z);
                owner.m_customData[DataKey] = z.GetBase64();
            };
            // Added only after TryGetValue missed, so Add never meets an existing key.
            Cache.Add(item, inv);
            // Registered so the move filter treats these drawers as tackle-only.
            BoxInventories.Add(inv);
            return inv;
        }

        /// <summary>
        /// Reads the protected utility slot by reflection and accepts it only when the item there
        /// is a tackle box.
        /// </summary>
        public static ItemDrop.ItemData? WornBox(Player? p)
        {
            if (p != null && UtilityField?.GetValue(p) is ItemDrop.ItemData item && TierOf(item) != null)
            {
                return item;
            }
            return null;
        }

        public static Inventory? WornContents(Player p) => Contents(WornBox(p));

        // The drawers tackle can be drawn from: the worn box, any box carried in the
        // inventory, and a placed box standing open.
        public static List<Inventory> Reachable(Player? p)
        {
            // Ordered as worn box, then carried boxes, then an open placed box. Each Contains
            // check drops repeats, so a box reached twice through the cached inventory is listed
            // once.
            var found = new List<Inventory>();
            if (p == null)
            {
                return found;
            }
            var worn = WornContents(p);
            if (worn != null)
            {
                found.Add(worn);
            }
            foreach (var item in p.GetInventory().GetAllItems())
            {
                var c = Contents(item);
                if (c != null && !found.Contains(c))
                {
                    found.Add(c);
                }
            }
            // And a placed box that is open.
            var open = InventoryGui.instance != null && InventoryGui.IsVisible() ? OpenContainer?.GetValue(InventoryGui.instance) as Container : null;
            // A chest counts only while the GUI is visible and its inventory is in BoxInventories.
            // When the worn box is being viewed, its drawers are already in the list and are
            // skipped.
            var shown = open != null ? open.GetInventory() : null;
            if (shown != null && BoxInventories.Contains(shown) && !found.Contains(shown))
            {
                found.Add(shown);
            }
            return found;
        }

        // Tackle is anything with a tackle slot past the first, or a buff item that
        // has a float model.
        public static bool IsTackle(ItemDrop.ItemData? item)
        {
            // A null item is not tackle.
            if (item == null)
            {
                return false;
            }
            // Any tackle slot except the rod slot counts.
            if (Tackle.SlotFor(item) >= 0 && Tackle.SlotFor(item) != Tackle.RodSlot)
            {
                return true;
            }
            var pref = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            // "VDW_Buff_" is 9 characters long, so Substring(9) leaves the buff key; "VDW_Buff_X"
            // gives "X", and it counts only if that buff names a float model.
            return pref.StartsWith("VDW_Buff_") && FishingBuffs.Buffs.TryGetValue(pref.Substring(9), out var fb) && !string.IsNullOrWhiteSpace(fb.FloatModel);
        }

        // ---------------------------------------------------------------- local tick

        static bool Blocked() =>
            (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || Menu.IsVisible() ||
            Minimap.IsOpen() || TextInput.IsVisible() || StoreGui.IsVisible();

        /// <summary>
        /// Runs for the local player only and does nothing while the mod is disabled.
        /// </summary>
        public static void UpdateLocal()
        {
            var p = Player.m_localPlayer;
            if (p == null || !VdwConfig.Enabled.Value)
            {
                return;
            }

            // Closes the GUI if the viewed box is no longer the one worn, for example after
            // unequipping it with the GUI open.
            if (_viewing != null && WornBox(p) != _viewing && InventoryGui.instance != null && InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide(); // took the box off with it open
                _viewing = null;
            }
            // Clears the record when the GUI was closed some other way, so the next key press
            // opens the box instead of trying to close it.
            if (_viewing != null && (InventoryGui.instance == null || !InventoryGui.IsVisible()))
            {
                _viewing = null;
            }
            // Cleanup above still runs while chat, menus or death block input; only key handling
            // stops here.
            if (Blocked() || p.IsDead())
            {
                return;
            }

            // Checked before the open key and returned from, so a press that matches both bindings
            // only sets the box down.
            if (VdwConfig.TackleBoxSetDownKey.Value.IsDown())
            {
                SetDown(p);
                return;
            }
            if (VdwConfig.TackleBoxKey.Value.IsDown())
            {
                Toggle(p);
            }
        }

        /// <summary>
        /// A second press while this box is showing closes it; otherwise the view container is
        /// pointed at the worn drawers and opened.
        /// </summary>
        static void Toggle(Player p)
        {
            var wear = WornBox(p);
            if (wear == null)
            {
                p.Message(MessageHud.MessageType.Center, "You're not wearing a tackle box (it goes in the utility slot).");
                return;
            }
            var ui = InventoryGui.instance;
            if (ui == null)
            {
                return;
            }
            if (_viewing == wear && InventoryGui.IsVisible())
            {
                ui.Hide();
                _viewing = null;
                return;
            }

            var view = View(p);
            if (view == null)
            {
                return;
            }
            // Safe to assert: WornBox has already confirmed the item has a tier.
            var inv = Contents(wear)!;
            var tier = TierOf(wear)!;
            view.m_width = tier.W;
            view.m_height = tier.H;
            view.m_name = wear.m_shared.m_name;
            // With no field handle, the view would show its own inventory rather than the box's.
            InventoryField?.SetValue(view, inv);
            _viewing = wear;
            ui.Show(view, 1);
        }

        // One hidden Container under the player, rooted on the player's own ZNetView,
        // that shows the worn box's drawers.
        static Container? View(Player p)
        {
            // Reused while still parented to this player; a different player object gets a new
            // view.
            if (_view != null && _view.transform.parent == p.transform)
            {
                return _view;
            }
            var nview = p.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return null;
            }
            var viewObject = new GameObject("VDW_TackleBoxView");
            // The object is built inactive, so the Container's Awake does not run until its
            // fields, including the root override onto the player's ZNetView, are set.
            viewObject.SetActive(false);
            viewObject.transform.SetParent(p.transform, worldPositionStays: false);
            var cont = viewObject.AddComponent<Container>();
            cont.m_rootObjectOverride = nview;
            cont.m_checkGuardStone = false;
            cont.m_autoDestroyEmpty = false;
            cont.m_privacy = Container.PrivacySetting.Public;
            cont.m_defaultItems = new DropTable();
            cont.m_open = null;
            cont.m_closed = null;
            viewObject.SetActive(true);
            _view = cont;
            return cont;
        }

        /// <summary>
        /// Checks run in order: a worn box, solid footing, a placed prefab, and then ground under a
        /// raycast. Only after all of them pass are items moved.
        /// </summary>
        static void SetDown(Player p)
        {
            var wear = WornBox(p);
            var tier = TierOf(wear);
            if (wear == null || tier == null)
            {
                p.Message(MessageHud.MessageType.Center, "You're not wearing a tackle box.");
                return;
            }
            // Swimming, sitting or standing on a ship all refuse the set-down.
            if (p.IsSwimming() || p.IsAttached() || p.GetStandingOnShip() != null)
            {
                p.Message(MessageHud.MessageType.Center, "Find solid ground to set it down.");
                return;
            }
            var prefab = ZNetScene.instance?.GetPrefab(tier.PlacedPrefab);
            if (prefab == null)
            {
                p.Message(MessageHud.MessageType.Center, "This box can't be set down (its model is missing).");
                return;
            }

            // The spot is 0.9 m ahead. The ray starts 1.5 m above it and reaches 4 m down, so
            // ground from 1.5 m above to 2.5 m below the player's feet is accepted.
            var pos = p.transform.position + p.transform.forward * 0.9f;
            if (UnityEngine.Physics.Raycast(pos + UnityEngine.Vector3.up * 1.5f, UnityEngine.Vector3.down, out var hit, 4f, GroundMask))
            {
                pos = hit.point;
            }
            else
            {
                p.Message(MessageHud.MessageType.Center, "There's no room to set it down there.");
                return;
            }

            // Closes the view first so the GUI isn't left showing drawers that are about to be
            // emptied.
            if (InventoryGui.IsVisible() && _viewing == wear)
            {
                InventoryGui.instance.Hide();
            }
            // Rotated to face back toward the player.
            var piece = UnityEngine.Object.Instantiate(prefab, pos, UnityEngine.Quaternion.LookRotation(-p.transform.forward, UnityEngine.Vector3.up));
            var inv = piece.GetComponent<Container>().GetInventory();
            // Iterates over a copied list because items are removed as it goes. Each item keeps
            // its grid position, which fits because both grids are W×H. The AddItem used here
            // takes a position, so the one-argument AddItem filter does not run.
            foreach (var item in Contents(wear)!.GetAllItems().ToList())
            {
                Contents(wear)!.RemoveItem(item);
                inv.AddItem(item, item.m_gridPos);
            }
            // Unequipped before removal so the utility slot is cleared properly.
            p.UnequipItem(wear, triggerEquipEffects: true);
            p.GetInventory().RemoveItem(wear);
            p.Message(MessageHud.MessageType.Center, "You set the " + Loc.Text(wear.m_shared.m_name) + " down.");
        }

        /// <summary>
        /// Returns true on every path, so the interaction always counts as handled, even when the
        /// pickup is refused.
        /// </summary>
        static bool PickUp(Container c, Player p, Tier t)
        {
            var nview = c.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) { return true; }
            // Only non-owners check the synced inUse flag, so a box someone else has open can't be
            // taken.
            if (!nview.IsOwner() && nview.GetZDO().GetInt(StringExtensionMethods.GetStableHashCode("inUse"), 0) == 1)
            {
                p.Message(MessageHud.MessageType.Center, "Someone's using it.");
                return true;
            }
            // The box needs a whole free slot because it never stacks.
            if (!p.GetInventory().HaveEmptySlot())
            {
                p.Message(MessageHud.MessageType.Center, "No room in your inventory.");
                return true;
            }
            // Adds a new box item by prefab name; if that fails, nothing is moved and the chest
            // stays.
            var got = p.GetInventory().AddItem(t.ItemPrefab, 1, 1, 0, 0L, "");
            if (got == null)
            {
                return true;
            }
            var from = c.GetInventory();
            // The new item's drawers start empty. Items keep their grid positions, as in SetDown.
            var into = Contents(got)!;
            foreach (var item in from.GetAllItems().ToList())
            {
                from.RemoveItem(item);
                into.AddItem(item, item.m_gridPos);
            }
            // Ownership is claimed before ZNetScene destroys the object.
            nview.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);
            p.Message(MessageHud.MessageType.Center, "You pick up the " + Loc.Text(got.m_shared.m_name) + ".");
            return true;
        }

        // The tackle-box grid's move filter: refuse anything that isn't tackle.
        static bool Refuse(Inventory into, ItemDrop.ItemData? item)
        {
            // Only registered box inventories are filtered. Tackle and every other inventory pass,
            // and a refusal also shows a message to the local player.
            if (!BoxInventories.Contains(into) || IsTackle(item))
            {
                return false;
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Only tackle goes in a tackle box.");
            return true;
        }

        /// <summary>
        /// Returns null for hashes of anything other than a box item prefab.
        /// </summary>
        internal static Tier? TierByItemHash(int hash) => ByItemHash.TryGetValue(hash, out var t) ? t : null;

        // ---------------------------------------------------------------- patches

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        static class PickUpPatch
        {
            /// <summary>
            /// Only a player's non-hold Alt interact on a placed box is taken over; everything else
            /// falls through to the normal Container.Interact.
            /// </summary>
            static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
            {
                if (hold || !alt || character is not Player p)
                {
                    return true;
                }
                var t = TierOfPlaced(__instance);
                if (t == null)
                {
                    return true;
                }
                __result = PickUp(__instance, p, t);
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        static class HoverPatch
        {
            /// <summary>
            /// Adds the pick-up hint only to placed tackle boxes; the key names are filled in by
            /// Localize.
            /// </summary>
            static void Postfix(Container __instance, ref string __result)
            {
                if (TierOfPlaced(__instance) == null)
                {
                    return;
                }
                __result = __result + Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Pick up");
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        static class FilterMove
        {
            // Covers the five-argument move overload and reports false to the caller when the item
            // is refused.
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refuse(__instance, item))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        static class FilterMoveAny
        {
            // The two-argument overload: returning false skips the original move for non-tackle
            // items.
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item) => !Refuse(__instance, item);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
        static class FilterAdd
        {
            // Covers the single-argument AddItem overload, which is used for adds that don't give
            // a grid position.
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!Refuse(__instance, item))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))]
        static class WeightPatch
        {
            /// <summary>
            /// A box's weight becomes its own 2 plus everything in its drawers; a box holding 3
            /// weight of tackle weighs 5. Calling Contents here also creates the drawers if they
            /// don't exist yet.
            /// </summary>
            static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (TierOf(__instance) != null && Contents(__instance) is Inventory inv)
                {
                    __result += inv.GetTotalWeight();
                }
            }
        }

        [HarmonyPatch(typeof(Player), "Awake")]
        static class CarryPatch
        {
            /// <summary>
            /// Adds TackleBoxCarry once per player; the check keeps a second Awake from adding
            /// another.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance.GetComponent<TackleBoxCarry>() == null)
                {
                    __instance.gameObject.AddComponent<TackleBoxCarry>();
                }
            }
        }
    }

    // ----------------------------------------------------------------------
    // THE LID. Swings a model's "lid" child open and shut.
    // ----------------------------------------------------------------------
    sealed class LidDriver
    {
        readonly UnityEngine.Transform? _lid;
        readonly UnityEngine.Quaternion _rest;
        /// <summary>
        /// Becomes -1 when the hinge is rigged so that a positive angle would swing the lid
        /// downward.
        /// </summary>
        readonly float _sign = 1f;
        const float Speed = 260f; // degrees a second
        readonly float OpenDeg;
        /// <summary>
        /// Measured from shut, between 0 and OpenDeg; the rotation applied to the lid is eased from
        /// this value.
        /// </summary>
        float _angle; // from shut, in degrees

        public LidDriver(UnityEngine.GameObject model, float openDeg = 105f)
        {
            OpenDeg = openDeg;
            // Uses the first child named "lid". Without one, the driver does nothing at all.
            _lid = System.Linq.Enumerable.FirstOrDefault(model.GetComponentsInChildren<UnityEngine.Transform>(true), t => t.name == "lid");
            if (_lid == null)
            {
                return;
            }

            _rest = _lid.localRotation;

            // Which way the lid folds depends on how its hinge was rigged.
            // Tilt it one way, sample the front edge, tilt the other, and the edge
            // that rose is the one that swings up.
            UnityEngine.Vector3 tip(float deg)
            {
                // Samples a point 0.1 along the lid's up axis at a trial angle around local X.
                _lid!.localRotation = _rest * UnityEngine.Quaternion.AngleAxis(deg, UnityEngine.Vector3.right);
                return _lid.position + _lid.up * 0.1f;
            }
            // Whichever trial angle lifts that point higher sets the sign, and the rest pose is
            // then restored.
            _sign = tip(20f).y >= tip(-20f).y ? 1f : -1f;
            _lid.localRotation = _rest;
        }

        public void Update(bool open, float dt)
        {
            if (_lid == null)
            {
                return;
            }
            // Moves at 260°/s, so a 105° lid takes about 0.4 s to open or close.
            _angle = UnityEngine.Mathf.MoveTowards(_angle, open ? OpenDeg : 0f, dt * Speed);
            // SmoothStep eases the swing. At a quarter of the way, _angle 26.25 gives t 0.25 and
            // 3t²−2t³ = 0.156, so the lid shows about 16.4°.
            _lid.localRotation = _rest * UnityEngine.Quaternion.AngleAxis(_sign * UnityEngine.Mathf.SmoothStep(0f, OpenDeg, _angle / OpenDeg), UnityEngine.Vector3.right);
        }
    }

    // ----------------------------------------------------------------------
    // THE PLACED BOX: drives its lid from the container's in-use state, and
    // registers its inventory with the tackle filter.
    // ----------------------------------------------------------------------
    sealed class TackleBoxLid : UnityEngine.MonoBehaviour
    {
        Container? _cont;
        ZNetView? _nview;
        LidDriver? _lid;
        static readonly int InUse = StringExtensionMethods.GetStableHashCode("inUse");

        /// <summary>
        /// Registers the chest's inventory in Start and removes it again in OnDestroy, so the
        /// filter sees this inventory only while the chest exists.
        /// </summary>
        void Start()
        {
            _cont = GetComponent<Container>();
            _nview = GetComponent<ZNetView>();
            var model = transform.Find("vdw_model");
            if (model != null)
            {
                _lid = new LidDriver(model.gameObject);
            }
            // Only tackle goes in here too.
            if (_cont != null && _cont.GetInventory() != null) { TackleBoxes.BoxInventories.Add(_cont.GetInventory()); }
        }

        void OnDestroy()
        {
            if (_cont != null && _cont.GetInventory() != null) { TackleBoxes.BoxInventories.Remove(_cont.GetInventory()); }
        }

        // The owner asks the container; everyone else reads its inUse flag.
        void Update()
        {
            // Does nothing without a lid, a valid ZNetView or a Container.
            if (_lid == null || _nview == null || !_nview.IsValid() || _cont == null)
            {
                return;
            }
            // The owner asks the container directly; other clients read the synced inUse flag.
            var open = _nview.IsOwner() ? _cont.IsInUse() : _nview.GetZDO().GetInt(InUse, 0) == 1;
            _lid.Update(open, UnityEngine.Time.deltaTime);
        }
    }
}
