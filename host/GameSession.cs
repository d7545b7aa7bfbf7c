// The start shared by the host and the tests: loads the plug-in as BepInEx does, starts the stand-in game,
// runs frames and carries out what the player types (a host verb, or else a console line).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DeepWatersHost;

public sealed class GameSession
{
    /// <summary>
    /// This is one frame's step in seconds. Wait turns seconds into frames with it, so 1 second is
    /// 30 frames.
    /// </summary>
    public const float FrameTime = 1f / 30f;
    public static GameSession? Current { get; private set; }
    public string GameFolder { get; }

    private GameSession(string folder) { GameFolder = folder; }

    // BepInEx: paths under the game folder, Jotunn first (the mod depends on it), then the mod; then the game.
    public static GameSession Start(string gameFolder)
    {
        // Start runs at most once per process. A later call, whatever folder it is given, gets the
        // first session back unchanged.
        if (Current != null) return Current;
        // Current is assigned before any plug-in component is added, so the session can already be
        // reached through Current while they load.
        var session = Current = new GameSession(Path.GetFullPath(gameFolder));
        // The paths are rooted at the full game folder before the plug-in components are added, so
        // those paths are in place when the components are created.
        BepInEx.Paths.SetRoot(session.GameFolder);
        var loader = new GameObject("BepInEx_Manager");
        // The manager object is kept across scene loads, and both plug-in components live on it.
        Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Jotunn.Main>();
        loader.AddComponent<ValheimDeepWaters.Plugin>();
        StandInGame.Boot();
        // Two frames run before the first typed line, so the booted game and the plug-ins have
        // already updated when commands start.
        session.Frames(2);
        return session;
    }

    // Runs one typed line and returns what was printed while it ran (it is printed as well).
    public string Run(string line)
    {
        // For the length of Execute, everything written to the console goes both to the old writer
        // and to a buffer. The finally puts the old writer back even if Execute throws.
        var old = System.Console.Out;
        var captured = new StringWriter();
        System.Console.SetOut(new TeeWriter(old, captured));
        try { Execute(line); }
        finally { System.Console.SetOut(old); }
        return captured.ToString();
    }

