// Stand-in for the game Valheim's managers, ground, water, input, menus, console and messages, so
// the mod runs here. The menus are flags the host sets; the console runs a typed line by its first
// word; messages and console lines go where the host shows them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldName = "World";
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public string GetWorldName() => m_worldName;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The top of the terrain under a point; 0 where there is none.</summary>
    public float GetGroundHeight(Vector3 p) => TerrainUnder(p, out var hit) ? hit.point.y : 0f;

    /// <summary>A ray straight down onto the terrain at the point's x and z.</summary>
    internal static bool TerrainUnder(Vector3 p, out RaycastHit hit) =>
        Physics.Raycast(new Vector3(p.x, 1000f, p.z), Vector3.down, out hit, 2000f, LayerMask.GetMask("terrain"));
}

/// <summary>The ground's own record of where it was cultivated.</summary>
public class Heightmap : MonoBehaviour
{
    private readonly List<(Vector3 at, float radius)> m_cultivated = new List<(Vector3, float)>();

    /// <summary>The terrain whose top is under the point.</summary>
    public static Heightmap FindHeightmap(Vector3 point) =>
        ZoneSystem.TerrainUnder(point, out var hit) ? hit.collider.GetComponent<Heightmap>() : null;

    public bool IsCultivated(Vector3 point) =>
        m_cultivated.Any(c => new Vector2(point.x - c.at.x, point.z - c.at.z).magnitude <= c.radius);

    internal void Paint(Vector3 point, TerrainOp.Settings settings)
    {
        if (settings.m_paintType == TerrainModifier.PaintType.Cultivate) m_cultivated.Add((point, settings.m_paintRadius));
        else m_cultivated.RemoveAll(c => new Vector2(point.x - c.at.x, point.z - c.at.z).magnitude <= settings.m_paintRadius);
    }
}

public enum LiquidType { Water, Tar, All = 10 }

public class Floating : MonoBehaviour
{
    /// <summary>One level of water for the whole scene, far below the ground unless a scene raises it.</summary>
    public static float WaterLevel = -1000f;

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => WaterLevel;
}

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// <summary>"$item_club" reads "Club"; text without a translation comes back as it is.</summary>
    public string Localize(string text) =>
        text != null && text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out var word) ? word : text;
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key) => Host.IsDown(key);
    public static bool GetKey(KeyCode key) => Host.IsDown(key);
}

public static class PlatformPrefs
{
    public static float GetFloat(string key, float defaultValue) => defaultValue;
}

public class GuiScaler : MonoBehaviour
{
    public static float PlatformDefaultScaling = 1f;
}

// ---- the menus: flags the host sets -----------------------------------------------------------

public class Menu : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class InventoryGui : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public static bool Visible;
    public GameObject m_smallRoot;
    public static bool IsOpen() => Visible;
}

public class StoreGui : MonoBehaviour
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public class Hud : MonoBehaviour
{
    public static bool PieceSelectionVisible;
    public static bool IsPieceSelectionVisible() => PieceSelectionVisible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>Where the host shows a message.</summary>
    public static Action<MessageType, string> Output = (_, _) => { };

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => Output(type, text);
}

// ---- the console ------------------------------------------------------------------------------

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Where the host shows the console's lines.</summary>
    public static Action<string> Output = _ => { };

    public void AddString(string text) => Output(text);

    /// <summary>The line's first word names the command; its action gets all the words.</summary>
    public void TryRunCommand(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0].ToLowerInvariant(), out var command))
            command.RunAction(new ConsoleEventArgs(words, this));
        else
            AddString("Unknown command " + words[0]);
    }

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string[] args, Terminal context) { Args = args; Context = context; }
        public string[] Args { get; }
        public Terminal Context { get; }
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command;
            Description = description;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[command.ToLowerInvariant()] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public static bool Visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => Visible;
}
