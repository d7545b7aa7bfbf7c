// Stand-in for the vanilla prefabs (items, pieces, creatures, traders) the mod looks up by name: plain GameObjects with the fields it reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using T = ItemDrop.ItemData.ItemType;

public static class VanillaPrefabs
{
    static GameObject s_root;
    static readonly Dictionary<string, GameObject> s_made = new Dictionary<string, GameObject>();

    // name:stack:weight:value, by type
    static readonly (T type, string list)[] ItemTable =
    {
        (T.Material, "Wood:50:2 FineWood:50:2 RoundLog:50:2 ElderBark:50:2 YggdrasilWood:50:2 Blackwood:50:2 Stone:50:2 Flint:50:1 Resin:50:0.3 LeatherScraps:50:0.5 DeerHide:50:1 TrollHide:50:2 WolfPelt:50:1 LoxPelt:50:1 AskHide:50:1 " +
            "Copper:30:12 Tin:30:12 Bronze:30:12 Iron:30:12 Silver:30:12 BlackMetal:30:12 FlametalNew:30:12 CopperOre:30:10 TinOre:30:10 IronScrap:30:10 SilverOre:30:10 BronzeNails:100:0.1 IronNails:100:0.1 Coal:50:2 SurtlingCore:50:1 " +
            "Feathers:50:0.1 BoneFragments:50:0.5 GreydwarfEye:50:0.2 Guck:50:0.5 Ooze:50:0.5 Crystal:50:0.5 Chitin:50:0.5 SerpentScale:50:1 HardAntler:50:1 Root:50:0.5 FreezeGland:50:0.5 FrostCore:50:1 JuteRed:50:0.1 LinenThread:50:0.1 Flax:50:0.1 " +
            "MooseSinew:50:0.5 NeckTail:20:0.5 Entrails:50:0.5 Bloodbag:50:0.5 WitheredBone:50:0.5 WolfFang:50:0.5 Carapace:50:0.5 Sap:50:0.1 Eitr:50:0.1 RoyalJelly:50:0.1 CrownJewel:1:0.5 DragonTear:1:0.5 QueenDrop:1:0.5 YagluthDrop:1:0.5 " +
            "ElakingHairBundle:50:0.5 AncientSeed:50:0.5 BarkaBranch:50:0.5 Ice:50:1 Frostwood:50:2 FreshSeaweed:50:0.1 SealBlubber:50:0.5 Barley:50:0.1 Onion:50:0.1 Carrot:50:0.1 Mushroom:50:0.1 Thistle:50:0.1 Dandelion:50:0.1 MushroomJotunPuffs:50:0.1 " +
            "Thunderstone:50:1:50 Coins:999:0 Amber:50:0.1:5 AmberPearl:50:0.1:10 Ruby:50:0.1:20 SilverNecklace:50:0.1:30"),
        (T.Consumable, "RawMeat:20:1 LoxMeat:20:1 WolfMeat:20:1 FishRaw:20:1 FishCooked:20:1 CookedMeat:20:1 FishWraps:10:1 Honey:50:0.2 Blueberries:50:0.1 Raspberry:50:0.1 Cloudberry:50:0.1 Lingonberry:50:0.1 Vineberry:50:0.1 Bread:10:0.5 " +
            "MeadHealthMinor:10:1 MeadBaseHealthMinor:10:1 MeadBase:10:1 SpiceForests:50:0.1 SpiceOceans:50:0.1 SpiceMountains:50:0.1 SpicePlains:50:0.1 SpiceMistlands:50:0.1 SpiceAshlands:50:0.1 SpiceDeepNorth:50:0.1"),
        (T.Ammo, "FishingBait:100:0.1 FishingBaitForest:100:0.1 FishingBaitSwamp:100:0.1 FishingBaitPlains:100:0.1 FishingBaitOcean:100:0.1 FishingBaitDeepNorth:100:0.1 FishingBaitCave:100:0.1 FishingBaitMistlands:100:0.1 FishingBaitAshlands:100:0.1 ArrowWood:100:0.1"),
        (T.Fish, "Fish1:1:1:10 Fish2:1:4:20 Fish3:1:8:30 Fish4_cave:1:2:25 Fish5:1:3:30 Fish6:1:2:35 Fish7:1:5:40 Fish8:1:2:40 Fish9:1:8:50 Fish10:1:3:50 Fish11:1:3:60 Fish12:1:2:35"),
        (T.Trophy, "TrophyEikthyr:20:2 TrophyTheElder:20:2 TrophyBonemass:20:2 TrophyDragonQueen:20:2 TrophyGoblinKing:20:2 TrophySeekerQueen:20:2 TrophyFader:20:2 TrophySerpent:20:2 TrophyLeech:20:2 TrophyDeer:20:2 TrophyBoar:20:2"),
        (T.OneHandedWeapon, "SwordMistwalker:1:1.5 SwordDyrnwyn:1:1.5 SwordNiedhoggLightning:1:1.5 SwordNiedhoggNature:1:1.5 SwordNiedhoggBlood:1:1.5 MaceSilver:1:2 KnifeFlint:1:0.5 AxeBronze:1:2 Club:1:2 " +
            "SpearWood:1:1.5 SpearFlint:1:1.5 SpearBronze:1:1.5 SpearElderbark:1:1.5 SpearWolfFang:1:1.5 SpearChitin:1:1.5 SpearCarapace:1:1.5 SpearSplitner:1:1.5 SpearGold:1:1.5"),
        (T.TwoHandedWeapon, "FishingRod:1:1.5 StaffSkeleton:1:2 StaffLightning:1:2 StaffIceShards:1:2 StaffFireball:1:2"),
        (T.Bow, "Bow:1:1 BowDraugrFang:1:1.5"),
        (T.Torch, "Torch:1:1"),
        (T.Misc, "FireworksRocket_White:50:1"),
        (T.Tool, "Hammer:1:2 Hoe:1:2 Cultivator:1:2 Feaster:1:1 PickaxeAntler:1:2 PickaxeBronze:1:2"),
        (T.Shield, "ShieldWood:1:4"),
        (T.Helmet, "HelmetLeather:1:1 HelmetHat5:1:1 HelmetHat8:1:1 HelmetBronze:1:2 HelmetTrollLeather:1:1 HelmetYule:1:1 HelmetDverger:1:1"),
        (T.Chest, "ArmorLeatherChest:1:5 ArmorRagsChest:1:5 ArmorTrollLeatherChest:1:5 ArmorBronzeChest:1:10"),
        (T.Legs, "ArmorLeatherLegs:1:5 ArmorRagsLegs:1:5 ArmorTrollLeatherLegs:1:5 ArmorBronzeLegs:1:10"),
        (T.Shoulder, "CapeDeerHide:1:1 CapeTrollHide:1:1 CapeLox:1:4"),
        (T.Utility, "BeltStrength:1:1 Wishbone:1:0.5"),
    };

