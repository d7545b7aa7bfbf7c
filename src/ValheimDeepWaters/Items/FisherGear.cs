using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
///     Fisherman's gear: a sou'wester, an oilskin coat, a striped shirt and waxed overalls with tall rubber boots,
///     plus two angler's caps made over from Hildir's caps. Wearing the whole set keeps the wearer from getting wet.
///     The models are fitted to the player body's mesh and skinned to its bones.
/// </summary>
internal static class FisherGear
{
    private sealed class Piece
    {
        public string Prefab = "", Clone = "", Model = "", Rigid = "", Name = "", Desc = "";
        public float Armor, Weight;
        public (string item, int amount)[] Recipe = System.Array.Empty<(string, int)>();
    }

    private static readonly Piece[] Pieces =
    {
        new()
        {
            Prefab = "VDW_FisherHat", Clone = "HelmetLeather", Model = "fisher_hat", Rigid = "Head",
            Name = "Sou'wester",
            Desc = "An oiled hat with a long brim at the back, so the rain runs off down your coat and not your neck.",
            Armor = 3f, Weight = 1f,
            Recipe = new[] { ("LeatherScraps", 4), ("Resin", 6) }
        },
        new()
        {
            Prefab = "VDW_FisherCoat", Clone = "CapeDeerHide", Model = "fisher_coat", Rigid = "Hips",
            Name = "Oilskin Coat",
            Desc = "A long waxed coat, worn open. It sheds rain and sea spray alike.",
            Armor = 3f, Weight = 4f,
            Recipe = new[] { ("DeerHide", 4), ("LeatherScraps", 4), ("Resin", 8) }
        },
        new()
        {
            Prefab = "VDW_FisherShirt", Clone = "ArmorLeatherChest", Model = "fisher_chest", Rigid = "Hips",
            Name = "Striped Fisher's Shirt",
            Desc = "A thick striped wool shirt. Warm when wet.",
            Armor = 2f, Weight = 2f,
            Recipe = new[] { ("LeatherScraps", 3), ("DeerHide", 1) }
        },
        new()
        {
            Prefab = "VDW_FisherOveralls", Clone = "ArmorLeatherLegs", Model = "fisher_legs", Rigid = "Hips",
            Name = "Oilskin Overalls",
            Desc = "Waxed bib overalls tucked into tall rubber boots. Wade in up to your knees and stay dry.",
            Armor = 4f, Weight = 5f,
            Recipe = new[] { ("DeerHide", 3), ("LeatherScraps", 6), ("Resin", 8) }
        }
    };

    // The two crafted angler's hats, each made from one of Hildir's caps: the piece, the fishing effects it gives
    // while worn, and whether it resists frost.
    private static readonly (Piece piece, Dictionary<string, float> fx, bool frost)[] Caps =
    {
        (new Piece
        {
            Prefab = "VDW_IceAnglerCap", Clone = "HelmetHat8", Model = "fisher_beanie", Rigid = "Head",
            Name = "Ice Angler's Watch Cap",
            Desc = "Hildir's grey fur cap knitted over into a snug watch cap, rolled up above the ears so you hear the ice creak. Warm through a long wait over a hole in the ice.",
            Armor = 2f, Weight = .5f,
            Recipe = new[] { ("HelmetHat8", 1), ("WolfPelt", 2), ("VDW_Mat_rime", 2) }
        }, new() { ["HookWindow"] = .15f, ["IceBite"] = .3f }, true),
        (new Piece
        {
            Prefab = "VDW_SunAnglerCap", Clone = "HelmetHat5", Model = "fisher_bucket", Rigid = "Head",
            Name = "Sun Angler's Cap",
            Desc = "Hildir's red cap made over into a wide cotton bucket hat that keeps the sun off your eyes, a fly in its band and a float and a few hooks pinned on for luck.",
            Armor = 2f, Weight = .5f,
            Recipe = new[] { ("HelmetHat5", 1), ("Feathers", 3), ("VDW_Mat_scales", 3) }
        }, new() { ["DayBite"] = .25f }, false)
    };

    /// <summary>The set's status effect: while it's on, the wearer can't get wet (see <see cref="KeepDry"/>).</summary>
    private static StatusEffect _setEffect = null!;

    private static int _setHash;

    // The prefab's model to its painted stand-in: texture, whether it's the chest, and an extra matte mesh to wear with it.
    private static readonly Dictionary<string, (string tex, bool chest, string? skirtFile)> PaintedTextures = new()
    {
        ["fisher_chest"] = ("fisher_shirt_paint_v3", true, null),
        ["fisher_legs"] = ("fisher_overalls_paint_v14", false, "fisher_boot_rims")
    };

    private const string CoatPaintTex = "fisher_coat_paint_v16";
    private static Texture2D? _clear;

    // Fitted and weighted meshes, by model: built once, shared by every item that wears them.
    private static readonly Dictionary<string, List<(Mesh mesh, Material[] materials)>> Built = new();

    // Each model's scale out of the fit, for the dropped item's grounding copy.
    private static readonly Dictionary<string, float> ModelScale = new();

    // The coat's skirt bones, added past the body's own, and where the hips stand for them.
    internal const int SkirtBones = 8;
    internal static Vector2 SkirtHips;

    public static void Register()
    {
        // A null body leaves every model unfitted. The items are still registered with their
        // vanilla look.
        var body = PrefabManager.Instance.GetPrefab("Player")?.GetComponent<VisEquipment>()?.m_bodyModel;
        if (body == null)
            Plugin.Log.LogWarning("Fisherman's gear: the player body wasn't found; the gear keeps the vanilla look.");

        _setEffect = FishingBuffs.MakeGearStatus(new BuffDefinition
        {
            Id = "set_fisherman", Name = "Fisherman's Oilskins", Kind = "Gear",
            Effects = new() { ["ReelStamina"] = .15f, ["HookWindow"] = .1f }
        });
        // The set refuses the Wet status outright (see KeepDry).
        _setEffect.m_tooltip = "Rain can't soak you\n" + _setEffect.m_tooltip;
        // Kept for KeepDry. It stays 0 until Register runs, and KeepDry does nothing while it is
        // 0.
        _setHash = _setEffect.NameHash();

        foreach (var p in Pieces)
            try { RegisterPiece(p, body); }
            catch (System.Exception e) { Plugin.Log.LogError($"Fisherman's gear: '{p.Prefab}' failed: {e}"); }

        foreach (var (p, fx, frost) in Caps)
            try { RegisterCap(p, fx, frost, body); }
            catch (System.Exception e) { Plugin.Log.LogError($"Angler cap '{p.Prefab}' failed: {e}"); }
    }

