// Stand-in of Valheim, written from the mod's calls: the console, chat, words, map, HUD messages, camera, title screen and input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The console: typed lines run the registered commands; cheat commands only once devcommands is on, on the server.</summary>
public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly Action<ConsoleEventArgs> m_action;
        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            // Registering a command under a name already taken replaces the earlier one.
            commands[command.ToLowerInvariant()] = this;
        }
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public static bool m_cheat;
    /// <summary>Everything the console has written, and each line as it comes.</summary>
    public static readonly List<string> m_chatBuffer = new List<string>();
    public static event Action<string> Output;
    private static bool s_initialized;

    protected virtual void Awake() => InitTerminal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void InitTerminal()
    {
        if (s_initialized) return;
        s_initialized = true;
        // Only these five commands exist here, far fewer than the game's console offers.
        new ConsoleCommand("help", "- list the commands", args =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command, StringComparer.Ordinal)) args.Context.AddString(c.Command + " " + c.Description);
        });
        new ConsoleCommand("devcommands", "- toggle cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("cls", "- clear the console", args => m_chatBuffer.Clear());
        new ConsoleCommand("goto", "[x z | location] - teleport to a point, or into the nearest location whose name starts so", args =>
        {
            var p = Player.m_localPlayer;
            if (p == null || ZoneSystem.instance == null || args.Length < 2) return;
            var loc = ZoneSystem.instance.GetLocationList().Where(l => l.m_location.m_prefabName.StartsWith(args[1], StringComparison.OrdinalIgnoreCase))
                .OrderBy(l => Vector3.Distance(l.m_position, p.transform.position)).FirstOrDefault();
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            Vector3 at;
            if (loc.m_location != null) at = loc.m_position;
            else if (args.Length > 2 && float.TryParse(args[1], System.Globalization.NumberStyles.Float, inv, out float x)
                     && float.TryParse(args[2], System.Globalization.NumberStyles.Float, inv, out float z))
                at = new Vector3(x, ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)), z);
            else
            {
                args.Context.AddString("No such place: " + args[1]);
                return;
            }
            p.TeleportTo(at + Vector3.up, p.transform.rotation, true);
            args.Context.AddString($"Teleported to ({at.x:F0}, {at.y:F0}, {at.z:F0})" + (loc.m_location != null ? " into a " + loc.m_location.m_prefabName : ""));
        }, isCheat: true);
        new ConsoleCommand("fly", "- (cheat) fly: Jump goes up, Crouch down", args => args.Context.AddString("Fly: " + Player.m_localPlayer?.ToggleDebugFly()), isCheat: true);
    }

    /// <summary>Cheats are on when devcommands was typed and this game is the server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsCheatsEnabled() => m_cheat && (ZNet.instance == null || ZNet.instance.IsServer());

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0], out var command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        if (command.IsCheat && !skipAllowedCheck && !IsCheatsEnabled())
        {
            AddString("Cheats are not enabled: " + command.Command);
            return;
        }
        try { command.RunAction(args); }
        catch (Exception e) { AddString($"{command.Command} failed: {e.Message}"); }
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Output?.Invoke(text);
    }
}

public class Chat : Terminal
{
    public static Chat instance { get; private set; }
    /// <summary>The last thing each NPC said over its head.</summary>
    public static readonly Dictionary<GameObject, string> NpcTexts = new Dictionary<GameObject, string>();
    public static event Action<GameObject, string> NpcSaid;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Only the localized text is kept and reported; offset, cull distance, ttl, topic and size are
    /// ignored, and the text stays in NpcTexts with no expiry, whereas the game shows it above the
    /// talker and removes it when ttl runs out.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        var said = Localization.instance.Localize(text);
        NpcTexts[talker] = said;
        NpcSaid?.Invoke(talker, said);
    }
}

/// <summary>Words by token: "$token" in a text becomes its word in the language set up.</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");
    /// <summary>
    /// Only these few tokens are known; any other "$token" is left in the text as written, since
    /// the game's full word tables are not loaded here.
    /// </summary>
    private static readonly Dictionary<string, string> s_english = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E",
        ["KEY_HotbarUse"] = "1-8",
        ["msg_removed"] = "Removed",
        ["msg_missingrequirement"] = "Missing requirement",
        ["npc_giveitem"] = "Give item",
        ["piece_ship_controls"] = "Rudder",
        ["piece_blackforge"] = "Black forge",
        ["item_hammer"] = "Hammer",
        ["item_ceramicplate"] = "Ceramic plate",
        ["item_sulfurstone"] = "Sulfur",
        ["item_bilebag"] = "Bile bag",
        ["item_iron"] = "Iron",
        ["item_chain"] = "Chain",
        ["item_linenthread"] = "Linen thread",
        ["item_carapace"] = "Carapace",
        ["item_hook"] = "Hook",
        ["item_wood"] = "Wood",
        ["item_spear_chitin"] = "Abyssal harpoon",
        ["item_pickaxeantler"] = "Antler pickaxe",
        ["item_pickaxebronze"] = "Bronze pickaxe",
        ["item_pickaxeiron"] = "Iron pickaxe",
        ["item_pickaxeblackmetal"] = "Black metal pickaxe",
        ["piece_woodfloor"] = "Wood floor",
        ["item_lantern"] = "Lantern",
        ["item_sledge_demolisher"] = "Demolisher",
        ["item_sledge_iron"] = "Iron sledge",
        ["item_helmet_dverger"] = "Dverger circlet",
        ["item_dvergersuit"] = "Dvergr suit",
    };
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "";

    private Localization() => SetupLanguage("English");

    /// <summary>The language's words; only English is known here, and any other language falls back to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        foreach (var word in s_english) AddWord(word.Key, word.Value);
    }
    public string GetSelectedLanguage() => m_language;
    private void AddWord(string key, string value) => m_translations[key] = value;
    public string Localize(string text)
        => text == null ? null : s_token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