    /// <summary>
    /// Blank lines and lines starting with # are ignored. The first word picks the action, case
    /// aside. Any exception inside an action, such as a missing or unparseable number, is caught
    /// and printed as "host: WORD failed: ...", so a bad line never ends the session.
    /// </summary>
    public void Execute(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        // The line is trimmed and not empty here, so words has at least one entry. rest keeps the
        // inner spacing: "use Chest alt" gives words [use, Chest, alt] and rest "Chest alt".
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(words[0].Length).Trim();
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                // "wait" with no number fails on words[1]; the catch below reports it.
                case "wait": Wait(float.Parse(words[1], CultureInfo.InvariantCulture)); break;
                // The key goes down on one frame and up on the next, so the game sees both edges.
                // "hold" and "release" are the two halves taken separately.
                case "press": SetKeys(rest, true); Frames(1); SetKeys(rest, false); Frames(1); break;
                case "hold": SetKeys(rest, true); Frames(1); break;
                case "release": SetKeys(rest, false); Frames(1); break;
                case "scroll":
                    Input.SetScroll(float.Parse(rest, CultureInfo.InvariantCulture));
                    // Both the input axis and an IMGUI ScrollWheel event are set, the event with
                    // the opposite sign. "scroll 1" gives axis 1 and event delta (0, -1). The
                    // event also records whether LeftAlt is held.
                    GUI.QueueEvent(new UnityEngine.Event { type = EventType.ScrollWheel, delta = new Vector2(0, -float.Parse(rest, CultureInfo.InvariantCulture)), alt = Input.GetKey(KeyCode.LeftAlt) });
                    Frames(1); break;
                case "equip": Equip(rest); break;
                case "useitem": UseItem(rest); break;
                case "craft": Craft(rest); break;
                case "build": Build(rest); break;
                // A last word "alt" counts only when there are more than two words, so "use alt"
                // looks for something named alt. For "use Chest alt", four characters are cut from
                // "Chest alt" (length 9), leaving "Chest".
                case "use": Use(words.Length > 2 && words[^1] == "alt" ? rest.Substring(0, rest.Length - 4).Trim() : rest, words.Length > 2 && words[^1] == "alt"); break;
                case "hover": Hover(rest); break;
                case "click": Click(rest); break;
                case "go": Go(rest); break;
                case "biome": Say("Biome: " + Heightmap.FindBiome(Player.m_localPlayer.transform.position)); break;
                case "weather": Weather(rest); break;
                case "time": Time(rest); break;
                case "screen": Screen(); break;
                case "inv": Inventory(); break;
                case "drop": Drop(rest); break;
                case "tooltip": Tooltip(rest); break;
                case "model": Model(rest); break;
                case "language": Localization.instance.SetupLanguage(rest); Say("Language: " + Localization.instance.GetSelectedLanguage()); break;
                case "rightclick": RightClick(rest); break;
                case "dragitem": DragItem(words); break;
                case "mousedrag": MouseDrag(rest); break;
                case "setting": Setting(rest); break;
                case "spawns": Spawns(); break;
                case "look": Look(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "move": Move(rest, false); break;
                case "take": Move(rest, true); break;
                case "where": Where(); break;
                // The player data is saved first, so the printed logout point is the one just
                // written to the profile.
                case "logout": Game.instance.m_playerProfile.SavePlayerData(Me); Say("Logout point: " + Place(Game.instance.m_playerProfile.m_logoutPoint)); break;
                case "peer": Peer(words, rest); break;
                // Any other first word sends the whole trimmed line to the game console, and then
                // one frame runs.
                default: global::Console.instance.TryRunCommand(line); Frames(1); break;
            }
        }
        catch (Exception e) { Say("host: " + words[0] + " failed: " + e.Message); }
    }

    /// <summary>
    /// Each frame steps the engine by FrameTime first and ticks ZInput after it.
    /// </summary>
    public void Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            EngineLoop.Step(FrameTime);
            ZInput.Tick();
        }
    }

    /// <summary>
    /// Rounds to the nearest whole frame, with at least one. "wait 0.5" runs 15 frames; "wait 0.01"
    /// gives 0.3, which rounds to 0 and is raised to 1.
    /// </summary>
    public void Wait(float seconds) => Frames(Math.Max(1, (int)Math.Round(seconds / FrameTime)));

    private static void Say(string text) => System.Console.WriteLine(text);

    /// <summary>
    /// The actions below read the local player without a null check; if there is none, the
    /// exception is caught and reported by Execute.
    /// </summary>
    private static Player Me => Player.m_localPlayer;

    // A key is a game button (Attack, Block, Run, ...) or a Unity key; "LeftAlt+U" holds both.
    private void SetKeys(string keys, bool down)
    {
        // Each plus-separated name that parses as a Unity KeyCode, case aside, sets that key.
        // Every other name is set as a ZInput button.
        foreach (string key in keys.Split('+', StringSplitOptions.RemoveEmptyEntries))
        {
            if (Enum.TryParse(key, true, out KeyCode code)) Input.SetKey(code, down);
            else ZInput.SetButton(key, down);
        }
    }

    // An item is named by its prefab, or else by its (token) name.
    private static bool Named(ItemDrop.ItemData i, string name) =>
        (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name).Equals(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first pass uses Named, which looks at the prefab name when there is a prefab. The second
    /// pass looks at the token name on every item, so an item with a prefab can still be found by
    /// its token name. With no match the result is null.
    /// </summary>
    private static ItemDrop.ItemData? FindItem(string name)
    {
        var items = Me.GetInventory().GetAllItems();
        return items.FirstOrDefault(i => Named(i, name)) ?? items.FirstOrDefault(i => i.m_shared.m_name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private void Equip(string name)
    {
        var item = FindItem(name);
        if (item == null) { Say("host: no " + name + " in the inventory"); return; }
        Me.EquipItem(item);
        Frames(1);
    }

    private void UseItem(string name)
    {
        var item = FindItem(name);
        if (item == null) { Say("host: no " + name + " in the inventory"); return; }
        Me.UseItem(Me.GetInventory(), item, false);
        Frames(1);
    }

    private void Craft(string name)
    {
        // The trailing " upgrade" is eight characters, so "Sword upgrade" becomes "Sword" with the
        // upgrade flag set.
        bool upgrade = name.EndsWith(" upgrade", StringComparison.OrdinalIgnoreCase);
        if (upgrade) name = name[..^8].Trim();
        // The first recipe whose item prefab name matches wins; recipes without an item are
        // skipped.
        var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (recipe == null) { Say("host: no recipe for " + name); return; }
        // The player steps up to the station the recipe needs (E on it), then crafts.
        Me.SetCraftingStation(recipe.m_craftingStation == null ? null : CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, Me.transform.position));
        InventoryGui.instance.Craft(Me, recipe, upgrade);
        Frames(1);
    }

    private void Build(string name)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null) { Say("host: no piece " + name); return; }
        // The piece goes two metres ahead of the player, turned the way he faces.
        Vector3 at = Me.transform.position + Me.transform.forward * 2f;
        Me.PlacePiece(piece, at, Me.transform.rotation);
        Frames(1);
    }

    /// <summary>
    /// Every component in the scene is scanned. A candidate must implement T, be active in the
    /// hierarchy, match by its own name or an ancestor's, and not sit on the local player's own
    /// object. The nearest one wins, or null if none qualify.
    /// </summary>
    private static T? Nearest<T>(string name) where T : class
    {
        Vector3 me = Me.transform.position;
        return Object.FindObjectsOfType<Component>()
            .Where(c => c is T && c.gameObject.activeInHierarchy && Matches(c.gameObject, name) && c.gameObject != Me.gameObject)
            .OrderBy(c => Vector3.Distance(c.transform.position, me))
            .Select(c => c as T).FirstOrDefault();
    }

    /// <summary>
    /// Walks up from the object through its parents, dropping "(Clone)" from each name. A collider
    /// under "Chest(Clone)" therefore matches "Chest".
    /// </summary>
    private static bool Matches(GameObject go, string name)
    {
        for (Transform t = go.transform; t != null; t = t.parent)
            if (t.gameObject.name.Replace("(Clone)", "").Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private void Use(string name, bool alt)
    {
        var target = Nearest<Interactable>(name);
        if (target == null) { Say("host: nothing named " + name + " to use"); return; }
        // Left Shift is held only while Interact runs and the alt flag is passed along with it;
        // Shift is released right after.
        if (alt) Input.SetKey(KeyCode.LeftShift, true);
        bool done = target.Interact(Me, false, alt);
        if (alt) Input.SetKey(KeyCode.LeftShift, false);
        // A frame runs even when the target reports that nothing happened.
        if (!done) Say("host: " + name + " did nothing");
        Frames(1);
    }

    private void Hover(string name)
    {
        var target = Nearest<Hoverable>(name);
        // The hover text is read and localized without stepping a frame.
        Say(target == null ? "host: nothing named " + name + " to hover" : Localization.instance.Localize(target.GetHoverText()));
    }

    private void Click(string label)
    {
        // Only active buttons are considered. An exact trimmed label match is tried first, then a
        // label that contains the words. With no button, the label goes to GUI.ClickNext instead.
        var shown = Object.FindObjectsOfType<UnityEngine.UI.Button>().Where(b => b.gameObject.activeInHierarchy).ToList();
        var button = shown.FirstOrDefault(b => Label(b.gameObject).Trim().Equals(label, StringComparison.OrdinalIgnoreCase))
            ?? shown.FirstOrDefault(b => Label(b.gameObject).Contains(label, StringComparison.OrdinalIgnoreCase));
        if (button != null) button.onClick.Invoke();
        else GUI.ClickNext(label);
        Frames(1);
    }

    /// <summary>
    /// The label is every legacy and TextMeshPro text under the object, joined with spaces, so
    /// nested texts all count.
    /// </summary>
    private static string Label(GameObject go) => string.Join(" ",
        go.GetComponentsInChildren<UnityEngine.UI.Text>().Select(t => t.text)
          .Concat(go.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text)));

    // An inventory slot holding ITEM, in the open inventory screen's grids (the player's, a container's, the mod's own).
    private static (InventoryGrid grid, ItemDrop.ItemData item)? SlotOf(string name) =>
        Object.FindObjectsOfType<InventoryGrid>().Where(g => g.gameObject.activeInHierarchy && g.GetInventory() != null)
            .SelectMany(g => g.GetInventory().GetAllItems().Select(i => (grid: g, item: i)))
            .Where(s => Named(s.item, name))
            .Select(s => ((InventoryGrid, ItemDrop.ItemData)?)s).FirstOrDefault();

    // Right-click on an item in the open inventory screen.
    private void RightClick(string name)
    {
        // The positional pattern fails on null, so a missing slot is reported and nothing is
        // clicked.
        if (SlotOf(name) is not var (grid, item)) { Say("host: no " + name + " on screen (open the inventory: press Tab)"); return; }
        grid.RightClick(item.m_gridPos.x, item.m_gridPos.y);
        Frames(1);
    }

    // dragitem ITEM PANEL X Y: picks ITEM up and drops it on cell X,Y of the grid in PANEL (Player, Container, VDW_Tackle).
    private void DragItem(string[] w)
    {
        // The target grid is the first active one whose parent's name contains PANEL.
        var target = Object.FindObjectsOfType<InventoryGrid>().FirstOrDefault(g => g.gameObject.activeInHierarchy && g.transform.parent != null
            && g.transform.parent.name.Contains(w[2], StringComparison.OrdinalIgnoreCase));
        if (SlotOf(w[1]) is not var (grid, item) || target == null) { Say("host: no " + w[1] + " or no " + w[2] + " on screen"); return; }
        // The first click picks the item up from its own cell and the second puts it down. Y
        // defaults to 0; a missing X throws and is reported by Execute.
        grid.Click(item.m_gridPos.x, item.m_gridPos.y);
        target.Click(int.Parse(w[3]), w.Length > 4 ? int.Parse(w[4]) : 0);
        Frames(1);
    }

    // mousedrag LABEL DX DY: presses the left button on the drawn LABEL, moves the mouse by DX,DY screen pixels, lets go.
    private void MouseDrag(string rest)
    {
        string[] w = rest.Split(' ');
        string label = string.Join(" ", w[..^2]);
        // Of the drawn items whose text contains the label, the last one wins. (-1, -1) stands for
        // none, and only its x is tested.
        var at = GUI.DrawnItems.Where(i => i.text.Contains(label, StringComparison.OrdinalIgnoreCase)).Select(i => i.rect.center).DefaultIfEmpty(new Vector2(-1, -1)).Last();
        if (at.x < 0) { Say("host: no " + label + " on screen"); return; }
        var to = at + new Vector2(float.Parse(w[^2], CultureInfo.InvariantCulture), float.Parse(w[^1], CultureInfo.InvariantCulture));
        // Down at the start, then drag and up at the target, each on its own frame, with the left
        // button held for the first two.
        foreach (var (type, p) in new[] { (EventType.MouseDown, at), (EventType.MouseDrag, to), (EventType.MouseUp, to) })
        {
            // Input counts y up from the bottom of the screen while GUI rects count down from the
            // top, so y is flipped against the screen height.
            Input.SetMousePosition(new Vector3(p.x, UnityEngine.Screen.height - p.y, 0));
            Input.SetMouseButton(0, type != EventType.MouseUp);
            GUI.QueueEvent(new UnityEngine.Event { type = type, button = 0, screenMousePosition = p });
            Frames(1);
        }
    }

    // setting KEY [= VALUE]: shows or changes a plug-in setting, as the in-game configuration manager does.
    private void Setting(string rest)
    {
        // Splits at the first " = " only, so "Key = a = b" sets "a = b"; with no " = " the setting
        // is only shown. The first matching key across all plug-ins wins.
        string[] kv = rest.Split(" = ", 2);
        var entry = Object.FindObjectsOfType<BepInEx.BaseUnityPlugin>().SelectMany(p => p.Config.Entries.Values)
            .FirstOrDefault(e => e.Definition.Key.Equals(kv[0].Trim(), StringComparison.OrdinalIgnoreCase));
        if (entry == null) { Say("host: no setting " + kv[0]); return; }
        if (kv.Length > 1) entry.SetSerializedValue(kv[1].Trim());
        // One frame runs before the value is read back, and what is printed is the stored
        // serialized value.
        Frames(1);
        Say(entry.Definition.Key + " = " + entry.GetSerializedValue());
    }

    private void Go(string place)
    {
        // An unknown place prints the list of known names instead of moving the player.
        if (!StandInGame.Places.TryGetValue(place, out var at)) { Say("host: places are " + string.Join(", ", StandInGame.Places.Keys)); return; }
        Me.transform.position = at;
        Frames(1);
        Say($"You are at {place} ({Heightmap.FindBiome(Me.transform.position)}).");
    }

    // Where the player is and which way he faces; and the ship he is on, if any.
    private static void Where()
    {
        // When he is seated, the ship is found from the seat's parents; otherwise it is found from
        // the player's own.
        var ship = Me.m_attachPoint != null ? Me.m_attachPoint.GetComponentInParent<Ship>() : Me.GetComponentInParent<Ship>();
        Say($"You are at {Place(Me.transform.position)} heading {Heading(Me.transform)}" + (Me.m_attached ? ", seated" : "")
            + (ship == null ? "" : $"; {ship.name.Replace("(Clone)", "")} at {Place(ship.transform.position)} heading {Heading(ship.transform)}, speed {ship.GetSpeedSetting()}"));
    }

    /// <summary>
    /// One decimal place in the invariant culture, for example (12.0, 30.5, -4.2).
    /// </summary>
    private static string Place(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);
    /// <summary>
    /// Compass degrees turning from +Z towards +X. Facing +X gives 90°. Facing -X gives atan2 =
    /// -90, and adding 360 then taking the remainder gives 270°.
    /// </summary>
    private static string Heading(Transform t) => ((Mathf.Atan2(t.forward.x, t.forward.z) * Mathf.Rad2Deg + 360f) % 360f).ToString("0", CultureInfo.InvariantCulture) + "°";

    private void Weather(string name)
    {
        // With no name, the forced weather is left as it is and only reported.
        if (name.Length > 0) EnvMan.instance.SetForceEnvironment(name);
        Frames(1);
        Say("Weather: " + EnvMan.instance.GetCurrentEnvironment().m_name);
    }

    private void Time(string value)
    {
        if (value.Length > 0) EnvMan.instance.SetTimeOfDay(float.Parse(value, CultureInfo.InvariantCulture));
        Frames(1);
        Say("Time of day: " + EnvMan.instance.GetDayFraction().ToString("0.00", CultureInfo.InvariantCulture));
    }

    private void Drop(string name)
    {
        var item = FindItem(name);
        if (item == null) { Say("host: no " + name + " in the inventory"); return; }
        // The whole stack is dropped, not just one.
        Me.DropItem(Me.GetInventory(), item, item.m_stack);
        Frames(1);
    }

    // Ctrl+click on an item: from the bag into the open chest, or out of it.
    private void Move(string name, bool take)
    {
        var gui = InventoryGui.instance;
        // "take" looks in the open chest and "move" looks in the bag. The item is passed with the
        // grid it sits in and the Move modifier, as a Ctrl+click would be.
        var item = take ? InChest(name) : FindItem(name);
        if (item == null || gui.m_currentContainer == null) { Say("host: no " + name + " to move (or no chest open)"); return; }
        gui.OnSelectedItem(take ? gui.m_containerGrid : gui.m_playerGrid, item, item.m_gridPos, InventoryGrid.Modifier.Move);
        Frames(1);
    }

    /// <summary>
    /// Returns null when no chest is open. One pass matches either the prefab name or the token
    /// name.
    /// </summary>
    private static ItemDrop.ItemData? InChest(string name) => InventoryGui.instance.m_currentContainer?.GetInventory().GetAllItems()
        .FirstOrDefault(i => Named(i, name) || i.m_shared.m_name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // The meshes an item or piece is drawn with, for checking a model the player dropped into a Models folder.
    private void Model(string name)
    {
        var prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab == null) { Say("host: no prefab " + name); return; }
        // Inactive children are included, and filters without a mesh are skipped.
        foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh != null))
            Say($"{filter.gameObject.name}: mesh {filter.sharedMesh.name}, {filter.sharedMesh.vertexCount} vertices");
    }

    private void Tooltip(string name)
    {
        // The bag is searched first, then the open chest.
        var item = FindItem(name) ?? InChest(name);
        Say(item == null ? "host: no " + name + " in the inventory" : Localization.instance.Localize(item.GetTooltip()));
    }

    // Looks DEGREES down (negative: up) from straight ahead; 0 looks ahead again.
    private void Look(float down)
    {
        // A zero vector is stored for 0. Any other angle turns the body's forward about its right
        // axis by that many degrees.
        Me.m_lookDir = down == 0f ? Vector3.zero : Quaternion.AngleAxis(down, Me.transform.right) * Me.transform.forward;
        Frames(1);
        Say("Looking " + Me.GetLookDir().ToString("F2"));
    }

    // The spawn data of the nearest zone's SpawnSystem for the biome the player stands in.
    private static void Spawns()
    {
        var biome = Heightmap.FindBiome(Me.transform.position);
        // The SpawnSystem nearest the player is used. Spawners are kept by a biome bitmask test,
        // so one that lists several biomes counts when any of them matches. With no system, the
        // list is empty.
        var sys = SpawnSystem.m_instances.OrderBy(s => Vector3.Distance(s.transform.position, Me.transform.position)).FirstOrDefault();
        var names = sys == null ? [] : sys.m_spawnLists.Where(l => l != null).SelectMany(l => l.m_spawners).Where(s => (s.m_biome & biome) != 0).Select(s => s.m_name);
        Say($"Spawns ({biome}): " + string.Join(", ", names));
    }

    // What the player sees now: the messages on screen, what IMGUI drew this frame, and the open panels' texts.
    private void Screen()
    {
        // One frame runs first, so what is listed is what that frame drew: IMGUI text, then legacy
        // texts, then TextMeshPro texts, with blanks skipped and all localized together.
        Frames(1);
        var sb = new StringBuilder();
        foreach (var text in GUI.Drawn.Where(t => !string.IsNullOrWhiteSpace(t))) sb.AppendLine(text);
        foreach (var text in Object.FindObjectsOfType<UnityEngine.UI.Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text)
                     .Concat(Object.FindObjectsOfType<TMPro.TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text)))
            if (!string.IsNullOrWhiteSpace(text)) sb.AppendLine(text);
        Say(sb.Length == 0 ? "(nothing on screen)" : Localization.instance.Localize(sb.ToString().TrimEnd()));
    }

    private void Inventory()
    {
        foreach (var item in Me.GetInventory().GetAllItems())
        {
            // Custom data is shown as {key=value, ...} and only when the item has some.
            string data = item.m_customData.Count == 0 ? "" : "  {" + string.Join(", ", item.m_customData.Select(kv => kv.Key + "=" + kv.Value)) + "}";
            string equipped = item.m_equipped ? " (equipped)" : "";
            Say($"{(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name)} x{item.m_stack} q{item.m_quality}{equipped}{data}");
        }
    }

    // A remote player beside the local one, as another client's: his own ZDO, owned by his peer id. With "send METHOD [TEXT]"
    // a routed RPC comes in from his id (a Vector3 argument is where he stands, a ZDOID his, the rest the text).
    private void Peer(string[] w, string rest)
    {
        // The peer is found by name among the players other than the local one.
        var peer = Player.GetAllPlayers().FirstOrDefault(p => p != Me && p.GetPlayerName() == w[1]);
        if (w.Length > 3 && w[2] == "send")
        {
            // Routed RPCs are keyed by the stable hash of the method name.
            if (peer == null || !ZRoutedRpc.instance.m_functions.TryGetValue(w[3].GetStableHashCode(), out var f)) { Say("host: no peer " + w[1] + " or no routed RPC " + w[3]); return; }
            string text = rest.Substring(rest.IndexOf(w[3]) + w[3].Length).Trim();
            // The first parameter is skipped and the others are filled by type. For (sender,
            // Vector3, string), the peer's position and the text are passed.
            ZRoutedRpc.instance.Deliver(peer.m_playerID, w[3], f.Method.GetParameters().Skip(1).Select(p => p.ParameterType == typeof(Vector3) ? peer.transform.position
                : p.ParameterType == typeof(ZDOID) ? peer.GetZDOID() : (object)text).ToArray());
            Frames(1); return;
        }
        if (peer == null)
        {
            // A new peer is made from the Player prefab. Its player id is the stable hash of its
            // name, that id becomes its ZDO owner, and PeerLink is added to it.
            peer = Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
            peer.m_playerName = w[1];
            peer.GetComponent<ZNetView>().GetZDO().SetOwner(peer.m_playerID = w[1].GetStableHashCode());
            peer.gameObject.AddComponent<PeerLink>();
        }
        // The default is 5 m to the local player's right, facing the same way.
        float d = w.Length > 2 ? float.Parse(w[2], CultureInfo.InvariantCulture) : 5f;
        peer.transform.SetPositionAndRotation(Me.transform.position + Me.transform.right * d, Me.transform.rotation);
        // The root objects are compared before and after the two frames, and the names that
        // appeared are printed without repeats.
        var before = Roots().ToHashSet();
        Frames(2);
        Say($"{w[1]} stands {d:0} m away (peer {peer.m_playerID}). New in the world: {string.Join(", ", Roots().Except(before).Select(g => g.name).Distinct())}");
    }

    private static IEnumerable<GameObject> Roots() => Object.FindObjectsOfType<Transform>().Where(t => t.parent == null).Select(t => t.gameObject);

    // What the network carries from the peer's client: his angler keys (AnglerSync's), mirrored from what this mod writes
    // for the local angler, and the item in his right hand.
    private sealed class PeerLink : MonoBehaviour
    {
        /// <summary>
        /// The key names are hashed once. These are the ZDO entries copied to every peer.
        /// </summary>
        static readonly int[] Keys = "vdw_ang vdw_ang_load vdw_ang_charge vdw_ang_angle vdw_ang_target vdw_ang_event vdw_ang_fx vdw_ang_fxarg vdw_ang_float vdw_ang_fish vdw_ang_fscale"
            .Split(' ').Select(k => k.GetStableHashCode()).ToArray();
        /// <summary>
        /// Each frame, every key the local ZDO holds overwrites the peer's; a key absent locally
        /// keeps its last copied value. With no local player, mine is null and nothing is copied.
        /// </summary>
        void LateUpdate()
        {
            var mine = Me?.GetComponent<ZNetView>().GetZDO(); var his = GetComponent<ZNetView>().GetZDO();
            if (mine == null || his == null) return;
            foreach (int k in Keys) if (mine.m_values.TryGetValue(k, out var v)) his.m_values[k] = v;
            GetComponent<VisEquipment>().m_rightItem = Me!.GetComponent<VisEquipment>().m_rightItem;
        }
    }

    /// <summary>
    /// Every char and string written through the three overrides goes to both writers in order; the
    /// encoding reported is the first writer's.
    /// </summary>
    private sealed class TeeWriter(TextWriter a, TextWriter b) : TextWriter
    {
        public override Encoding Encoding => a.Encoding;
        public override void Write(char value) { a.Write(value); b.Write(value); }
        public override void Write(string? value) { a.Write(value); b.Write(value); }
        public override void WriteLine(string? value) { a.WriteLine(value); b.WriteLine(value); }
    }
}