    /// <summary>The two angler's hats: Hildir's cap made over into one, with the cap itself in the recipe. Their effects come with an equip status; the Ice Angler's also resists frost.</summary>
    private static void RegisterCap(Piece p, Dictionary<string, float> fx, bool frost, SkinnedMeshRenderer? body)
    {
        if (PrefabManager.Instance.GetPrefab(p.Clone) == null)
        {
            Plugin.Log.LogWarning($"Angler cap: no vanilla '{p.Clone}' to make '{p.Name}' from.");
            return;
        }
        // Unlike the set pieces, no per-level cost is given here.
        var item = new CustomItem(p.Prefab, p.Clone, new ItemConfig
        {
            CraftingStation = "piece_workbench",
            MinStationLevel = 2,
            Requirements = p.Recipe.Select(r => new RequirementConfig(r.item, r.amount)).ToArray()
        });
        if (item.ItemDrop == null)
            return;

        var shared = item.ItemDrop.m_itemData.m_shared;
        var buff = new BuffDefinition { Id = p.Prefab.ToLowerInvariant(), Name = p.Name, Kind = "Gear", Effects = fx };
        var status = FishingBuffs.MakeGearStatus(buff);
        // The same effect text is shown both on the status and after the item's description.
        var bits = FishingBuffs.EffectText(buff) + (frost ? "\nResistant to frost" : "");
        status.m_tooltip = bits;
        shared.m_name = Loc.Token("vdw_" + p.Prefab.ToLowerInvariant(), p.Name);
        shared.m_description = Loc.Token("vdw_" + p.Prefab.ToLowerInvariant() + "_desc", p.Desc + "\n\n" + bits);
        shared.m_armor = p.Armor;
        shared.m_armorPerLevel = 1f;
        shared.m_weight = p.Weight;
        shared.m_movementModifier = 0f;
        shared.m_maxQuality = 2;
        shared.m_setName = "";            // not one of the set
        shared.m_setSize = 0;
        shared.m_setStatusEffect = null;  // no set bonus for a cap
        shared.m_equipStatusEffect = status;
        shared.m_damageModifiers = frost
            ? new() { new() { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant } } : new();
        // Worn over hidden hair, the beard left showing.
        shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
        shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default;

        var model = CustomModels.LoadBundleAsset<GameObject>(p.Model);
        if (model == null)
            Plugin.Log.LogWarning($"Angler cap: no '{p.Model}' model in the bundles; '{p.Name}' keeps Hildir's cap's look.");
        else if (body != null)
            Dress(item.ItemPrefab, model, body, p);
        ItemManager.Instance.AddItem(item);
        ItemIcons.ApplyHandMadeOnly(item.ItemPrefab, p.Model);
        // Runs after the icons are applied, so the status takes the item's current first icon when
        // it has none of its own.
        if (status.m_icon == null)
            status.m_icon = shared.m_icons?.Length > 0 ? shared.m_icons[0] : null;
    }

    private static void RegisterPiece(Piece p, SkinnedMeshRenderer? body)
    {
        // The third value is the per-level upgrade cost, halved with integer division: 4 gives 2,
        // 3 gives 1, 1 gives 0.
        var recipe = p.Recipe.Select(r => new RequirementConfig(r.item, r.amount, r.amount / 2)).ToArray();
        var item = new CustomItem(p.Prefab, p.Clone, new ItemConfig
        {
            CraftingStation = "piece_workbench",
            MinStationLevel = 2,
            Requirements = recipe
        });
        if (item.ItemDrop == null) { Plugin.Log.LogWarning($"Fisherman's gear: couldn't clone '{p.Clone}'."); return; }

        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_name = Loc.Token("vdw_" + p.Prefab.ToLowerInvariant(), p.Name);
        shared.m_description = Loc.Token("vdw_" + p.Prefab.ToLowerInvariant() + "_desc", p.Desc);
        shared.m_armor = p.Armor;
        shared.m_armorPerLevel = 1.5f;
        shared.m_weight = p.Weight;
        shared.m_movementModifier = 0f;
        shared.m_setName = "vdw_fisherman";
        // All four pieces make the set. The caps clear m_setName, so they never count toward it.
        shared.m_setSize = Pieces.Length;
        shared.m_setStatusEffect = _setEffect;
        // The sou'wester hides the hair, like Hildir's cap.
        if (p.Rigid == "Head")
        {
            shared.m_helmetHideHair = ItemDrop.ItemData.HelmetHairType.Hidden;
            shared.m_helmetHideBeard = ItemDrop.ItemData.HelmetHairType.Default;
        }

        var model = CustomModels.LoadBundleAsset<GameObject>(p.Model);
        if (model == null)
            Plugin.Log.LogWarning($"Fisherman's gear: no '{p.Model}' model in the bundles; '{p.Name}' keeps the vanilla look.");
        else if (body != null)
            Dress(item.ItemPrefab, model, body, p);

        // Painted onto the body's armour material for the pieces that have a texture; the overalls also wear
        // their matte boot rims as a mesh of their own.
        if (body != null && PaintedTextures.TryGetValue(p.Model, out var painted)
            && Paint(item.ItemPrefab, shared, body, painted.tex, painted.chest)
            && painted.skirtFile != null)
        {
            var skirt = CustomModels.LoadBundleAsset<GameObject>(painted.skirtFile);
            var parts = skirt == null ? null
                : Build(skirt, body, new() { Model = painted.skirtFile, Rigid = p.Rigid });
            if (parts is { Count: > 0 })
                AttachSkin(item.ItemPrefab, parts.Select(x => (x.mesh, x.materials.Select(Matte).ToArray())).ToList(), p);
            else
                Plugin.Log.LogWarning($"Fisherman's gear: no '{painted.skirtFile}' model in the bundles; '{p.Name}' is worn painted on only.");
        }
        // The coat wears its skirt and trim under the body's shader, with its own paint.
        if (body != null && p.Model == "fisher_coat")
            PaintCoat(item.ItemPrefab, body, p);

        ItemManager.Instance.AddItem(item);
        ItemIcons.ApplyHandMadeOnly(item.ItemPrefab, p.Model);
    }

