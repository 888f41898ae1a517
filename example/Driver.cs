using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AutoVerk;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace AutoVerk.Example
{
    /// <summary>
    /// The host's part, and no more: a stand-in world with the plug-in loaded as the mod loader loads
    /// it, and a player's console, keys, clicks and time. What the game shows goes to Shown (and to
    /// the print callback) as it happens.
    /// </summary>
    public sealed class Driver : IDisposable
    {
        private readonly Action<string> _print;

        public Driver(string configPath = null, Action<string> print = null, string worldName = "Meadows")
        {
            _print = print ?? (_ => { });
            Paths.ConfigPath = configPath ?? Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            Terminal.Output = Show;
            MessageHud.Output = (_, text) => Show("[message] " + text);
            ManualLogSource.Output = Show;
            Host.ErrorOutput = Show;
            Player = World.Create(worldName);
            Load();
        }

        public Player Player { get; }
        public Plugin Mod { get; private set; }
        public List<string> Shown { get; } = new List<string>();

        private void Show(string line)
        {
            Shown.Add(line);
            _print(line);
        }

        /// <summary>As the mod loader does it: a GameObject with the plug-in on it.</summary>
        public void Load() => Mod = new GameObject("AutoVerk").AddComponent<Plugin>();

        public void Unload()
        {
            Object.Destroy(Mod.gameObject);
            Host.Flush();
        }

        public void Dispose() => Unload();

        /// <summary>One line of the example's input.</summary>
        public void Line(string line)
        {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words.FirstOrDefault())
            {
                case null: return;
                case "wait": Wait(double.Parse(rest, CultureInfo.InvariantCulture)); break;
                case "key": Key(Enum.Parse<KeyCode>(rest, true)); break;
                case "click": Click(rest); break;
                case "choose": Choose(rest); break;
                case "set":
                    var eq = rest.IndexOf('=');
                    Set(rest.Substring(0, Math.Max(0, eq)).Trim(), rest.Substring(eq + 1).Trim());
                    break;
                case "drag":
                    var d = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    Drag(d[0], d[1]);
                    break;
                case "look": Show(Look()); break;
                default: Type(line.Trim()); break;
            }
        }

        public void Wait(double seconds) => Host.Step(seconds);

        /// <summary>After a change on the form, as long as the open window takes to show it.</summary>
        private static void Settle() => Host.Step(0.26);

        /// <summary>The key is down for one frame.</summary>
        public void Key(KeyCode key)
        {
            Host.Press(key);
            Host.Step();
        }

        /// <summary>As a player types it: the console opens and a frame passes, the line runs, it closes and a frame passes.</summary>
        public void Type(string line)
        {
            global::Console.Visible = true;
            Host.Step();
            Show("> " + line);
            global::Console.instance.TryRunCommand(line);
            global::Console.Visible = false;
            Host.Step();
        }

        private static IEnumerable<T> Visible<T>() where T : Component => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>The mouse's left button goes down this frame on the visible button with that label, or on the world.</summary>
        public bool Click(string label)
        {
            Host.Press(KeyCode.Mouse0);
            var button = Visible<Button>().FirstOrDefault(b => b.GetComponentInChildren<Text>()?.text == label);
            if (button == null) Show($"(no button '{label}'; the click lands in the world)");
            else button.onClick.Invoke();
            Host.Step();
            return button != null;
        }

        /// <summary>Picks the entry in the visible drop-down that offers it.</summary>
        public bool Choose(string entry)
        {
            foreach (var dropdown in Visible<Dropdown>())
            {
                var at = dropdown.options.FindIndex(o => string.Equals(o.text, entry, StringComparison.OrdinalIgnoreCase));
                if (at < 0 || !dropdown.interactable) continue;
                dropdown.value = at;
                Settle();
                return true;
            }
            Show($"(no drop-down offers '{entry}')");
            return false;
        }

        /// <summary>In the visible row with that label: types into its input, picks in its drop-down, or sets its switch (yes/no).</summary>
        public bool Set(string label, string value)
        {
            foreach (var text in Visible<Text>().Where(t => t.text == label))
            {
                var y = text.rectTransform.anchoredPosition.y;
                var row = text.transform.parent.Cast<Transform>().Where(t => t.gameObject.activeInHierarchy && !ReferenceEquals(t, text.transform)
                    && Math.Abs(((RectTransform)t).anchoredPosition.y - y) < 1f).ToList();
                var input = row.Select(t => t.GetComponent<InputField>()).FirstOrDefault(c => c != null);
                var dropdown = row.Select(t => t.GetComponent<Dropdown>()).FirstOrDefault(c => c != null);
                var toggle = row.Select(t => t.GetComponent<Toggle>()).FirstOrDefault(c => c != null);
                if (input != null) input.text = value;
                else if (dropdown != null)
                {
                    var at = dropdown.options.FindIndex(o => string.Equals(o.text, value, StringComparison.OrdinalIgnoreCase));
                    if (at < 0) { Show($"('{label}' offers no '{value}')"); return false; }
                    dropdown.value = at;
                }
                else if (toggle != null) toggle.isOn = value == "yes";
                else continue;
                Settle();
                return true;
            }
            Show($"(no row '{label}')");
            return false;
        }

        /// <summary>Moves the window's panel, as a drag of its frame does.</summary>
        public void Drag(float dx, float dy)
        {
            var panel = Window();
            if (panel != null) panel.anchoredPosition += new Vector2(dx, dy);
            Host.Step();
        }

        private static RectTransform Window() => Visible<RectTransform>().FirstOrDefault(t => t.name == "AutoVerkWindow");

        /// <summary>The window's visible texts and controls, top to bottom and left to right, then the marker poles.</summary>
        public string Look()
        {
            var lines = new List<string>();
            var panel = Window();
            if (panel == null) lines.Add("(the window is closed)");
            else
            {
                var items = new List<(Vector2 at, string text)>();
                foreach (var rt in panel.GetComponentsInChildren<RectTransform>().Where(t => !ReferenceEquals(t, panel)))
                {
                    var go = rt.gameObject;
                    var inControl = rt.parent.GetComponent<Button>() != null || rt.parent.GetComponent<Toggle>() != null;
                    var text = go.GetComponent<Button>() is Button b ? "[" + b.GetComponentInChildren<Text>().text + "]"
                        : go.GetComponent<Toggle>() is Toggle t ? (t.isOn ? "[x]" : "[ ]")
                        : go.GetComponent<Dropdown>() is Dropdown d ? "‹" + (d.options.Count > d.value ? d.options[d.value].text : "") + " ▾›"
                        : go.GetComponent<InputField>() is InputField f ? "[" + f.text + "_]"
                        : go.GetComponent<Text>() is Text label && !inControl && label.text != "" ? label.text : null;
                    if (text != null) items.Add((TopLeft(rt, panel), text));
                }
                // Controls whose tops sit within a few units of a row's first are on that row.
                var rows = new List<List<(Vector2 at, string text)>>();
                foreach (var item in items.OrderByDescending(i => i.at.y))
                    if (rows.Count > 0 && rows[^1][0].at.y - item.at.y < 6) rows[^1].Add(item);
                    else rows.Add(new List<(Vector2, string)> { item });
                lines.AddRange(rows.Select(row => string.Join("   ", row.OrderBy(i => i.at.x).Select(i => i.text))));
            }
            var markers = Visible<MeshRenderer>().Where(r => r.transform.parent?.name == "AutoVerkMarkers").ToList();
            foreach (var pole in markers)
            {
                var block = new MaterialPropertyBlock();
                pole.GetPropertyBlock(block);
                lines.Add($"pole {pole.name} {block.GetColor("_Color")} at {pole.transform.position}");
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>A control's centre from the panel's top left: anchored top left, or stretched over its parent.</summary>
        private static Vector2 Centre(RectTransform rt, RectTransform panel) =>
            ReferenceEquals(rt, panel) ? new Vector2(panel.sizeDelta.x / 2, -panel.sizeDelta.y / 2)
            : rt.anchorMax == Vector2.one ? Centre((RectTransform)rt.parent, panel)
            : TopLeft((RectTransform)rt.parent, panel) + rt.anchoredPosition;

        private static Vector2 TopLeft(RectTransform rt, RectTransform panel) =>
            ReferenceEquals(rt, panel) ? Vector2.zero
            : rt.anchorMax == Vector2.one ? TopLeft((RectTransform)rt.parent, panel)
            : Centre(rt, panel) + new Vector2(-rt.sizeDelta.x / 2, rt.sizeDelta.y / 2);
    }
}