/// <summary>The map: its pins, and where the large map is centred.</summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public bool m_doubleSize;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
        public Image m_iconElement;
    }

    public static Minimap instance { get; private set; }
    public MapMode m_mode = MapMode.Small;
    /// <summary>The point the large map shows in its middle.</summary>
    public Vector3 m_mapCenter;
    private List<PinData> m_pins = new List<PinData>();
    /// <summary>Host side: the pins the map shows.</summary>
    public IReadOnlyList<PinData> Pins => m_pins;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        // No icon sprite is looked up and the Image has no sprite; the pin only gets an empty
        // child object to carry it.
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        var icon = new GameObject("pin_" + type);
        icon.transform.SetParent(transform, false);
        pin.m_iconElement = icon.AddComponent<Image>();
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin)
    {
        if (pin == null || !m_pins.Remove(pin)) return;
        if (pin.m_iconElement != null) Destroy(pin.m_iconElement.gameObject);
    }
    public void SetMapMode(MapMode mode) => m_mode = mode;
    /// <summary>
    /// Only switches the mode and records the centre; nothing is drawn or panned as on the game's
    /// map.
    /// </summary>
    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapCenter = point;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    /// <summary>A line of text over the HUD, shown while ShowLabel is on.</summary>
    public static bool ShowLabel { get; set; }
    public static string Label { get; set; } = "";
    public bool m_userHidden;
    /// <summary>The hover text of what the local player looks at: the first Hoverable up the hovered object's parents.</summary>
    public string m_hoverName = "";
    public static event Action<string> HoverShown;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        var hover = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
        var text = hover != null && hover.GetComponentInParent<Hoverable>() is Hoverable h ? h.GetHoverText() : "";
        if (text == m_hoverName) return;
        m_hoverName = text;
        if (text != "") HoverShown?.Invoke(text);
    }
}

/// <summary>Messages to the local player: top left, or in the middle of the screen.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; private set; }
    public static event Action<MessageType, string> Shown;
    public readonly List<(MessageType type, string text)> m_messages = new List<(MessageType, string)>();
    private string m_centerText;
    private float m_centerUntil;
    private bool m_centerPriority;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>A middle message shows for four seconds; while it does, the same text again is skipped when asked, and only another
    /// priority message replaces a priority one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool skipIfAlreadyShown = false, bool priority = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        text = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        if (type == MessageType.Center)
        {
            bool showing = Time.time < m_centerUntil;
            if (showing && (skipIfAlreadyShown && text == m_centerText || m_centerPriority && !priority)) return;
            m_centerText = text;
            m_centerUntil = Time.time + 4f;
            m_centerPriority = priority;
        }
        m_messages.Add((type, text));
        Shown?.Invoke(type, text);
    }
}

/// <summary>The camera: at the local player's eyes, looking where he looks.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// The camera is put exactly at the eyes, with no third-person distance, zoom or collision,
    /// unlike the game's usual view behind the player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        transform.SetPositionAndRotation(player.GetEyePoint(), Quaternion.LookRotation(player.GetLookDir()));
    }
}

/// <summary>The title screen; starting a world loads the main scene.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance { get; private set; }
    public GameObject m_objectDBPrefab;
    private bool m_startingWorld;

    /// <summary>The title screen's own item database, copied from the game's.</summary>
    private void Awake()
    {
        instance = this;
        if (m_objectDBPrefab != null) gameObject.AddComponent<ObjectDB>().CopyOtherDB(m_objectDBPrefab.GetComponent<ObjectDB>());
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => m_startingWorld = false;

    /// <summary>Host side: starts a world as its server, as the world menu's start button does.</summary>
    public void StartWorld(World world, bool openServer = false)
    {
        ZNet.SetServer(true, openServer, false, world.m_name, "", world);
        ZNet.ResetServerHost();
        m_startingWorld = true;
        TransitionToMainScene();
    }

    private void TransitionToMainScene()
    {
        if (m_startingWorld) UnityEngine.SceneManagement.SceneManager.LoadScene("main");
    }
}

/// <summary>The game's buttons, held or pressed by the host.</summary>
public class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, int> s_down = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, int> s_up = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Buttons come only from Press and Release; no keyboard, mouse or gamepad is read, unlike the
    /// game's ZInput.
    /// </summary>
    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_down.TryGetValue(name, out int f) && f == Time.frameCount;
    public static bool GetButtonUp(string name) => s_up.TryGetValue(name, out int f) && f == Time.frameCount;

    /// <summary>Host side: the button goes down; GetButtonDown is true in the next frame.</summary>
    public static void Press(string name)
    {
        if (s_held.Add(name)) s_down[name] = Time.frameCount + 1;
    }
    /// <summary>Host side: the button comes up; GetButtonUp is true in the next frame.</summary>
    public static void Release(string name)
    {
        if (s_held.Remove(name)) s_up[name] = Time.frameCount + 1;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    /// <summary>The name up to its first space or parenthesis: "Rock (1)" and "Rock(Clone)" are "Rock".</summary>
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut < 0 ? name : name.Substring(0, cut);
    }
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same number for the same text in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        // This differs from the game's own GetStableHashCode, so hashes, seeds and world ids
        // computed here do not match those of real saves.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ (byte)c) * 16777619;
                hash = (hash ^ (byte)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}