    // name:$token:level
    static readonly string[] Stations = { "piece_workbench:$piece_workbench", "forge:$piece_forge", "blackforge:$piece_blackforge", "piece_cauldron:$piece_cauldron", "piece_preptable:$piece_preptable",
        "piece_stonecutter:$piece_stonecutter", "piece_artisanstation:$piece_artisanstation", "piece_magetable:$piece_magetable", "piece_MeadCauldron:$piece_MeadCauldron" };
    static readonly string[] Extensions = { "piece_workbench_ext1:piece_workbench", "piece_workbench_ext2:piece_workbench", "forge_ext1:forge", "forge_ext2:forge", "blackforge_ext1:blackforge",
        "piece_cauldron_ext1:piece_cauldron", "piece_cauldron_ext2:piece_cauldron", "piece_cauldron_ext3:piece_cauldron", "piece_cauldron_ext4:piece_cauldron" };
    const string GameWords = "inventory_full=Your inventory is full|msg_added=Added|msg_bought=Bought|msg_built=Built|msg_cantcook=This can't be cooked here|msg_nocookitems=You have nothing to cook|piece_cookingstation=Cooking station|msg_cantuseitem=You can't use that|" +
        "msg_consumed=Consumed|msg_cantconsume=You can't consume this yet|msg_crafted=Crafted|msg_dropped=Dropped|msg_missingrequirement=Missing requirements|msg_nomore=You can't eat more of that|msg_norepairable=Nothing to repair|" +
        "msg_noroom=No room in your inventory|msg_nostamina=Not enough stamina|msg_notenoughcoins=Not enough coins|msg_repaired=Repaired|msg_welcome=Welcome to Valheim|msg_youdied=You died|" +
        "npc_dontneedthis=I don't need that|piece_chair=Chair|piece_chest=Chest|piece_fermenter=Fermenter|piece_MeadCauldron=Mead ketill|piece_fire=Fire|piece_itemstand=Item stand|piece_itemstand_cantattach=That can't go on this stand|" +
        "piece_itemstand_empty=empty|piece_tombstone=Tombstone|piece_container_empty=Empty|piece_container_open=Open|piece_use=Use|raven_interact=Talk|piece_chest_treasure=Treasure chest|ammo_arrows=Arrows|msg_newrecipe=New recipe|piece_workbench=Workbench|piece_forge=Forge|piece_blackforge=Black forge|piece_cauldron=Cauldron|piece_preptable=Food preparation table|piece_chest_wood=Chest|piece_itemstand=Item stand|piece_firepit=Campfire";
    const string FxPaths = "BowDraugrFang:DraugrFangBow/Particle System|BowDraugrFang:Point light|MaceSilver:effects/soft cloud|MaceSilver:effects/vfx_BloodHit 1|StaffFireball:equiped/embers|" +
        "StaffIceShards:default (1)/effects/embers (1)|StaffLightning:Loaded/Clouds|StaffSkeleton:fi_vil_combs_props_bone_skull/equiped/embers|StaffSkeleton:fi_vil_combs_props_bone_skull/equiped/flames|" +
        "SwordDyrnwyn:Burny vfx|SwordDyrnwyn:Point Light|SwordMistwalker:Mistwalker/Particle System|SwordMistwalker:Mistwalker/Point light|SwordNiedhoggBlood:default/glow/Swirls|" +
        "SwordNiedhoggBlood:default/glow/blood drip|SwordNiedhoggLightning:default/glow/Clouds|SwordNiedhoggLightning:default/glow/Lightning|SwordNiedhoggNature:default/glow/Spores|SwordNiedhoggNature:default/glow/Spores_World";
    static readonly Dictionary<string, string> Tokens = new Dictionary<string, string> {
        ["SpearWood"] = "$item_spear_wood", ["SpearFlint"] = "$item_spear_flint", ["SpearBronze"] = "$item_spear_bronze", ["SpearElderbark"] = "$item_spear_ancientbark",
        ["SpearWolfFang"] = "$item_spear_wolffang", ["SpearChitin"] = "$item_spear_chitin", ["SpearCarapace"] = "$item_spear_carapace", ["SpearSplitner"] = "$item_spear_splitner",
        ["SpearGold"] = "$item_spear_gold", ["HelmetYule"] = "$item_helmet_yule", ["HelmetDverger"] = "$item_helmet_dverger", ["FishingRod"] = "$item_fishingrod", ["FishingBait"] = "$item_fishingbait" };
    static readonly string[] PlainPieces = { "wood_wall_half", "wood_pole", "wood_floor", "wood_dragon1", "guard_stone", "piece_icecube", "piece_banner01", "piece_sign", "stone_wall_1x1", "wood_beam" };