    /// <summary>
    ///     Paints a piece onto a copy of the body's material in the chest or legs slot, used as the item's armour
    ///     material, and drops the worn model's attach_skin in its favour.
    /// </summary>
    private static bool Paint(GameObject prefab, ItemDrop.ItemData.SharedData shared, SkinnedMeshRenderer body,
        string texName, bool chest)
    {
        var tex = CustomModels.LoadBundleAsset<Texture2D>(texName);
        var donor = body.sharedMaterial;
        if (tex == null || donor == null)
        {
            Plugin.Log.LogWarning($"Fisherman's gear: no '{texName}' texture in the bundles; the worn model is used.");
            return false;
        }
        var slot = chest ? "_Chest" : "_Legs";
        // The body's shader with the painted texture; the chest keeps the body's normal map unless the paint has
        // its own, and no metal map.
        var mat = new Material(donor) { name = "vdw_" + texName };
        mat.SetTexture(slot + "Tex", tex);
        // The legs drop the body's normal map, and the chest keeps it. A "_nrm" texture in the
        // bundles overrides either.
        mat.SetTexture(slot + "BumpMap", chest ? donor.GetTexture(slot + "BumpMap") : null);
        if (CustomModels.LoadBundleAsset<Texture2D>(texName + "_nrm") is { } nrm)
            mat.SetTexture(slot + "BumpMap", nrm);
        mat.SetTexture(slot + "Metal", null);
        shared.m_armorMaterial = mat;

        // The painted material replaces the worn model, so any attach_skin Dress just built is
        // removed. Extra meshes such as the boot rims must be attached after this.
        foreach (Transform ch in prefab.transform.Cast<Transform>().ToList())
            if (ch.name == "attach_skin")
                Object.DestroyImmediate(ch.gameObject);
        return true;
    }

    /// <summary>
    ///     Wears the model the way the body wears its armour: its meshes, fitted and weighted to the body's bones,
    ///     go under a new attach_skin. The dropped item either keeps its own renderers, retextured, or gets a copy
    ///     of the model to lie on the ground, with a collider if it has none.
    /// </summary>
    private static void Dress(GameObject prefab, GameObject model, SkinnedMeshRenderer body, Piece p)
    {
        var parts = Build(model, body, p);
        if (parts.Count == 0)
            return;

        foreach (Transform ch in prefab.transform.Cast<Transform>().ToList())
            if (ch.name == "attach" || ch.name == "attach_skin")
                Object.DestroyImmediate(ch.gameObject);

        // Head pieces always get the ground copy. Other pieces use it only when the prefab's own
        // renderers can't be retextured.
        if (p.Rigid == "Head" || !Retexture(prefab, parts, p))
        {
            // The vanilla item's look is switched off whether or not a ground copy follows.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                r.enabled = false;
            if (ModelScale.TryGetValue(p.Model, out var scale))
            {
                // The dropped item shows a copy of the model's own meshes, scaled as the fit scaled them and centred.
                var ground = new GameObject("vdw_ground");
                ground.transform.SetParent(prefab.transform, false);
                var s = scale * body.transform.lossyScale.x;
                Bounds box = default;
                bool first = true;
                foreach (var (t, m, mats) in model.GetComponentsInChildren<MeshFilter>(true).Select(f =>
                             (f.transform, f.sharedMesh, f.GetComponent<MeshRenderer>()?.sharedMaterials))
                         .Concat(model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r =>
                             (r.transform, r.sharedMesh, r.sharedMaterials))))
                {
                    if (m == null || t.name.StartsWith("fitref", System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    var go = new GameObject(t.name);
                    go.transform.SetParent(ground.transform, false);
                    var m2 = model.transform.worldToLocalMatrix * t.localToWorldMatrix;
                    go.transform.localPosition = m2.GetColumn(3);
                    go.transform.localRotation = m2.rotation;
                    go.transform.localScale = m2.lossyScale;
                    go.AddComponent<MeshFilter>().sharedMesh = m;
                    if (mats != null)
                        go.AddComponent<MeshRenderer>().sharedMaterials = mats;
                    var wb = GeometryUtility.CalculateBounds(m.vertices, m2);
                    if (first) { box = wb; first = false; }
                    else box.Encapsulate(wb);
                }
                ground.transform.localScale = Vector3.one * s;
                // Centres the parts' combined bounds on the prefab. For example, a centre of (0,
                // 0.5, 0) with s = 2 sits at (0, -1, 0).
                ground.transform.localPosition = -box.center * s;
                // A collider is added only if there is no active solid collider already. Each side
                // is at least 0.1.
                if (!prefab.GetComponentsInChildren<Collider>(true).Any(c => !c.isTrigger && c.gameObject.activeSelf))
                {
                    var col = prefab.AddComponent<BoxCollider>();
                    col.center = Vector3.zero;
                    col.size = Vector3.Max(box.size * s, Vector3.one * .1f);
                }
            }
        }
        // A head piece is worn under the body's shader with its own textures.
        if (p.Rigid == "Head")
            parts = parts.Select(x => (x.mesh, x.materials.Select(m => BodyShaded(m, body)).ToArray())).ToList();
        AttachSkin(prefab, parts, p);
    }

    /// <summary>
    ///     The coat: its skirt and its trim (belt, placket and cuffs) worn under the body's shader, in place of any
    ///     attach_skin built so far, and the coat's paint handed to <see cref="CoatPaint"/>.
    /// </summary>
    private static void PaintCoat(GameObject prefab, SkinnedMeshRenderer body, Piece p)
    {
        var tex = CustomModels.LoadBundleAsset<Texture2D>(CoatPaintTex);
        var skirtModel = CustomModels.LoadBundleAsset<GameObject>("fisher_coat_skirt");
        if (tex == null || skirtModel == null)
        {
            Plugin.Log.LogWarning($"Fisherman's gear: the coat's paint or skirt isn't in the bundles; the whole coat is worn.");
            return;
        }
        var skirt = Build(skirtModel, body, new() { Model = "fisher_coat_skirt", Rigid = p.Rigid });
        if (skirt.Count == 0)
            return;
        // Removes the full coat that Dress attached; only the skirt and trim are worn, and the
        // rest comes from CoatPaint.
        foreach (Transform ch in prefab.transform.Cast<Transform>().ToList())
            if (ch.name == "attach_skin")
                Object.DestroyImmediate(ch.gameObject);

        var painted = skirt.Select(x => (x.mesh, x.materials.Select(m => BodyShaded(m, body)).ToArray())).ToList();
        AttachSkin(prefab, painted, p);

        var trim = CustomModels.LoadBundleAsset<GameObject>("fisher_coat_trim");
        var trimParts = trim == null ? null : Build(trim, body, new() { Model = "fisher_coat_trim", Rigid = p.Rigid });
        if (trimParts is { Count: > 0 })
            AttachSkin(prefab, trimParts.Select(x => (x.mesh, x.materials.Select(m => BodyShaded(m, body)).ToArray())).ToList(), p);
        else
            Plugin.Log.LogWarning($"Fisherman's gear: no 'fisher_coat_trim' model in the bundles; the coat has no belt or cuffs.");

        CoatPaint.Enable(prefab.name, tex,
            CustomModels.LoadBundleAsset<Texture2D>(CoatPaintTex + "_nrm"));
    }

    /// <summary>
    ///     The body's shader with the source's textures; the body's own chest and leg textures go clear under it.
    /// </summary>
    private static Material BodyShaded(Material? src, SkinnedMeshRenderer body)
    {
        var donor = body.sharedMaterial;
        if (src == null || donor == null || !src.HasProperty("_MainTex"))
            return src!;
        if (_clear == null)
        {
            // One 4×4 fully transparent texture, made once and shared by every body-shaded
            // material.
            _clear = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "vdw_clear" };
            _clear.SetPixels32(Enumerable.Repeat(new Color32(0, 0, 0, 0), 16).ToArray());
            _clear.Apply();
        }
        var m = new Material(donor) { name = src.name + "_bodyshaded" };
        m.SetTexture("_MainTex", src.GetTexture("_MainTex"));
        if (m.HasProperty("_SkinBumpMap"))
            m.SetTexture("_SkinBumpMap", src.HasProperty("_BumpMap") ? src.GetTexture("_BumpMap") : null);
        // Hidden under the gear: the body's own chest and leg clothes go clear.
        foreach (var slot in new[] { "_Chest", "_Legs" })
        {
            if (m.HasProperty(slot + "Tex")) m.SetTexture(slot + "Tex", _clear);
            if (m.HasProperty(slot + "BumpMap")) m.SetTexture(slot + "BumpMap", null);
            if (m.HasProperty(slot + "Metal")) m.SetTexture(slot + "Metal", null);
        }
        if (m.HasProperty("_SkinColor")) m.SetColor("_SkinColor", Color.white);
        return m;
    }

