// Stand-in for Jotunn's managers (Jotunn can't be had here): they hold what the mod adds and put it into the stand-in game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        public readonly Dictionary<string, CustomPrefab> Prefabs = new();
        GameObject _container;

        public GameObject PrefabContainer
        {
            get
            {
                if (_container) return _container;
                _container = new GameObject("Prefabs");
                _container.SetActive(false);
                Object.DontDestroyOnLoad(_container);
                return _container;
            }
        }

        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable.SafeInvoke();

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(PrefabContainer.transform, false);
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            if (addZNetView) { go.AddComponent<ZNetView>(); go.AddComponent<ZSyncTransform>(); }
            return go;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var basePrefab = GetPrefab(baseName);
            if (!basePrefab) { Logger.LogWarning($"Failed to clone {baseName} as {name}: base prefab not found"); return null; }
            return CreateClonedPrefab(name, basePrefab);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (!prefab) return null;
            var clone = Object.Instantiate(prefab, PrefabContainer.transform, false);
            clone.name = name;
            return clone;
        }

        public bool AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));
        public bool AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab?.Prefab == null) return false;
            if (Prefabs.ContainsKey(customPrefab.Prefab.name)) { Logger.LogWarning($"Prefab {customPrefab.Prefab.name} already added"); return false; }
            Prefabs[customPrefab.Prefab.name] = customPrefab;
            if (ZNetScene.instance) RegisterToZNetScene(ZNetScene.instance);
            return true;
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out var custom)) return custom.Prefab;
            var item = ItemManager.Instance.Items.FirstOrDefault(i => i.ItemPrefab && i.ItemPrefab.name == name);
            if (item != null) return item.ItemPrefab;
            var piece = PieceManager.Instance.Pieces.FirstOrDefault(p => p.PiecePrefab && p.PiecePrefab.name == name);
            if (piece != null) return piece.PiecePrefab;
            GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!go && ObjectDB.instance) go = ObjectDB.instance.GetItemPrefab(name);
            return go ? go : Cache.GetPrefab<GameObject>(name);
        }

        public void RegisterToZNetScene(ZNetScene scene)
        {
            var all = Prefabs.Values.Select(p => p.Prefab).Concat(ItemManager.Instance.Items.Select(i => i.ItemPrefab)).Concat(PieceManager.Instance.Pieces.Select(p => p.PiecePrefab));
            foreach (var prefab in all)
            {
                if (!prefab) continue;
                int hash = prefab.name.GetStableHashCode();
                if (scene.m_namedPrefabs.TryGetValue(hash, out var had) && had) continue;
                scene.m_prefabs.Add(prefab);
                scene.m_namedPrefabs[hash] = prefab;
            }
        }

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object => (T)GetPrefab(typeof(T), name);

            public static Object GetPrefab(Type type, string name)
            {
                if (string.IsNullOrEmpty(name)) return null;
                foreach (var go in Roots()) if (go.name == name && Pick(go, type) is Object o && o) return o;
                return GetPrefabs(type).TryGetValue(name, out var any) ? any : null;
            }

            public static Dictionary<string, Object> GetPrefabs(Type type)
            {
                var result = new Dictionary<string, Object>();
                foreach (var root in Roots())
                    foreach (var t in root.GetComponentsInChildren<Transform>(true))
                    {
                        var o = Pick(t.gameObject, type);
                        if (o && !result.ContainsKey(o.name)) result[o.name] = o;
                    }
                return result;
            }

            static Object Pick(GameObject go, Type type) => type == typeof(GameObject) || type == typeof(Object) ? go : typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;

            static IEnumerable<GameObject> Roots()
            {
                if (ZNetScene.instance) foreach (var p in ZNetScene.instance.m_prefabs) if (p) yield return p;
                if (ObjectDB.instance) foreach (var p in ObjectDB.instance.m_items) if (p) yield return p;
                foreach (var p in Instance.Prefabs.Values) if (p.Prefab) yield return p.Prefab;
                foreach (var go in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    if (go && go.transform.parent == null) yield return go;
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        public static event Action OnItemsRegistered;
        public readonly List<CustomItem> Items = new();
        public readonly List<CustomRecipe> Recipes = new();
        public readonly List<CustomStatusEffect> StatusEffects = new();
        public readonly List<CustomItemConversion> ItemConversions = new();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid()) { Logger.LogError($"Item {customItem} is not valid"); return false; }
            if (Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) { Logger.LogWarning($"Item {customItem} already added"); return false; }
            Items.Add(customItem);
            if (customItem.Recipe != null) AddRecipe(customItem.Recipe);
            if (ObjectDB.instance && registered) Register(ObjectDB.instance);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe == null || Recipes.Contains(customRecipe)) return false;
            Recipes.Add(customRecipe);
            if (ObjectDB.instance && registered) Register(ObjectDB.instance);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect?.StatusEffect == null) return false;
            StatusEffects.Add(customStatusEffect);
            if (ObjectDB.instance && registered) Register(ObjectDB.instance);
            return true;
        }

        public bool AddItemConversion(CustomItemConversion itemConversion)
        {
            if (itemConversion?.Config == null) return false;
            ItemConversions.Add(itemConversion);
            if (ObjectDB.instance && registered) Register(ObjectDB.instance);
            return true;
        }

        bool registered;
        ObjectDB lastDb;
        readonly HashSet<object> done = new();

        public ItemDrop GetItemDrop(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var custom = Items.FirstOrDefault(i => i.ItemPrefab && i.ItemPrefab.name == name);
            if (custom != null) return custom.ItemDrop;
            var go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (!go) go = PrefabManager.Instance.GetPrefab(name);
            return go ? go.GetComponent<ItemDrop>() : null;
        }

        public static CraftingStation GetStation(string name) =>
            string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();

        public void Register(ObjectDB db)
        {
            registered = true;
            if (db != lastDb) { done.Clear(); lastDb = db; }
            foreach (var item in Items.Where(i => done.Add(i)))
            {
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            }
            foreach (var se in StatusEffects.Where(s => done.Add(s)))
                if (!db.m_StatusEffects.Contains(se.StatusEffect)) db.m_StatusEffects.Add(se.StatusEffect);
            db.UpdateRegisters();
            foreach (var cr in Recipes.Where(r => !done.Contains(r)).ToList())
            {
                var recipe = cr.Resolve();
                if (recipe == null || recipe.m_item == null) { Logger.LogWarning($"Recipe {cr.Config?.Name ?? recipe?.name} has no item; skipped"); done.Add(cr); continue; }
                done.Add(cr);
                db.m_recipes.RemoveAll(r => r && r.name == recipe.name);
                db.m_recipes.Add(recipe);
            }
            if (ZNetScene.instance) PrefabManager.Instance.RegisterToZNetScene(ZNetScene.instance);
            foreach (var conv in ItemConversions.Where(c => !done.Contains(c)).ToList())
            {
                done.Add(conv);
                var station = PrefabManager.Instance.GetPrefab(conv.Station);
                if (conv.Config is CookingConversionConfig cc)
                {
                    var cs = station ? station.GetComponent<CookingStation>() : null;
                    var from = GetItemDrop(cc.FromItem); var to = GetItemDrop(cc.ToItem);
                    if (cs && from && to)
                    {
                        cs.m_conversion.RemoveAll(c => c.m_from == from);
                        cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = from, m_to = to, m_cookTime = cc.CookTime });
                    }
                    else Logger.LogWarning($"Cooking conversion {cc.FromItem} -> {cc.ToItem} at {cc.Station} skipped");
                }
                else if (conv.Config is FermenterConversionConfig fc)
                {
                    var fe = station ? station.GetComponent<Fermenter>() : null;
                    var from = GetItemDrop(fc.FromItem); var to = GetItemDrop(fc.ToItem);
                    if (fe && from && to)
                    {
                        fe.m_conversion.RemoveAll(c => c.m_from == from);
                        fe.m_conversion.Add(new Fermenter.ItemConversion { m_from = from, m_to = to, m_producedItems = fc.ProducedItems });
                    }
                    else Logger.LogWarning($"Fermenter conversion {fc.FromItem} -> {fc.ToItem} at {fc.Station} skipped");
                }
            }
        }

        public static void InvokeOnItemsRegistered() => OnItemsRegistered.SafeInvoke();
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();
        public static event Action OnPiecesRegistered;
        public readonly List<CustomPiece> Pieces = new();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.IsValid()) { Logger.LogError($"Piece {customPiece} is not valid"); return false; }
            if (Pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) { Logger.LogWarning($"Piece {customPiece} already added"); return false; }
            Pieces.Add(customPiece);
            if (registered) Register();
            return true;
        }

        public PieceTable GetPieceTable(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var n in new[] { name, "_" + name + "PieceTable" })
            {
                var go = PrefabManager.Instance.GetPrefab(n);
                var table = go ? go.GetComponent<PieceTable>() : null;
                if (table) return table;
                var tool = ItemManager.Instance.GetItemDrop(n);
                if (tool && tool.m_itemData.m_shared.m_buildPieces) return tool.m_itemData.m_shared.m_buildPieces;
            }
            return null;
        }

        bool registered;

        public void Register()
        {
            registered = true;
            foreach (var piece in Pieces.ToList())
            {
                if (piece.Config != null) piece.Piece.m_resources = RequirementConfig.GetRequirements(piece.Config.Requirements);
                if (Enum.TryParse(piece.Category, true, out Piece.PieceCategory cat)) piece.Piece.m_category = cat;
                var table = GetPieceTable(piece.PieceTable);
                if (!table) { Logger.LogWarning($"Piece table {piece.PieceTable} for {piece} not found"); continue; }
                if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
            }
            if (ZNetScene.instance) PrefabManager.Instance.RegisterToZNetScene(ZNetScene.instance);
            OnPiecesRegistered.SafeInvoke();
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new();
        public readonly List<ConsoleCommand> CustomCommands = new();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || CustomCommands.Any(c => c.Name == cmd.Name)) { Logger.LogWarning($"Command {cmd?.Name} already added"); return; }
            CustomCommands.Add(cmd);
            Register(cmd);
        }

        public void RegisterAll() { foreach (var c in CustomCommands) Register(c); }

        static void Register(ConsoleCommand cmd) =>
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()), cmd.IsCheat, cmd.IsNetwork, cmd.OnlyServer);
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        public readonly CustomLocalization Localization = new();
        readonly HashSet<string> scanned = new();

        public CustomLocalization GetLocalization() => Localization;

        public void Apply(string language, string key, string value)
        {
            var loc = global::Localization.instance;
            if (loc == null) return;
            var selected = loc.GetSelectedLanguage();
            if (language == selected || (language == "English" && !loc.m_translations.ContainsKey(key))) loc.AddWord(key, value);
        }

        public void LoadTranslationFiles()
        {
            var dirs = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(p => Path.GetDirectoryName(p.Instance.GetType().Assembly.Location)).Append(Paths.PluginPath);
            foreach (var dir in dirs.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d) && scanned.Add(d)).ToList())
                foreach (var tdir in Directory.GetDirectories(dir, "Translations", SearchOption.AllDirectories))
                    foreach (var langDir in Directory.GetDirectories(tdir))
                        foreach (var file in Directory.GetFiles(langDir, "*.json"))
                        {
                            try
                            {
                                var map = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
                                Localization.AddTranslation(Path.GetFileName(langDir), map);
                            }
                            catch (Exception e) { Logger.LogWarning($"Could not read translations {file}: {e.Message}"); }
                        }
        }

        public void SetupLanguage(global::Localization loc, string language)
        {
            LoadTranslationFiles();
            foreach (var lang in new[] { "English", language }.Distinct())
                if (Localization.Translations.TryGetValue(lang, out var map))
                    foreach (var kv in map) loc.AddWord(kv.Key, kv.Value);
        }
    }

    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new();
        public static event Action OnVanillaVegetationAvailable;
        public static void InvokeOnVanillaVegetationAvailable() => OnVanillaVegetationAvailable.SafeInvoke();
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new();
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
        public static event Action<bool> OnAdminStatusChanged;
        public bool PlayerIsAdmin { get; set; }
        bool synced;

        public static bool IsAdminOnly(BepInEx.Configuration.ConfigEntryBase entry) =>
            entry.Description.Tags.Any(t => t != null && t.GetType().Name == "ConfigurationManagerAttributes" &&
                (t.GetType().GetField("IsAdminOnly")?.GetValue(t) ?? t.GetType().GetProperty("IsAdminOnly")?.GetValue(t)) is bool b && b);

        public IEnumerable<(string guid, BepInEx.Configuration.ConfigEntryBase entry)> AdminOnlyEntries() =>
            BepInEx.Bootstrap.Chainloader.PluginInfos.Values.SelectMany(p => p.Instance.Config.Entries.Values.Where(IsAdminOnly).Select(e => (p.Metadata.GUID, e)));

        public void Watch()
        {
            foreach (var p in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                p.Instance.Config.SettingChanged += (s, e) => { if (synced && IsAdminOnly(e.ChangedSetting)) Raise(false, p.Metadata.GUID); };
        }

        /// <summary>
        /// The server's values come in as a direct argument in this stub. Jotunn receives them over
        /// its own network synchronization, and nothing here sends or requests them.
        /// </summary>
        public void ApplyServerValues(IEnumerable<(string guid, string section, string key, string value)> values)
        {
            var guids = new HashSet<string>();
            foreach (var (guid, section, key, value) in values)
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out var p) && p.Instance.Config.Entries.TryGetValue(new(section, key), out var e) && IsAdminOnly(e))
                {
                    bool save = p.Instance.Config.SaveOnConfigSet;
                    p.Instance.Config.SaveOnConfigSet = false;
                    try { e.SetSerializedValue(value); } finally { p.Instance.Config.SaveOnConfigSet = save; }
                    guids.Add(guid);
                }
            OnConfigurationSynchronized.SafeInvoke(this, new ConfigurationSynchronizationEventArgs(false, guids));
        }

        public void ServerStarted(bool isServer)
        {
            // Admin status in this stub is only whether this instance is the server. Jotunn
            // instead decides it from the server's admin list and its network exchange with
            // clients, so a server-hosting player who is not an admin still gets true here.
            PlayerIsAdmin = isServer;
            OnAdminStatusChanged.SafeInvoke(PlayerIsAdmin);
            Raise(true, null);
            if (!synced) Watch();
            synced = true;
        }

        void Raise(bool initial, string guid)
        {
            var guids = guid != null ? new HashSet<string> { guid } : new HashSet<string>(AdminOnlyEntries().Select(x => x.guid));
            OnConfigurationSynchronized.SafeInvoke(this, new ConfigurationSynchronizationEventArgs(initial, guids));
        }
    }

    public class AssetManager
    {
        public static AssetManager Instance { get; } = new();
        public SoftReferenceableAssets.SoftReference<T> GetSoftReference<T>(string name) where T : Object =>
            new(new SoftReferenceableAssets.AssetID(name), PrefabManager.Cache.GetPrefab<T>(name));
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        /// <summary>
        /// The target's look and the rotation are both ignored, and a blank 64 by 64 texture is
        /// wrapped in a sprite. Jotunn instead renders the object through a camera into an icon.
        /// Only the texture name reflects the target.
        /// </summary>
        public Sprite Render(GameObject target, Quaternion rotation)
        {
            var tex = new Texture2D(64, 64) { name = target ? target.name : "icon" };
            return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new();
        public static GameObject CustomGUIFront, CustomGUIBack;
        public static bool InputBlocked => blockers > 0;
        static int blockers;
        public Font AveriaSerif = new("AveriaSerifLibre-Regular"), AveriaSerifBold = new("AveriaSerifLibre-Bold");
        public Color ValheimOrange = new(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige = new(0.823f, 0.717f, 0.576f, 1f);

        public static void BlockInput(bool state) => blockers = Math.Max(0, blockers + (state ? 1 : -1));

        public void CreateCanvases()
        {
            if (CustomGUIFront) return;
            foreach (var front in new[] { true, false })
            {
                var go = new GameObject(front ? "CustomGUIFront" : "CustomGUIBack", typeof(RectTransform), typeof(Canvas));
                Object.DontDestroyOnLoad(go);
                go.GetComponent<Canvas>().sortingOrder = front ? 2 : 1;
                ((RectTransform)go.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
                if (front) CustomGUIFront = go; else CustomGUIBack = go;
            }
        }

        static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = position;
            return go;
        }

        /// <summary>
        /// The outline, outline colour and size-fitter arguments are ignored in this stub, and so
        /// are width-driven layout extras. Jotunn adds an Outline component and a ContentSizeFitter
        /// when they are asked for.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = Make("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            var t = go.GetComponent<Text>();
            t.text = text; t.font = font; t.fontSize = fontSize; t.color = color;
            return go;
        }

        /// <summary>
        /// This stub gives a plain Image and Button with no game styling. Jotunn applies the game's
        /// button sprite and colour transitions to the buttons it creates.
        /// </summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = Make(text, parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            var label = CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black, width, height, false);
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        /// <summary>
        /// Here the draggable flag is ignored and no sprite is set on the Image. Jotunn gives the
        /// panel the game's wood-panel sprite and, when draggable is true, adds a component that
        /// lets the player move it with the mouse.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable = false)
        {
            var go = Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
            go.GetComponent<Image>().type = Image.Type.Sliced;
            return go;
        }
    }
}