    public static List<GameObject> CreateAll()
    {
        if (s_root != null) return s_made.Values.ToList();
        // Display strings are registered here as fixed English text rather than loaded from the
        // game's translation files, so every token resolves to this text whatever language is
        // selected.
        foreach (var w in GameWords.Split('|')) { var kv = w.Split('='); Localization.instance.AddWord(kv[0], kv[1]); }
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_root);

        foreach (var (type, list) in ItemTable)
            foreach (var e in list.Split(' ', StringSplitOptions.RemoveEmptyEntries)) Item(type, e.Split(':'));

        foreach (var fx in FxPaths.Split('|'))
        {
            var p = fx.Split(':');
            var t = s_made[p[0]].transform.Find("attach");
            foreach (var n in p[1].Split('/')) t = t.Find(n) ?? Child(t.gameObject, n);
            if (t.name.ToLowerInvariant().Contains("light")) t.gameObject.AddComponent<Light>(); else t.gameObject.AddComponent<ParticleSystem>();
        }
        foreach (var s in Stations) { var p = s.Split(':'); var go = Piece(p[0], p[1]); var cs = go.AddComponent<CraftingStation>(); cs.m_name = p[1]; cs.m_icon = go.GetComponent<Piece>().m_icon; }
        foreach (var s in Extensions)
        {
            var p = s.Split(':');
            var go = Piece(p[0], "$piece_" + p[0]);
            go.AddComponent<StationExtension>().m_craftingStation = s_made[p[1]].GetComponent<CraftingStation>();
        }
        foreach (var s in PlainPieces) Piece(s, "$piece_" + s);