    /// <summary>A copy of the material with no metal and little gloss.</summary>
    private static Material Matte(Material m)
    {
        if (m == null)
            return m!;
        var matte = new Material(m) { name = m.name + "_matte" };
        if (matte.HasProperty("_MetallicGlossMap"))
            matte.SetTexture("_MetallicGlossMap", null);
        matte.DisableKeyword("_METALLICGLOSSMAP");
        if (matte.HasProperty("_Metallic"))
            matte.SetFloat("_Metallic", 0f);
        if (matte.HasProperty("_Glossiness"))
            matte.SetFloat("_Glossiness", .12f);
        return matte;
    }

    /// <summary>
    ///     Adds the parts under a new inactive attach_skin, each a renderer skinned to the player body's bones. A
    ///     part with more bind poses than the body has bones uses the skirt bones, driven by a <see cref="FisherSkirt"/>.
    /// </summary>
    private static void AttachSkin(GameObject prefab, List<(Mesh mesh, Material[] materials)> parts, Piece p)
    {
        var body = PrefabManager.Instance.GetPrefab("Player")?.GetComponent<VisEquipment>()?.m_bodyModel;
        if (body == null)
            return;
        var root = new GameObject("attach_skin");
        root.SetActive(false);
        root.transform.SetParent(prefab.transform, false);
        foreach (var (mesh, materials) in parts)
        {
            var go = new GameObject(mesh.name);
            go.transform.SetParent(root.transform, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.sharedMaterials = materials;
            // The renderer uses the body's own bone array. This is why every weight here is an
            // index into body.bones, plus the skirt range.
            smr.bones = body.bones;
            smr.rootBone = body.rootBone;
            // The body's bounds, updated offscreen, so the part isn't culled where the body isn't.
            smr.localBounds = body.localBounds;
            smr.updateWhenOffscreen = true;
            if (mesh.bindposes.Length > body.bones.Length)
                go.AddComponent<FisherSkirt>().HipsName = p.Rigid;
        }
    }

    /// <summary>
    ///     Gives the prefab's own renderers the model's main texture (the material named for the piece, else the
    ///     first), so the dropped item looks like the worn one. False when there's no texture or no renderer.
    /// </summary>
    private static bool Retexture(GameObject prefab, List<(Mesh mesh, Material[] materials)> parts, Piece p)
    {
        // Head models never reach here (Dress tests Rigid first), so anything else looks for
        // "overall".
        string want = p.Model == "fisher_coat" ? "coat" : p.Model == "fisher_chest" ? "shirt" : "overall";
        var materials = parts.SelectMany(x => x.materials).Where(m => m != null).ToList();
        var source = materials.FirstOrDefault(m => m.name.IndexOf(want, System.StringComparison.OrdinalIgnoreCase) >= 0)
            ?? materials.FirstOrDefault();
        var tex = source != null && source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
        var renderers = prefab.GetComponentsInChildren<Renderer>(true)
            .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToList();
        if (tex == null || renderers.Count == 0)
            return false;
        foreach (var r in renderers)
        {
            r.enabled = true;
            r.sharedMaterials = r.sharedMaterials.Select(m =>
            {
                if (m == null)
                    return m;
                var copy = new Material(m) { name = m.name + "_vdw_" + want };
                if (copy.HasProperty("_MainTex"))
                    copy.SetTexture("_MainTex", tex);
                if (copy.HasProperty("_Color"))
                    copy.SetColor("_Color", Color.white);
                return copy;
            }).ToArray();
        }
        return true;
    }

    /// <summary>
    ///     The model's meshes in the body's mesh space, weighted to the body's bones. The fit comes from the model's
    ///     fitref mesh (see <see cref="FitToBody"/>), turned over if it put the model's left arm on the body's right.
    ///     A skinned mesh keeps its own painted weights remapped to the body's bones; anything else is weighted by
    ///     the body vertices nearest each vertex, with the coat and overalls blended toward their mirror image near
    ///     the middle, boots held to one bone, a vertex colour pulling toward the rigid bone, and the coat's lower
    ///     part hung on the skirt bones.
    /// </summary>
    private static List<(Mesh mesh, Material[] materials)> Build(GameObject model, SkinnedMeshRenderer body, Piece p)
    {
        if (Built.TryGetValue(p.Model, out var cached))
            return cached;
        var result = new List<(Mesh mesh, Material[] materials)>();
        // Cached before building, so a failed or partial build is also returned on every later
        // call and is never retried. The key is the model name, so every item using the same model
        // shares these meshes.
        Built[p.Model] = result;            // registered up front: a failed build stays empty

        var bodyMesh = body.sharedMesh;
        if (bodyMesh == null || !bodyMesh.isReadable)
        {
            Plugin.Log.LogWarning("Fisherman's gear: the body mesh can't be read.");
            return result;
        }
        var bodyPts = bodyMesh.vertices;
        var bodyW = bodyMesh.boneWeights;

        var meshes = model.GetComponentsInChildren<MeshFilter>(true);
        // The first MeshFilter whose name starts with "fitref" serves only for fitting and is
        // never worn.
        var fit = meshes.FirstOrDefault(m => m.name.StartsWith("fitref", System.StringComparison.OrdinalIgnoreCase));
        if (fit == null || fit.sharedMesh == null || !fit.sharedMesh.isReadable)
        {
            Plugin.Log.LogWarning($"Fisherman's gear: '{p.Model}' has no fitref.");
            return result;
        }
        // Everything is read in the model's own space.
        Matrix4x4 toModel(Transform t) => model.transform.worldToLocalMatrix * t.localToWorldMatrix;
        var fitToBody = FitToBody(fit.sharedMesh.vertices.Select(v => toModel(fit.transform).MultiplyPoint3x4(v)).ToArray(),
            bodyPts, out float fitError, out bool mirrored);
        // The fit can put the model's left arm on the body's right; then it is reflected through the plane between
        // the body's arms.
        var modelBones = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(s => s.bones).Where(b => b != null).ToList();
        var leftArm = modelBones.FirstOrDefault(b => b.name == "LeftArm");
        var rightArm = modelBones.FirstOrDefault(b => b.name == "RightArm");
        int leftIndex = System.Array.FindIndex(body.bones, b => b != null && b.name == "LeftArm");
        int rightIndex = System.Array.FindIndex(body.bones, b => b != null && b.name == "RightArm");
        if (leftArm != null && rightArm != null && leftIndex >= 0 && rightIndex >= 0)
        {
            // Each arm bone's position in the body mesh's space is the origin of its inverse bind
            // pose.
            Vector3 left = bodyMesh.bindposes[leftIndex].inverse.MultiplyPoint3x4(Vector3.zero), right = bodyMesh.bindposes[rightIndex].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 wl = fitToBody.MultiplyPoint3x4(toModel(leftArm).MultiplyPoint3x4(Vector3.zero));
            // The model's LeftArm landed nearer the body's RightArm than its LeftArm.
            if ((wl - right).sqrMagnitude < (wl - left).sqrMagnitude)
            {
                var mid = (left + right) * .5f; var axis = (left - right).normalized;
                var mirror = Matrix4x4.identity;
                for (int a = 0; a < 3; a++)
                    for (int b2 = 0; b2 < 3; b2++)
                        mirror[a, b2] = (a == b2 ? 1f : 0f) - 2 * axis[a] * axis[b2];
                fitToBody = Matrix4x4.Translate(mid) * mirror * Matrix4x4.Translate(-mid) * fitToBody;
                mirrored = !mirrored;
                Plugin.Log.LogDebug($"Fisherman's gear: '{p.Model}' was fitted to the body's other side - flipped so its left is the body's left.");
            }
        }
        int rigidBone = System.Array.FindIndex(body.bones, b => b != null && b.name == p.Rigid);
        if (rigidBone < 0)
            Plugin.Log.LogWarning($"Fisherman's gear: no '{p.Rigid}' bone in the body "
                + $"(bones: {string.Join(", ", body.bones.Where(b => b != null).Select(b => b.name))}).");

        float hRange = bodyPts.Max(v => v.y) - bodyPts.Min(v => v.y), wRange = bodyPts.Max(v => v.z) - bodyPts.Min(v => v.z);
        // For example, a body 2.0 tall gives unit = 0.01. All the "cm" figures below (2, 6, 15,
        // 35) are multiples of this.
        float unit = Mathf.Max(hRange, wRange) / 200f;   // about a centimetre of the body

        // The fit is a uniform scale times a signed permutation, so the x scale is the whole
        // scale.
        ModelScale[p.Model] = fitToBody.lossyScale.x;

        foreach (var (t, mesh, materials, fileBones) in meshes
            .Where(f => f != fit)
            .Select(f => (f.transform, f.sharedMesh, f.GetComponent<MeshRenderer>()?.sharedMaterials, (Transform[]?)null))
            .Concat(model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(s => !s.name.StartsWith("fitref", System.StringComparison.OrdinalIgnoreCase))
                .Select(s => (s.transform, s.sharedMesh, s.sharedMaterials, s.bones))))
        {
            if (mesh == null || !mesh.isReadable)
                continue;
            var m = fitToBody * toModel(t);
            // Normals go through the inverse transpose so they stay perpendicular to the surface
            // under the fit's transform.
            var normalMatrix = m.inverse.transpose;
            var verts = mesh.vertices.Select(v => m.MultiplyPoint3x4(v)).ToArray();
            var wornMesh = new Mesh { name = mesh.name.Replace("_model", "") + "_worn" };
            // Above this count, 16-bit indices can't address every vertex.
            if (verts.Length > 65000)
                wornMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            wornMesh.vertices = verts;
            var normals = mesh.normals;
            if (normals.Length == verts.Length)
                wornMesh.normals = normals.Select(n => normalMatrix.MultiplyVector(n).normalized).ToArray();
            var tangents = mesh.tangents;
            if (tangents.Length == verts.Length)
                wornMesh.tangents = tangents.Select(tan =>
                {
                    var td = m.MultiplyVector(tan).normalized;
                    // A mirroring fit flips the tangents' handedness.
                    return new Vector4(td.x, td.y, td.z, mirrored ? -tan.w : tan.w);
                }).ToArray();
            var uvs = new List<Vector2>();
            mesh.GetUVs(0, uvs);
            if (uvs.Count == verts.Length)
                wornMesh.SetUVs(0, uvs);
            wornMesh.subMeshCount = mesh.subMeshCount;
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                // A mirroring fit turns the faces inside out; the winding is reversed to keep them facing out.
                var tris = mesh.GetTriangles(i);
                if (mirrored)
                    for (int q = 0; q + 2 < tris.Length; q += 3)
                        (tris[q + 1], tris[q + 2]) = (tris[q + 2], tris[q + 1]);
                wornMesh.SetTriangles(tris, i);
            }

            // A skinned mesh keeps the weights it was painted with, on the body's bones of the same names.
            int used = 0;
            // Only SkinnedMeshRenderer parts carry their own bones. MeshFilter parts always come
            // through as null and are weighted from the body.
            var weights = fileBones != null ? PaintedWeights(mesh, fileBones, body.bones, out used) : null;
            if (weights != null)
            {
                wornMesh.boneWeights = weights;
                var skinPoses = bodyMesh.bindposes;
                if (used > 0 && rigidBone >= 0)
                {
                    // Same layout as the coat's computed skirt: eight copies of the rigid bone's
                    // pose after the body's, so painted "vdw_skirtN" indices have poses.
                    skinPoses = skinPoses.Concat(Enumerable.Repeat(skinPoses[rigidBone], SkirtBones)).ToArray();
                    var h = bodyMesh.bindposes[rigidBone].inverse.MultiplyPoint3x4(Vector3.zero);
                    SkirtHips = new Vector2(h.x, h.y);
                }
                wornMesh.bindposes = skinPoses;
                wornMesh.RecalculateBounds();
                result.Add((wornMesh, materials ?? new Material[0]));
                Plugin.Log.LogDebug($"Fisherman's gear: '{mesh.name}' uses its painted weights ({fileBones!.Length} bones in the file"
                    + $"{(used > 0 ? ", with the skirt bones" : "")}).");
                continue;
            }
            var lo = mesh.name.ToLowerInvariant();
            // "boots" is tested first, so a name with both words counts as boots. Boots get a 1 cm
            // falloff and no softening, overalls 2 cm and one pass, everything else 4 cm and two
            // passes.
            float sigma = lo.Contains("boots") ? 1f : lo.Contains("overalls") ? 2f : 4f;
            int soften = lo.Contains("boots") ? 0 : lo.Contains("overalls") ? 1 : 2;
            var boneWeights = verts.Select(v => BodyWeights(v, bodyPts, bodyW, unit, sigma)).ToArray();
            var hips = rigidBone >= 0 ? bodyMesh.bindposes[rigidBone].inverse.MultiplyPoint3x4(Vector3.zero) : Vector3.zero;
            bool isCoat = lo.Contains("coat");
            bool isOveralls = lo.Contains("overalls");
            // Near the middle, the coat and the overalls blend in the weights of their mirror image, so neither
            // side pulls them across.
            if ((isCoat || isOveralls) && rigidBone >= 0)
            {
                for (int i = 0; i < boneWeights.Length; i++)
                {
                    var v = verts[i];
                    // Only vertices at or below the hips are blended. For the overalls, only down
                    // to 35 cm below.
                    if (v.z > hips.z)
                        continue;
                    if (isOveralls && v.z < hips.z - 35f * unit)
                        continue;
                    float width = (isCoat ? 15f : 6f) * unit;
                    // Half the weight comes from the mirror at x = 0, falling to none at the
                    // width. For example, a coat vertex 6 cm off the middle gets 0.5 × (1 - 6/15)
                    // = 0.3.
                    float share = .5f * (1 - Mathf.Clamp01(Mathf.Abs(v.x) / width));
                    if (share <= .01f)
                        continue;
                    // The same point reflected across x = 0.
                    var pw = BodyWeights(new Vector3(-v.x, v.y, v.z), bodyPts, bodyW, unit, sigma);
                    var sum = new Dictionary<int, float>();
                    AddWeight(sum, boneWeights[i].boneIndex0, boneWeights[i].weight0 * (1 - share));
                    AddWeight(sum, boneWeights[i].boneIndex1, boneWeights[i].weight1 * (1 - share));
                    AddWeight(sum, boneWeights[i].boneIndex2, boneWeights[i].weight2 * (1 - share));
                    AddWeight(sum, boneWeights[i].boneIndex3, boneWeights[i].weight3 * (1 - share));
                    AddWeight(sum, pw.boneIndex0, pw.weight0 * share);
                    AddWeight(sum, pw.boneIndex1, pw.weight1 * share);
                    AddWeight(sum, pw.boneIndex2, pw.weight2 * share);
                    AddWeight(sum, pw.boneIndex3, pw.weight3 * share);
                    boneWeights[i] = WornSkinning.Top4(sum);
                }
            }
            // Boots ride their strongest bone alone.
            if (lo.Contains("boots"))
                for (int i = 0; i < boneWeights.Length; i++)
                    boneWeights[i] = new BoneWeight { boneIndex0 = boneWeights[i].boneIndex0, weight0 = 1f };
            var softened = soften > 0
                ? WornSkinning.Soften(boneWeights, verts, mesh.triangles, body.bones.Length, -1, 1f, soften)
                : boneWeights;

            // Vertex colour (red) pulls a vertex toward the rigid bone.
            var colors = mesh.colors;
            if (colors.Length == verts.Length && rigidBone >= 0)
                for (int i = 0; i < softened.Length; i++)
                {
                    // Red 0.25 keeps 75% of each current weight and adds 0.25 to the rigid bone.
                    // Weights that summed to 1 still do.
                    float c = Mathf.Clamp01(colors[i].r);
                    if (c <= .001f)
                        continue;
                    var sum = new Dictionary<int, float>();
                    AddWeight(sum, softened[i].boneIndex0, softened[i].weight0, 1 - c);
                    AddWeight(sum, softened[i].boneIndex1, softened[i].weight1, 1 - c);
                    AddWeight(sum, softened[i].boneIndex2, softened[i].weight2, 1 - c);
                    AddWeight(sum, softened[i].boneIndex3, softened[i].weight3, 1 - c);
                    sum[rigidBone] = (sum.TryGetValue(rigidBone, out float r0) ? r0 : 0f) + c;
                    softened[i] = WornSkinning.Top4(sum);
                }

            var poses = bodyMesh.bindposes;
            // The coat's lower part hangs on the skirt bones, set around the hips by angle.
            if (lo.Contains("coat") && rigidBone >= 0)
            {
                var hipsPt = poses[rigidBone].inverse.MultiplyPoint3x4(Vector3.zero);
                float hem = verts.Min(v => v.z);
                for (int i = 0; i < softened.Length; i++)
                {
                    var v = verts[i];
                    // The share is 0 above a point 6 cm below the hips and rises smoothly to 0.35
                    // at the hem (the lowest z). The coat keeps at least 65% of its body weights.
                    float share = .35f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(hipsPt.z - 6f * unit, hem, v.z));
                    if (share <= .001f)
                        continue;
                    // The vertex's angle around the hips in the x-y plane, as a fraction of a full
                    // turn times 8. For example, 100° gives 2.22: bone 2 takes 78% and bone 3
                    // takes 22% of the share. Repeat keeps the fraction in [0, 1), and the % wraps
                    // bone 7 onto bone 0.
                    float around = Mathf.Repeat(Mathf.Atan2(v.y - hipsPt.y, v.x - hipsPt.x) / (2f * Mathf.PI), 1f) * SkirtBones;
                    int b0 = Mathf.FloorToInt(around) % SkirtBones;
                    int b1 = (b0 + 1) % SkirtBones;
                    float frac = around - Mathf.Floor(around);
                    var sum = new Dictionary<int, float>();
                    AddWeight(sum, softened[i].boneIndex0, softened[i].weight0 * (1 - share));
                    AddWeight(sum, softened[i].boneIndex1, softened[i].weight1 * (1 - share));
                    AddWeight(sum, softened[i].boneIndex2, softened[i].weight2 * (1 - share));
                    AddWeight(sum, softened[i].boneIndex3, softened[i].weight3 * (1 - share));
                    // Skirt bones are numbered just past the body's bones, at body.bones.Length +
                    // 0..7. They only make sense with the extra bind poses appended below.
                    AddWeight(sum, body.bones.Length + b0, share * (1 - frac));
                    AddWeight(sum, body.bones.Length + b1, share * frac);
                    softened[i] = WornSkinning.Top4(sum);
                }
                // Each skirt bone's bind pose is a copy of the rigid bone's. The mesh then has
                // more bind poses than the body has bones, which is what AttachSkin checks to add
                // a FisherSkirt.
                poses = poses.Concat(Enumerable.Repeat(poses[rigidBone], SkirtBones)).ToArray();
                // This is a single static shared by every coat part. The last part built with
                // skirt bones sets it.
                SkirtHips = new Vector2(hipsPt.x, hipsPt.y);
            }
            wornMesh.boneWeights = softened;
            wornMesh.bindposes = poses;
            wornMesh.RecalculateBounds();
            result.Add((wornMesh, materials ?? new Material[0]));
        }
        Plugin.Log.LogDebug($"Fisherman's gear: '{p.Model}' fitted to the body (mean error {fitError * 1e4f:0.00} cm"
            + $"{(mirrored ? ", mirrored" : "")}), "
            + $"{result.Count} part(s), {result.Sum(x => x.mesh.vertexCount)} vertices skinned.");
        return result;
    }

    private static void AddWeight(Dictionary<int, float> sum, int bone, float w, float factor = 1f)
    {
        // Zero and negative weights are dropped, so the dictionary only holds bones that pull.
        if (w > 0f)
            sum[bone] = (sum.TryGetValue(bone, out float s) ? s : 0f) + w * factor;
    }

    /// <summary>
    ///     A vertex's bone weights from the ten nearest body vertices, each weighted by how much further it is than
    ///     the nearest. Away from the middle, body vertices on the other side are skipped.
    /// </summary>
    private static BoneWeight BodyWeights(Vector3 v, Vector3[] pts, BoneWeight[] wts, float cm, float sigmaCm)
    {
        float reach = 2 * cm;
        bool sideOnly = Mathf.Abs(v.x) < reach;
        // Ten slots kept sorted by squared distance, nearest first, so near[9] is always the
        // furthest one kept. Slots left at -1 mean the body has fewer than ten vertices to offer.
        var near = new (float dist, int i)[] { (dist: float.MaxValue, i: -1), (float.MaxValue, -1), (float.MaxValue, -1), (float.MaxValue, -1), (float.MaxValue, -1), (float.MaxValue, -1), (float.MaxValue, -1), (float.MaxValue, -1), (float.MaxValue, -1), (float.MaxValue, -1) };
        for (int i = 0; i < pts.Length; i++)
        {
            var p = pts[i];
            // Only a vertex more than 2 cm from the middle filters by side. Such a vertex skips
            // body vertices more than 2 cm over on the other side, so a sleeve never takes weight
            // from the opposite arm. Within 2 cm of the middle, every body vertex counts.
            if (!sideOnly && Mathf.Abs(p.x) > reach && Mathf.Sign(p.x) != Mathf.Sign(v.x))
                continue;
            float d = (p - v).sqrMagnitude;
            if (d >= near[9].dist) continue;
            int k = 9;
            while (k > 0 && near[k - 1].dist > d) { near[k] = near[k - 1]; k--; }
            near[k] = (d, i);
        }
        // No body vertex was usable (an empty body mesh), so everything goes to bone 0.
        if (near[0].i < 0)
            return new BoneWeight { boneIndex0 = 0, weight0 = 1 };
        float dWorn = Mathf.Sqrt(near[0].dist);
        float sigma = sigmaCm * cm;
        var sum = new Dictionary<int, float>();
        foreach (var (d, i) in near)
        {
            if (i < 0) continue;
            // A Gaussian on how much further this vertex is than the nearest one. The nearest
            // always gets 1. With sigma 4 cm, one 3 cm further gets exp(-(3/4)^2) ≈ 0.57, and one
            // 8 cm further gets exp(-4) ≈ 0.02.
            float w = Mathf.Exp(-Mathf.Pow((Mathf.Sqrt(d) - dWorn) / sigma, 2));
            void Add(int b, float x)
            {
                if (x > 0)
                {
                    sum[b] = (sum.TryGetValue(b, out float s) ? s : 0) + x * w;
                }
            }
            var wt = wts[i];
            Add(wt.boneIndex0, wt.weight0); Add(wt.boneIndex1, wt.weight1);
            Add(wt.boneIndex2, wt.weight2); Add(wt.boneIndex3, wt.weight3);
        }
        return WornSkinning.Top4(sum);
    }

    /// <summary>
    ///     The file's own weights, remapped onto the body's bones by name; "vdw_skirt0".."vdw_skirt7" go to the skirt
    ///     bones past the body's. Also the skirt bone count used. Null, with a warning, when a bone has no match on
    ///     the body.
    /// </summary>
    private static BoneWeight[]? PaintedWeights(Mesh mesh, Transform[] fileBones, Transform[] bodyBones, out int skirtUsed)
    {
        skirtUsed = 0;
        var w = mesh.boneWeights;
        if (w == null || w.Length != mesh.vertexCount || fileBones.Length == 0)
            return null;
        var map = new int[fileBones.Length];
        for (int b = 0; b < fileBones.Length; b++)
        {
            string n = fileBones[b] != null ? fileBones[b].name : "";
            // "vdw_skirt" is 9 characters. Only 0..7 map to skirt bones; any other suffix is
            // looked up as a body bone name.
            if (n.StartsWith("vdw_skirt") && int.TryParse(n.Substring(9), out int k) && k >= 0 && k < SkirtBones)
                map[b] = bodyBones.Length + k;
            else if ((map[b] = System.Array.FindIndex(bodyBones, bb => bb != null && bb.name == n)) < 0)
            {
                Plugin.Log.LogWarning($"Fisherman's gear: '{mesh.name}' is painted to '{n}', which the player has no bone for; weighting it here instead.");
                return null;
            }
        }
        var weights = new BoneWeight[w.Length];
        for (int i = 0; i < w.Length; i++)
        {
            var src = w[i];
            weights[i] = new BoneWeight
            {
                boneIndex0 = map[src.boneIndex0], weight0 = src.weight0,
                boneIndex1 = map[src.boneIndex1], weight1 = src.weight1,
                boneIndex2 = map[src.boneIndex2], weight2 = src.weight2,
                boneIndex3 = map[src.boneIndex3], weight3 = src.weight3
            };
            foreach (int b in new[] { weights[i].boneIndex0, weights[i].boneIndex1, weights[i].boneIndex2, weights[i].boneIndex3 })
                if (b >= bodyBones.Length) skirtUsed = SkirtBones;
        }
        return weights;
    }

    /// <summary>
    ///     The fitref's points onto the body's: each of the 48 signed axis permutations, scaled and centred so its
    ///     bounding box matches the body's, is scored by the mean distance from 80 sampled points to their nearest
    ///     body vertex; the best one is returned with its error and whether it mirrors.
    /// </summary>
    private static Matrix4x4 FitToBody(Vector3[] fit, Vector3[] body, out float error, out bool mirrored)
    {
        static Bounds Box(IEnumerable<Vector3> pts)
        {
            var arr = pts.ToArray();
            var box = new Bounds(arr[0], Vector3.zero);
            foreach (var v in arr)
                box.Encapsulate(v);
            return box;
        }

        var bodyBox = Box(body);
        // Evenly spaced indices. With fewer than 80 fitref vertices, some repeat. An empty fitref
        // makes Box throw, and Register logs that piece as failed.
        var samples = Enumerable.Range(0, 80).Select(i => i * fit.Length / 80).ToArray();
        int[][] perms =
        {
            new[] { 0, 1, 2 }, new[] { 0, 2, 1 }, new[] { 1, 0, 2 },
            new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 2, 1, 0 }
        };
        float best = float.MaxValue;
        var bestFit = Matrix4x4.identity;
        bool bestMirrored = false;
        foreach (var perm in perms)
        {
            for (int signs = 0; signs < 8; signs++)
            {
                var rot = Matrix4x4.zero;
                rot[3, 3] = 1f;
                for (int r = 0; r < 3; r++)
                    rot[r, perm[r]] = ((signs >> r) & 1) == 0 ? 1f : -1f;
                var turned = fit.Select(v => rot.MultiplyVector(v)).ToArray();
                var box = Box(turned);
                // One uniform scale matches the largest extent of both boxes, so proportions are
                // kept. The 1e-9 floor avoids dividing by zero for a flat or single-point fitref.
                float scale = Mathf.Max(bodyBox.size.x, bodyBox.size.y, bodyBox.size.z)
                    / Mathf.Max(1e-9f, Mathf.Max(box.size.x, box.size.y, box.size.z));
                var offset = bodyBox.center - box.center * scale;
                float err = 0f;
                foreach (int i in samples)
                {
                    var q = turned[i] * scale + offset;
                    float nearest = float.MaxValue;
                    foreach (var b in body)
                    {
                        float d = (b - q).sqrMagnitude;
                        if (d < nearest)
                            nearest = d;
                    }
                    // Brute force: 48 candidates × 80 samples × every body vertex.
                    err += Mathf.Sqrt(nearest);
                }
                err /= samples.Length;
                if (err < best)
                {
                    best = err;
                    // A signed permutation with an odd number of reflections has determinant -1,
                    // and the faces and tangents must then be turned.
                    bestMirrored = rot.determinant < 0f;
                    // Same transform as the scored points: rotate, then scale, then offset.
                    bestFit = Matrix4x4.TRS(offset, Quaternion.identity, Vector3.one * scale) * rot;
                }
            }
        }
        error = best;
        mirrored = bestMirrored;
        return bestFit;
    }

    /// <summary>A player wearing the whole set doesn't get the Wet status.</summary>
    [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    private static class KeepDry
    {
        // m_character isn't public, so it is read through a field ref built once.
        private static readonly AccessTools.FieldRef<SEMan, Character> Owner =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
        {
            // Any other status, or any call before Register, runs the game's own method.
            if (nameHash != SEMan.s_statusEffectWet || _setHash == 0)
                return true;
            if (Owner(__instance) is not Player || !__instance.HaveStatusEffect(_setHash))
                return true;
            // Returning false skips AddStatusEffect, so no Wet status is made and the caller gets
            // null.
            __result = null!;
            return false;
        }
    }
}
