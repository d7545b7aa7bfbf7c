// Stand-in for Valheim's console, chat, localization and map (Terminal, Console, Chat, Talker, Localization, Minimap): printed to stdout.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public bool TryParameterInt(int parameterIndex, out int value, int defaultValue = 0)
        {
            value = defaultValue;
            return Args.Length > parameterIndex && int.TryParse(Args[parameterIndex], out value);
        }
        public bool TryParameterFloat(int parameterIndex, out float value, float defaultValue = 0f)
        {
            value = defaultValue;
            return Args.Length > parameterIndex && float.TryParse(Args[parameterIndex], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public ConsoleEvent action;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public bool IsValid(Terminal context, bool skipAllowedCheck = false) => skipAllowedCheck || !IsCheat || m_cheat;

        public bool RunAction(ConsoleEventArgs args)
        {
            try { action?.Invoke(args); }
            catch (Exception e) { args.Context.AddString("Error running '" + Command + "': " + e.Message); }
            return true;
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    public static bool s_initialized;
    public List<string> m_chatBuffer = new List<string>();


    public virtual void Awake() => InitTerminal();

    public static void InitTerminal()
    {
        if (s_initialized) return;
        s_initialized = true;
        new ConsoleCommand("help", "Shows the commands", a =>
        {
            foreach (var c in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command))
                a.Context.AddString(c.Command + " - " + c.Description + (c.IsCheat ? " (cheat)" : ""));
        });
        new ConsoleCommand("devcommands", "Toggles cheats", a =>
        {
            m_cheat = !m_cheat;
            a.Context.AddString("Dev commands: " + m_cheat);
            a.Context.AddString("WARNING: using any dev commands is not recommended and is done at your own risk.");
        });
        new ConsoleCommand("spawn", "[prefab] [amount] [level] - spawns in front of you", Spawn, isCheat: true,
            optionsFetcher: () => ZNetScene.instance != null ? ZNetScene.instance.m_prefabs.Where(p => p != null).Select(p => p.name).ToList() : new List<string>());
        new ConsoleCommand("nocost", "Toggles no placement cost", a =>
        {
            var p = Player.m_localPlayer;
            if (p != null) a.Context.AddString("No placement cost: " + (p.m_noPlacementCost = !p.m_noPlacementCost));
        }, isCheat: true);
        new ConsoleCommand("pos", "Prints your position", a =>
        {
            var p = Player.m_localPlayer;
            if (p != null) a.Context.AddString("Player position (X,Y,Z): " + p.transform.position.ToString("F0"));
        });
        new ConsoleCommand("tod", "[0-1] sets the time of day (-1 resets)", a =>
        {
            if (EnvMan.instance == null || !a.TryParameterFloat(1, out float t)) return;
            if (t < 0f) EnvMan.instance.m_debugTimeOfDay = -1f; else EnvMan.instance.SetTimeOfDay(t);
            a.Context.AddString("Setting time of day: " + t);
        }, isCheat: true);
        new ConsoleCommand("env", "[env] forces an environment", a =>
        {
            if (EnvMan.instance == null || a.Length < 2) return;
            string env = a.FullLine.Substring(a.FullLine.IndexOf(' ') + 1).Trim();
            EnvMan.instance.SetForceEnvironment(env);
            a.Context.AddString("Setting debug environment: " + env);
        }, isCheat: true, optionsFetcher: () => EnvMan.instance?.m_environments.Select(e => e.m_name).ToList());
        new ConsoleCommand("resetenv", "Stops forcing the environment", a =>
        {
            EnvMan.instance?.SetForceEnvironment("");
            a.Context.AddString("Resetting debug environment");
        }, isCheat: true);
        new ConsoleCommand("event", "[name] starts an event", a =>
        {
            if (a.Length < 2 || RandEventSystem.instance == null || Player.m_localPlayer == null) return;
            RandEventSystem.instance.SetRandomEventByName(a[1], Player.m_localPlayer.transform.position);
        }, isCheat: true);
        new ConsoleCommand("stopevent", "Stops the current event", a => RandEventSystem.instance?.ResetRandomEvent(), isCheat: true);
        new ConsoleCommand("setkey", "[name] sets a global key", a =>
        {
            if (a.Length < 2) return;
            ZoneSystem.instance?.SetGlobalKey(a[1]);
            a.Context.AddString("Setting global key " + a[1]);
        }, isCheat: true);
        new ConsoleCommand("resetkeys", "Removes all global keys", a => { ZoneSystem.instance?.m_globalKeys.Clear(); a.Context.AddString("Global keys cleared"); }, isCheat: true);
        new ConsoleCommand("listkeys", "Lists the global keys", a =>
        {
            a.Context.AddString("Current Keys: " + (ZoneSystem.instance != null ? ZoneSystem.instance.m_globalKeys.Count : 0));
            foreach (var k in ZoneSystem.instance?.m_globalKeys ?? new HashSet<string>()) a.Context.AddString(k);
        }, isCheat: true);
        new ConsoleCommand("say", "[text] says in chat", a => Chat.instance?.SendText(Talker.Type.Normal, a.FullLine.Substring(Math.Min(a.FullLine.Length, 4))));
        new ConsoleCommand("s", "[text] shouts in chat", a => Chat.instance?.SendText(Talker.Type.Shout, a.FullLine.Substring(Math.Min(a.FullLine.Length, 2))));
    }

    static void Spawn(ConsoleEventArgs a)
    {
        if (a.Length < 2 || ZNetScene.instance == null) return;
        var prefab = ZNetScene.instance.GetPrefab(a[1]);
        var player = Player.m_localPlayer;
        if (prefab == null)
        {
            a.Context.AddString("Missing object " + a[1]);
            return;
        }
        a.TryParameterInt(2, out int count, 1);
        a.TryParameterInt(3, out int level, 1);
        Vector3 front = player != null ? player.transform.position + player.transform.forward * 2f + Vector3.up : Vector3.zero;
        for (int i = 0; i < count; i++)
        {
            var go = Instantiate(prefab, front + UnityEngine.Random.insideUnitSphere * (count > 1 ? 0.5f : 0f), Quaternion.identity);
            var drop = go.GetComponent<ItemDrop>();
            if (level > 1 && drop != null) drop.m_itemData.m_quality = level;
        }
        a.Context.AddString("Spawning object " + a[1]);
    }

    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return false;
        var args = new ConsoleEventArgs(text, this);
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out var cmd))
        {
            if (cmd.IsValid(this, skipAllowedCheck)) return cmd.RunAction(args);
            if (!silentFail) AddString("'" + args[0] + "' is not valid in the current context.");
            return false;
        }
        if (!silentFail) AddString("'" + args[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
        return false;
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Print(string text) => AddString(text);
    public static void Show(string text) { if (instance != null) instance.AddString(text); else System.Console.WriteLine(text); }
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

    public override void Awake()
    {
        base.Awake();
        instance = this;
    }

    public bool HasFocus() => m_focused;
    static string Me() => Player.m_localPlayer != null && !string.IsNullOrEmpty(Player.m_localPlayer.GetHoverName()) ? Player.m_localPlayer.GetHoverName() : "Player";

    public void SendText(Talker.Type type, string text)
    {
        text = Localization.Localize0(text);
        AddString(type == Talker.Type.Shout ? "[Chat] " + Me() + " shouts: " + text.ToUpperInvariant()
            : type == Talker.Type.Whisper ? "[Chat] " + Me() + " whispers: " + text.ToLowerInvariant() : "[Chat] " + Me() + ": " + text);
    }

    public void SendPing(Vector3 position) => AddString("[Chat] " + Me() + " pings at (" + position.x.ToString("0") + ", " + position.z.ToString("0") + ")");
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public void Awake() => instance = this;
    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
}

public class Localization
{
    static Localization s_instance;
    public static Localization instance { get { if (s_instance == null) { s_instance = new Localization(); s_instance.SetupLanguage("English"); } return s_instance; } }
    public string m_language = "English";
    public Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["inventory_pickup"] = "Pick up", ["msg_sold"] = "Sold $1 for $2 coins", ["piece_ship_controls"] = "Ship controls",
        ["piece_mud_road"] = "Level ground", ["piece_raise"] = "Raise ground", ["item_mushroomcommon"] = "Mushroom",
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Shift", ["KEY_Hide"] = "R", ["KEY_Jump"] = "Space", ["KEY_Block"] = "Mouse 2",
        ["KEY_Attack"] = "Mouse 1", ["KEY_Inventory"] = "Tab", ["KEY_Run"] = "LeftShift", ["KEY_Crouch"] = "LeftCtrl",
    };
    static readonly Regex Token = new Regex(@"\$([A-Za-z_][A-Za-z0-9_\-]*)");

    public static string Localize0(string text) => instance.Localize(text);
    public string GetSelectedLanguage() => m_language;
    public bool SetupLanguage(string language) { m_language = language; return true; }
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string Translate(string word) => m_translations.TryGetValue(word.TrimStart('$'), out var s) ? s
        : word.StartsWith("KEY_") ? word.Substring(4) : "[" + word + "]";

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        for (int pass = 0; pass < 3 && text.IndexOf('$') >= 0; pass++)
            text = Token.Replace(text, m => Translate(m.Groups[1].Value));
        return text;
    }

    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}