        var chest = Piece("piece_chest_wood", "$piece_chest_wood").AddComponent<Container>();
        chest.m_name = "$piece_chest_wood"; chest.m_width = 5; chest.m_height = 2;
        var stand = Piece("itemstand", "$piece_itemstand").AddComponent<ItemStand>();
        stand.m_attachOther = Child(stand.gameObject, "attach_other");
        stand.m_supportedTypes.AddRange(new[] { T.Misc, T.Trophy, T.Fish, T.OneHandedWeapon, T.TwoHandedWeapon, T.Bow, T.Shield, T.Tool, T.Torch, T.Material, T.Consumable });
        var fire = Piece("fire_pit", "$piece_firepit").AddComponent<Fireplace>();
        var rocket = Drop("FireworksRocket_White");
        rocket.m_itemData.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_projectileVel = 30f, m_attackProjectile = Projectile("projectile_fireworks", false) };
        fire.m_fireworkItemList = new[] { new Fireplace.FireworkItem { m_fireworkItem = rocket, m_fireworksEffects = Fx("vfx_fireworks_white") } };
        foreach (var n in new[] { "TreasureChest_dvergrtown", "TreasureChest_dvergrtower", "TreasureChest_ashland_stone", "TreasureChest_charredfortress", "TreasureChest_deepnorth_village", "TreasureChest_morkhalla", "TreasureChest_meadows" })
        {
            var tc = Make(n).AddComponent<Container>();
            tc.m_name = "$piece_chest_treasure"; tc.m_width = 4; tc.m_height = 2;
            // All seven treasure chests share one fixed table of 10 to 30 coins and 1 to 2 amber,
            // whereas the game gives each location's treasure chest its own loot table.
            tc.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = s_made["Coins"], m_stackMin = 10, m_stackMax = 30, m_weight = 1f });
            tc.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = s_made["Amber"], m_stackMin = 1, m_stackMax = 2, m_weight = 1f });
            tc.m_defaultItems.m_dropMin = 1; tc.m_defaultItems.m_dropMax = 2; tc.m_defaultItems.m_oneOfEach = true;
        }
        foreach (var n in new[] { "piece_cookingstation", "piece_cookingstation_iron" })
        {
            var cs = Piece(n, "$" + n).AddComponent<CookingStation>();
            cs.m_name = "$" + n;
            cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat"), m_cookTime = 25f });
            cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("FishRaw"), m_to = Drop("FishCooked"), m_cookTime = 25f });
        }
        var ferm = Piece("fermenter", "$piece_fermenter").AddComponent<Fermenter>();
        ferm.m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop("MeadBaseHealthMinor"), m_to = Drop("MeadHealthMinor"), m_producedItems = 6 });
        var bench = Piece("piece_bench01", "$piece_bench01").AddComponent<Chair>();
        bench.m_attachPoint = Child(bench.gameObject, "attachpoint");
        var feast = Piece("FeastOceans", "$item_feastoceans").AddComponent<Feast>();
        feast.m_foodItem = Item(T.Consumable, new[] { "FeastOceans_Material", "10", "10" }).GetComponent<ItemDrop>();
        foreach (var n in new[] { "Raft", "Karve", "VikingShip" }) Piece(n, "$ship_" + n.ToLowerInvariant()).AddComponent<Ship>();
        Make("vfx_Destroyed_Raft"); Make("fx_FoodSteam"); Make("fx_float_hitwater"); Make("fx_float_nibble"); Make("sfx_fishingrod_swing");
        Make("fx_footstep_ice_run"); Make("fx_footstep_snow_run"); Make("fx_icefloor_destruction"); Make("vfx_iceblocker_destroyed");
        Make("vfx_HitSparks"); Make("sfx_build_hammer_wood"); Make("vfx_Place_wood");

        PieceTable("_HammerPieceTable", "Hammer", s_made.Values.Where(g => g.GetComponent<Piece>() != null && g.GetComponent<Ship>() == null && g.name != "FeastOceans"));
        PieceTable("_CultivatorPieceTable", "Cultivator", new GameObject[0]);
        PieceTable("_HoePieceTable", "Hoe", new GameObject[0]);
        PieceTable("_FeasterPieceTable", "Feaster", new[] { s_made["FeastOceans"] });

        FishingGear();
        Creatures();
        return s_made.Values.ToList();
    }

    static GameObject Make(string name, bool net = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        if (net) go.AddComponent<ZNetView>();
        s_made[name] = go;
        return go;
    }
    static Transform Child(GameObject go, string name) { var c = new GameObject(name).transform; c.SetParent(go.transform, false); return c; }
    static ItemDrop Drop(string name) => s_made.TryGetValue(name, out var g) ? g.GetComponent<ItemDrop>() : null;
    static string Words(string name) => Regex.Replace(name.Replace('_', ' '), "(?<=[a-z])(?=[A-Z0-9])", " ");
    static Sprite Icon(string name) { var s = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero); s.name = name; return s; }

    static GameObject Item(T type, string[] e)
    {
        string name = e[0];
        var go = Make(name);
        var attach = Child(go, "attach").gameObject;
        attach.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        attach.AddComponent<MeshRenderer>();
        go.AddComponent<BoxCollider>();
        var d = go.AddComponent<ItemDrop>();
        var s = d.m_itemData.m_shared;
        string token = Tokens.TryGetValue(name, out var tk) ? tk : "$item_" + name.ToLowerInvariant();
        Localization.instance.AddWord(token, Words(name));
        // Each item's name is built from its prefab name, such as "Fine Wood" from FineWood, and
        // its description is a generated phrase like "A fine wood." rather than the game's written
        // text.
        Localization.instance.AddWord(token + "_description", "A " + Words(name).ToLowerInvariant() + ".");
        s.m_name = token; s.m_description = token + "_description";
        s.m_itemType = type;
        s.m_maxStackSize = int.Parse(e[1]);
        s.m_weight = float.Parse(e[2], System.Globalization.CultureInfo.InvariantCulture);
        s.m_value = e.Length > 3 ? int.Parse(e[3]) : 0;
        s.m_icons = new[] { Icon(name) };
        s.m_attack = new Attack { m_attackType = Attack.AttackType.None };
        d.m_itemData.m_dropPrefab = go;
        bool gear = type == T.OneHandedWeapon || type == T.TwoHandedWeapon || type == T.Bow || type == T.Tool || type == T.Shield || type == T.Torch
            || type == T.Helmet || type == T.Chest || type == T.Legs || type == T.Shoulder;
        // Every piece of gear here shares 200 durability, four quality levels and a drain of 1,
        // while the game sets durability and quality per item.
        if (gear) { s.m_useDurability = true; s.m_maxDurability = 200f; s.m_maxQuality = 4; s.m_useDurabilityDrain = 1f; d.m_itemData.m_durability = 200f; }
        if (type == T.OneHandedWeapon || type == T.TwoHandedWeapon || type == T.Bow || type == T.Torch)
        {
            s.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "swing_longsword0", m_attackStamina = 8f };
            // Every weapon, bow and torch starts with the same 20 slash damage, 5 more per level,
            // and one longsword swing. In the game, each weapon has its own damage types, values
            // and animations.
            s.m_damages.m_slash = 20f; s.m_damagesPerLevel.m_slash = 5f;
            s.m_skillType = name.StartsWith("Mace") || name == "Club" ? Skills.SkillType.Clubs : name.StartsWith("Knife") ? Skills.SkillType.Knives : name.StartsWith("Axe") ? Skills.SkillType.Axes : name.StartsWith("Staff") ? Skills.SkillType.ElementalMagic : Skills.SkillType.Swords;
        }
        if (name.StartsWith("Spear"))
        {
            s.m_skillType = Skills.SkillType.Spears; s.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            s.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "spear_poke", m_attackRange = 1.8f, m_attackStamina = 10f };
            s.m_damages.m_pierce = 20f; s.m_damagesPerLevel.m_pierce = 4f; s.m_damages.m_slash = 0f;
            s.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "spear_throw", m_projectileVel = 25f, m_attackStamina = 15f, m_attackProjectile = Projectile("projectile_" + name.ToLowerInvariant(), false) };
        }
        if (type == T.Bow) { s.m_skillType = Skills.SkillType.Bows; s.m_attack.m_attackType = Attack.AttackType.Projectile; s.m_attack.m_attackProjectile = Projectile("bow_projectile_" + name.ToLowerInvariant(), false); s.m_attack.m_projectileVel = 40f; }
        if (type == T.Tool) { s.m_skillType = name.StartsWith("Pickaxe") ? Skills.SkillType.Pickaxes : Skills.SkillType.None; s.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded; }
        if (type == T.Helmet || type == T.Chest || type == T.Legs || type == T.Shoulder)
        {
            s.m_armor = type == T.Shoulder ? 1f : 4f; s.m_armorPerLevel = 2f;
            s.m_armorMaterial = new Material(Shader.Find("Custom/Player")) { name = name + "_mat" };
        }
        if (type == T.Consumable && !name.StartsWith("Mead") && !name.StartsWith("Spice"))
        { s.m_food = 20f; s.m_foodStamina = 20f; s.m_foodRegen = 1f; s.m_foodBurnTime = 1200f; }
        if (type == T.Fish) { s.m_maxQuality = 4; s.m_teleportable = true; }
        if (type == T.Ammo) s.m_ammoType = name.StartsWith("FishingBait") ? "$item_fishingbait" : "$ammo_arrows";
        if (type == T.Utility && name == "BeltStrength") { s.m_armor = 0f; s.m_movementModifier = 0f; }
        return go;
    }

    static GameObject Piece(string name, string token)
    {
        var go = Make(name);
        go.AddComponent<BoxCollider>();
        var mesh = Child(go, "New").gameObject;
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        mesh.AddComponent<MeshRenderer>();
        var p = go.AddComponent<Piece>();
        p.m_name = token; p.m_icon = Icon(name);
        if (Localization.instance.Translate(token).StartsWith("[")) Localization.instance.AddWord(token, Words(name.Replace("piece_", "")));
        // Every piece here costs 2 wood, which is recovered when it is removed. In the game, each
        // piece has its own requirements; stone walls, for example, need stone.
        p.m_resources = new[] { new Piece.Requirement { m_resItem = Drop("Wood"), m_amount = 2, m_recover = true } };
        return go;
    }

    static void PieceTable(string name, string tool, IEnumerable<GameObject> pieces)
    {
        var go = Make(name, false);
        var t = go.AddComponent<PieceTable>();
        t.m_pieces.AddRange(pieces);
        var d = Drop(tool);
        if (d != null) d.m_itemData.m_shared.m_buildPieces = t;
    }

    static GameObject Projectile(string name, bool floatBobber)
    {
        var go = Make(name);
        go.AddComponent<SphereCollider>();
        var p = go.AddComponent<Projectile>();
        p.m_hitWaterEffects = Fx("fx_float_hitwater");
        if (floatBobber) { var f = go.AddComponent<FishingFloat>(); f.m_nibbleEffect = Fx("fx_float_nibble"); f.m_lineBreakEffect = Fx("vfx_HitSparks"); p.m_spawnItemOnHit = false; }
        return go;
    }
    static EffectList Fx(string name) => new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = s_made.TryGetValue(name, out var g) ? g : Make(name) } } };

    static void FishingGear()
    {
        var rod = Drop("FishingRod").m_itemData.m_shared;
        rod.m_skillType = Skills.SkillType.Fishing;
        rod.m_animationState = ItemDrop.ItemData.AnimationState.FishingRod;
        rod.m_ammoType = "$item_fishingbait";
        rod.m_maxQuality = 1;
        rod.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "fishingrod_throw", m_drawAnimationState = "fishingrod_charge", m_attackStamina = 2f, m_projectileVel = 12f,
            m_attackProjectile = Projectile("fishingfloat_projectile", true), m_startEffect = Fx("sfx_fishingrod_swing") };
        string[] names = { "Perch", "Pike", "Tuna", "Tetra", "Trollfish", "Giant herring", "Grouper", "Coral cod", "Anglerfish", "Northern salmon", "Magmafish", "Pufferfish" };
        string[] baits = { "FishingBait", "FishingBaitForest", "FishingBaitOcean", "FishingBaitCave", "FishingBaitSwamp", "FishingBaitDeepNorth", "FishingBaitPlains", "FishingBaitOcean", "FishingBaitOcean", "FishingBaitDeepNorth", "FishingBaitAshlands", "FishingBaitMistlands" };
        for (int i = 0; i < 12; i++)
        {
            string prefab = i == 3 ? "Fish4_cave" : "Fish" + (i + 1);
            var go = s_made[prefab];
            var d = go.GetComponent<ItemDrop>();
            Localization.instance.AddWord(d.m_itemData.m_shared.m_name, names[i]);
            var f = go.AddComponent<Fish>();
            f.m_name = d.m_itemData.m_shared.m_name;
            f.m_pickupItem = go;
            f.m_baits.Add(new Fish.BaitSetting { m_bait = Drop(baits[i]), m_chance = 10f });
            f.m_jumpEffects = Fx("fx_float_hitwater");
            f.m_extraDrops.m_drops.Add(new DropTable.DropData { m_item = s_made["Coins"], m_stackMin = 1, m_stackMax = 3, m_weight = 1f });
            f.m_extraDrops.m_dropChance = 0.1f;
        }
    }

    static void Creatures()
    {
        var player = Make("Player");
        player.AddComponent<ZSyncAnimation>();
        var vis = player.AddComponent<VisEquipment>();
        vis.m_rightHand = Child(player, "RightHand"); vis.m_leftHand = Child(player, "LeftHand"); vis.m_helmet = Child(player, "Helmet");
        vis.m_backShield = Child(player, "BackShield"); vis.m_backMelee = Child(player, "BackMelee");
        var body = Child(player, "body").gameObject.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = Mesh.Box("body");
        // The body's skin, chest and legs layers, and the bones the mod names (a chain from the hips up, legs and shoulders).
        body.sharedMaterial = new Material(Shader.Find("Custom/Player")) { name = "PlayerMat" };
        foreach (var layer in new[] { "_MainTex", "_ChestTex", "_LegsTex" }) body.sharedMaterial.SetTexture(layer, new Texture2D(8, 8) { name = "player" + layer });
        var bones = new List<Transform>();
        Transform Bone(Transform parent, string name, float up) { var b = Child(parent.gameObject, name); b.localPosition = new Vector3(0f, up, 0f); bones.Add(b); return b; }
        var hips = Bone(player.transform, "Hips", 1f);
        var chest = Bone(Bone(Bone(hips, "Spine", 0.1f), "Spine1", 0.15f), "Spine2", 0.15f);
        Bone(Bone(chest, "Neck", 0.2f), "Head", 0.1f);
        Bone(chest, "LeftShoulder", 0.15f); Bone(chest, "RightShoulder", 0.15f); Bone(hips, "LeftUpLeg", -0.1f); Bone(hips, "RightUpLeg", -0.1f);
        body.bones = bones.ToArray(); body.rootBone = hips;
        vis.m_bodyModel = body;
        player.AddComponent<CapsuleCollider>();
        var p = player.AddComponent<Player>();
        p.m_eye = Child(player, "EyePos"); p.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        p.m_health = 25f;
        var unarmed = Item(T.OneHandedWeapon, new[] { "PlayerUnarmed", "1", "0" });
        unarmed.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = Skills.SkillType.Unarmed;
        p.m_unarmedWeapon = unarmed.GetComponent<ItemDrop>().m_itemData;

        foreach (var (name, token, drop, boss) in new[] {
            ("Serpent", "$enemy_serpent", "SerpentScale", false), ("Leech", "$enemy_leech", "Bloodbag", false), ("Deer", "$enemy_deer", "DeerHide", false), ("Neck", "$enemy_neck", "NeckTail", false),
            ("Eikthyr", "$enemy_eikthyr", "TrophyEikthyr", true), ("gd_king", "$enemy_gdking", "TrophyTheElder", true), ("Bonemass", "$enemy_bonemass", "TrophyBonemass", true),
            ("Dragon", "$enemy_dragon", "TrophyDragonQueen", true), ("GoblinKing", "$enemy_goblinking", "TrophyGoblinKing", true), ("SeekerQueen", "$enemy_seekerqueen", "TrophySeekerQueen", true), ("FrozenKing", "$enemy_frozenking", "TrophyFader", true) })
        {
            var go = Make(name);
            go.AddComponent<ZSyncAnimation>();
            go.AddComponent<CapsuleCollider>();
            var c = go.AddComponent<Humanoid>();
            // Every boss gets 2500 health and every other creature 100, unlike the game, where
            // each creature has its own health; Eikthyr, for example, has far less than the later
            // bosses.
            c.m_name = token; c.m_boss = boss; c.m_health = boss ? 2500f : 100f;
            if (boss) c.m_bossEvent = "boss_" + name.ToLowerInvariant();
            Localization.instance.AddWord(token, Words(name));
            go.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = s_made[drop], m_amountMin = 1, m_amountMax = 1, m_chance = 1f });
        }

        Trader("Haldor", "$npc_haldor", "Coins:0", "FishingRod:1:350", "FishingBait:20:10", "HelmetHat5:1:500", "BeltStrength:1:950", "Wishbone:1:2500");
        Trader("Hildir", "$npc_hildir", "HelmetHat8:1:300", "ArmorRagsChest:1:150", "ArmorRagsLegs:1:150", "CapeDeerHide:1:200");
        Trader("BogWitch", "$npc_bogwitch", "FishingBaitSwamp:20:20", "SpiceForests:5:120", "SpiceOceans:5:150", "MeadBaseHealthMinor:1:80");
    }

    static void Trader(string name, string token, params string[] items)
    {
        var go = Make(name);
        go.AddComponent<CapsuleCollider>();
        var t = go.AddComponent<Trader>();
        t.m_name = token;
        Localization.instance.AddWord(token, name == "BogWitch" ? "Bog Witch" : name);
        foreach (var i in items)
        {
            var p = i.Split(':');
            if (p.Length < 3) continue;
            t.m_items.Add(new Trader.TradeItem { m_prefab = Drop(p[0]), m_stack = int.Parse(p[1]), m_price = int.Parse(p[2]) });
        }
        t.m_randomStartTrade.Add("Take a look at my wares.");
        t.m_randomBuy.Add("A fine choice.");
        t.m_randomSell.Add("I'll take that off your hands.");
    }

    public static List<Recipe> Recipes(ObjectDB db)
    {
        var list = new List<Recipe>();
        ItemDrop D(string n) => db.GetItemPrefab(n)?.GetComponent<ItemDrop>();
        CraftingStation S(string n) => n == null ? null : (ZNetScene.instance?.GetPrefab(n) ?? (s_made.TryGetValue(n, out var g) ? g : null))?.GetComponent<CraftingStation>();
        void R(string item, int amount, string station, int level, bool oneOf, params (string, int)[] req)
        {
            var d = D(item);
            if (d == null) return;
            var r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Recipe_" + item; r.m_item = d; r.m_amount = amount; r.m_craftingStation = S(station); r.m_minStationLevel = level; r.m_requireOnlyOneIngredient = oneOf;
            r.m_resources = req.Select(q => new Piece.Requirement { m_resItem = D(q.Item1), m_amount = q.Item2, m_amountPerLevel = Math.Max(1, q.Item2 / 2) }).Where(q => q.m_resItem != null).ToArray();
            list.Add(r);
        }
        R("FishRaw", 2, null, 1, true, Enumerable.Range(1, 12).Select(i => (i == 4 ? "Fish4_cave" : "Fish" + i, 1)).ToArray());
        R("Hammer", 1, null, 1, false, ("Wood", 3), ("Stone", 2));
        R("SpearFlint", 1, "piece_workbench", 1, false, ("Wood", 5), ("Flint", 10), ("LeatherScraps", 2));
        R("SpearBronze", 1, "forge", 1, false, ("Wood", 5), ("Bronze", 6), ("DeerHide", 2));
        R("ArmorLeatherChest", 1, "piece_workbench", 1, false, ("DeerHide", 6));
        R("ArmorLeatherLegs", 1, "piece_workbench", 1, false, ("DeerHide", 6));
        R("HelmetLeather", 1, "piece_workbench", 1, false, ("DeerHide", 6));
        R("CapeDeerHide", 1, "piece_workbench", 1, false, ("DeerHide", 4), ("BoneFragments", 5));
        R("FishingBaitForest", 20, "piece_preptable", 1, false, ("FishingBait", 20), ("TrophyDeer", 1));
        R("FishingBaitOcean", 20, "piece_preptable", 1, false, ("FishingBait", 20), ("TrophySerpent", 1));
        R("FishCooked", 1, "piece_cauldron", 1, false, ("FishRaw", 1));
        R("FishWraps", 1, "piece_cauldron", 2, false, ("FishCooked", 1), ("Barley", 4));
        R("MeadBaseHealthMinor", 1, "piece_cauldron", 1, false, ("Blueberries", 5), ("Raspberry", 8), ("Dandelion", 1));
        R("FireworksRocket_White", 1, "piece_workbench", 1, false, ("Wood", 2), ("Resin", 2));
        return list;
    }

    public static List<StatusEffect> StatusEffects()
    {
        var list = new List<StatusEffect>();
        foreach (var (name, token, ttl, msg) in new[] { ("Wet", "$se_wet_name", 120f, "You are wet"), ("Cold", "$se_cold_name", 0f, "You are cold"), ("Freezing", "$se_freezing_name", 0f, ""),
            ("Rested", "$se_rested_name", 480f, "You are rested"), ("Warm", "$se_warm_name", 0f, ""), ("Resting", "$se_resting_name", 0f, ""), ("Shelter", "$se_shelter_name", 0f, ""), ("CorpseRun", "$se_corpserun_name", 50f, "") })
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            // Each effect carries only a name, a duration, a start message and a blank icon. It
            // has none of the stat changes the game's versions apply, such as Rested's faster
            // health and stamina regeneration.
            se.name = name; se.m_name = token; se.m_ttl = ttl; se.m_startMessage = msg; se.m_icon = Icon(name);
            Localization.instance.AddWord(token, name);
            list.Add(se);
        }
        return list;
    }
}
