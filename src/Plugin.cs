using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using AutoVerk.Engine;
using AutoVerk.Game;
using AutoVerk.Ui;

namespace AutoVerk
{
    /// <summary>
    /// The entry point. Awake builds the runner and registers the skills; Update drives
    /// it (window, console runs, pause and resume, and the finishing message); OnDestroy
    /// closes the window, unregisters the console command, and stops the patches.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInProcess("valheim")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "autoverk";
        public const string Name = "AutoVerk";
        public const string Version = "0.1.0";

        /// <summary>How often the open window is refreshed.</summary>
        private const float RefreshSeconds = 0.25f;

        public Runner Runner { get; private set; }

        internal static ManualLogSource Log;
        private Harmony _harmony;
        private ConfigEntry<KeyboardShortcut> _windowKey;
        private ConfigEntry<string> _windowPosition;
        private ConfigEntry<string> _lastStart;
        /// <summary>One setting per reflex, so you decide which it may stop for (and which it won't touch).</summary>
        private readonly Dictionary<string, ConfigEntry<bool>> _interruptions = new Dictionary<string, ConfigEntry<bool>>();
        private ConfigEntry<bool> _jumpWhenStuck;
        private SkillForm _form;
        private Window _window;
        private float _nextRefresh;
        private bool _closeOnNextFrame;
        private string _message;
        private Skill _pending;
        private bool _resumePending;
        private RunState _shownState;
        private bool _resultSeen;
        private string _previewText;

        private void Awake()
        {
            Log = Logger;

            _windowKey = Config.Bind("Window", "Key", new KeyboardShortcut(KeyCode.F7), "Opens and closes the window.");
            _windowPosition = Config.Bind("Window", "Position", "-20, -100",
                "The window's top-right corner, from the screen's top-right corner. Saved when you move it.");
            _lastStart = Config.Bind("Window", "LastStart", "",
                "The window's last start, as a console line. Filled in next time.");
            _jumpWhenStuck = Config.Bind("Movement", "JumpWhenStuck", true,
                "Jump (twice) when stuck on the way before giving up. Off: give up at once.");
            // The movement skill reads this static. It is copied from the config once here, and
            // after that only the window's setting writes it.
            Skills.Basic.MoveTo.JumpWhenStuck = _jumpWhenStuck.Value;

            // The runner is given scaled game time, which stands still while the game's time scale
            // is zero.
            Runner = new Runner(() => Time.timeAsDouble, text => Log.LogInfo(text));
            // The guards that can pause a run.
            Runner.Guards.Add(new PlayerGuard());
            Runner.Guards.Add(new HumanInputGuard(_windowKey));
            Runner.Guards.Add(new MenuGuard());
            // Skills register before the interruption settings are applied, so their reflexes get
            // config entries at load.
            Skills.Builtins.Register();
            Commands.Register(this);
            ApplyInterruptionSettings();

            _form = new SkillForm();
            _form.Refresh();
            // Refresh comes first so Restore finds a filled list. A last start that names an
            // unknown or developer skill leaves the first skill chosen.
            _form.Restore(_lastStart.Value);
            // Moved saves the corner as whole numbers in invariant culture, which is the form
            // ParseCorner reads back. For example, (-20.4, -99.6) is saved as "-20, -100".
            _window = new Window(new Window.Actions
            {
                Start = StartFromWindow,
                Preview = PreviewFromWindow,
                Press = p => { _message = _form.Press(p); _nextRefresh = 0; },
                Resume = () => _message = ResumeWhenFree(),
                Stop = () => Runner.Stop("stopped from the window"),
                Again = AgainFromWindow,
                Close = () => { _resultSeen = true; _window.SetVisible(false); },
                Changed = () => _nextRefresh = 0,
                Moved = corner => _windowPosition.Value = string.Format(CultureInfo.InvariantCulture, "{0:0}, {1:0}", corner.x, corner.y),
            }, _form, ParseCorner(_windowPosition.Value));
            // A language change rebuilds the Canvas without the window; fit it on the way.
            GUIManager.OnCustomGUIAvailable += _window.OnGuiRebuilt;

            // Patching comes last, so an exception earlier in Awake leaves the game unpatched.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// The order in Update matters. Esc is read before the run ticks, so a window that
        /// ShowChanges opens this frame isn't closed by an Esc pressed on the same frame.
        /// </summary>
        private void Update()
        {
            // Whether Esc closes the window: read before the run ticks, while the window
            // is up and blocking.
            var driving = _window.Visible && _window.Blocking;

            // Cleared before the run ticks, so only this frame's run drives the character.
            Body.Clear();
            // The run ticks before the world check below.
            TickRun();
            // This runs right after the tick, so a pause or finish from this frame's tick is
            // announced in the same frame.
            ShowChanges();
            // Settings read as settings only when they're safe to touch.
            _window.SetInteractive(Runner.State != RunState.Running);
            // Esc reached the window from the game understanding it as "open the menu";
            // now it's understood as closing the window, one frame later.
            if (_closeOnNextFrame)
            {
                _closeOnNextFrame = false;
                _window.SetVisible(false);
            }
            // Outside a world the window is hidden, and neither its key nor Esc is read.
            if (Senses.Player == null)
            {
                if (_window.Visible)
                    _window.SetVisible(false);
            }
            else if (WindowKeyDown())
            {
                if (!_window.Visible)
                    _form.Refresh(); // a skill registered while the window was closed shows up now
                _window.Toggle();
                _nextRefresh = 0;
            }
            else if (driving && ZInput.GetKeyDown(KeyCode.Escape))
            {
                // The key and Esc are else-branches, so a frame with both only toggles the window.
                _closeOnNextFrame = true;
            }
            // Unscaled time keeps the window refreshing while the game's time scale is zero.
            // Setting _nextRefresh to 0 forces a rebuild on the next frame.
            if (_window.Visible && Time.unscaledTime >= _nextRefresh)
            {
                // At 0.25 s the view is rebuilt at most four times a second, apart from forced
                // rebuilds.
                _nextRefresh = Time.unscaledTime + RefreshSeconds;
                _window.Show(BuildView());
            }
        }

        // ---------------------------------------------------------------- a run --

        /// <summary>
        /// A pending start or resume waits until no menu is open; a pending start comes
        /// first. Otherwise the run ticks.
        /// </summary>
        private void TickRun()
        {
            // While a menu is open, a queued start or resume waits and the current run keeps
            // ticking.
            if (Senses.OpenMenu() == null)
            {
                if (_pending != null)
                {
                    // The settings are re-read right before the start, so hand edits and reflexes
                    // registered since load count for this run.
                    ApplyInterruptionSettings();
                    Runner.Start(_pending);
                    _pending = null;
                    _message = null;
                    _resultSeen = false; // a fresh run is not a finished one before it ticks
                    // The frame that starts or resumes a run doesn't tick it; the first tick comes
                    // next frame. A pending start is handled before a pending resume.
                    return;
                }
                if (_resumePending)
                {
                    Runner.Resume();
                    _resumePending = false;
                    _message = null;
                    return;
                }
            }
            Runner.Tick();
        }

        /// <summary>
        /// Start a skill when the player is in a world and not busy (which would say why);
        /// while a menu is open the start waits for it to close.
        /// </summary>
        internal string StartWhenFree(Skill skill)
        {
            var player = Senses.Player;
            if (player == null)
                return "not in a world";
            var busy = Senses.Busy(player);
            if (busy != null)
                return "can't start: the character is " + busy;
            Markers.Hide(); // the run is the point from here
            _previewText = null;
            // A second start before the menu closes replaces the first, so only the last one runs.
            _pending = skill;
            var waiting = Senses.OpenMenu();
            return waiting != null
                ? $"{skill} starts when you close the {waiting}"
                : $"starting {skill}";
        }

        /// <summary>Resume a paused run once no menu is open; otherwise just describe the run.</summary>
        internal string ResumeWhenFree()
        {
            // Only a paused run is queued for resuming. Otherwise this just reports the state.
            if (Runner.State != RunState.Paused)
                return Commands.Describe(Runner);
            _resumePending = true;
            var waiting = Senses.OpenMenu();
            return waiting != null ? "resumes when you close the " + waiting : "resuming";
        }

        private void StartFromWindow()
        {
            var skill = _form.Create(out var error);
            if (skill == null)
            {
                _message = error;
                _nextRefresh = 0;
                return;
            }
            // The line is saved once the skill is built, even if the start below is refused, so
            // the window reopens on these values.
            _lastStart.Value = _form.Line;
            _message = StartWhenFree(skill);
            _nextRefresh = 0;
        }

        /// <summary>The picture of the current values: painted (where, and the plan's lines), or said why not.</summary>
        private void PreviewFromWindow()
        {
            _message = null;
            _previewText = null;
            // The preview button toggles. With markers up, it only hides them.
            if (Markers.Showing)
            {
                Markers.Hide();
            }
            else
            {
                var text = _form.Preview();
                // Preview returns either the plan's text or the reason there is none. Whether
                // markers are now showing tells which one it is.
                if (Markers.Showing) _previewText = text;
                else _message = text;
            }
            _nextRefresh = 0;
        }

        /// <summary>Starts the finished run's again line, when it has one.</summary>
        private void AgainFromWindow()
        {
            // The result is marked seen even without an again line, so the window falls back to
            // the form ("New task").
            _resultSeen = true;
            var line = Runner.Root?.AgainLine;
            if (line == null)
            {
                _nextRefresh = 0;
                return;
            }
            // The again line goes through the same parser as a typed console run.
            var skill = Registry.FromLine(line, out var error);
            _message = skill != null ? StartWhenFree(skill) : error;
            _nextRefresh = 0;
        }

        private Window.View BuildView()
        {
            var view = new Window.View();
            var root = Runner.Root;
            var info = root?.Info;
            switch (Runner.State)
            {
                case RunState.Running:
                    view.Look = Window.Look.Running;
                    view.Heading = (info?.Doing ?? root.ToString()) + "…";
                    Describe(view, root);
                    view.Footnote = "Any key pauses.";
                    break;
                case RunState.Paused:
                    view.Look = Window.Look.Paused;
                    view.Heading = "Paused";
                    Describe(view, root);
                    view.Footnote = Capitalized(Runner.PauseReason) + ". " + (info?.StopNote ?? "Resume carries on where it was.");
                    break;
                // A finished run shows its result until it is seen. After that, Finished falls
                // through to the form.
                case RunState.Finished when !_resultSeen:
                    view.Look = Window.Look.Finished;
                    var outcome = Runner.Outcome;
                    // The headline comes from the skill's own first. Failing that, it is "Done"
                    // when Ok, "Stopped" for a plain stop, or "Stopped: " followed by the detail,
                    // or by the code when there is no detail.
                    view.Heading = root.Headline ?? (outcome.Ok ? "Done" : outcome.Code == "stopped" ? "Stopped" : "Stopped: " + (outcome.Detail ?? outcome.Code));
                    Describe(view, root);
                    // The report becomes a row only when the skill gave no facts of its own.
                    if (view.Facts.Count == 0 && root.Report != null)
                        view.Facts.Add(Row("Result", root.Report));
                    view.AgainButton = root.AgainLine != null ? root.AgainLabel ?? "Again" : "New task";
                    // The footnote prefers this plugin's message (for example, from a refused
                    // Again), then the skill's advice, then its stop note after a plain stop.
                    view.Footnote = _message ?? root.Advice ?? (outcome.Code == "stopped" ? info?.StopNote : null);
                    break;
                default:
                    view.Look = Window.Look.Form;
                    view.Message = _message;
                    view.Previewing = Markers.Showing;
                    view.PreviewText = Markers.Showing ? _previewText : null;
                    // Settings are set where they are shown, so a config edited by hand
                    // is what's shown.
                    ApplyInterruptionSettings();
                    foreach (var reflex in Registry.Reflexes)
                    {
                        // The lambdas capture this reflex and its entry. SetOn writes both, so a
                        // change takes hold now and survives a restart.
                        // Every registered reflex has an entry here, because
                        // ApplyInterruptionSettings bound them all just above.
                        var entry = _interruptions[reflex.Id];
                        view.Settings.Add(new Window.Setting
                        {
                            Id = reflex.Id,
                            Section = "Interruptions",
                            Label = reflex.Description,
                            On = () => entry.Value,
                            SetOn = on => reflex.Enabled = entry.Value = on,
                        });
                    }
                    // This writes the config and the movement static together, as at load.
                    view.Settings.Add(new Window.Setting
                    {
                        Id = "jump",
                        Section = "Movement",
                        Label = "Jump when stuck on the way",
                        On = () => _jumpWhenStuck.Value,
                        SetOn = on => Skills.Basic.MoveTo.JumpWhenStuck = _jumpWhenStuck.Value = on,
                    });
                    break;
            }
            return view;
        }

        /// <summary>
        /// Config entries for the reflexes registered since the last pass — a mod that
        /// loaded after this one still gets settings — and the reflexes switched to what
        /// they say they are.
        /// </summary>
        private void ApplyInterruptionSettings()
        {
            foreach (var reflex in Registry.Reflexes)
            {
                // Each ID is bound once, defaulting to on, so a newly seen reflex may interrupt
                // until switched off. Two reflexes with the same ID share one entry.
                if (!_interruptions.TryGetValue(reflex.Id, out var entry))
                    _interruptions[reflex.Id] = entry = Config.Bind("Interruptions", reflex.Id, true, reflex.Description);
                // This is reapplied on every pass, so the config value overrides any change to
                // Enabled made elsewhere.
                reflex.Enabled = entry.Value;
            }
        }

        private void Describe(Window.View v, Skill root)
        {
            v.Subject = root.Subject;
            // The "Now" row shows only while a run is running or paused.
            if (Runner.State != RunState.Finished && Runner.Status != null)
                v.Facts.Add(Row("Now", Capitalized(Runner.Status)));
            v.Facts.AddRange(root.Facts);
        }

        /// <summary>
        /// Null and "" come back as they are; "paused from the console" becomes "Paused from the
        /// console".
        /// </summary>
        private static string Capitalized(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        private static KeyValuePair<string, string> Row(string label, string value) =>
            new KeyValuePair<string, string>(label, value);

        // ----------------------------------------------------- one finishing message --

        /// <summary>
        /// The run turning to Paused or Finished is announced here, once — so a run the
        /// plugin started (a window, the console, a skill calling another) gives you the
        /// same end message. The window is reopened only in a world with no menu open.
        /// </summary>
        private void ShowChanges()
        {
            // Only a change from the last shown state is announced. Each pause or finish is shown
            // once, and a later run's pause or finish is shown again.
            if (Runner.State == _shownState)
                return;
            _shownState = Runner.State;
            // Moves to Running or idle are recorded but not announced.
            if (Runner.State != RunState.Paused && Runner.State != RunState.Finished)
                return;

            // Without the HUD there is no centered message, but the window may still open.
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(
                    MessageHud.MessageType.Center,
                    Runner.State == RunState.Paused
                        ? "AutoVerk paused: " + Runner.PauseReason
                        : $"AutoVerk: {Runner.Outcome}",
                    0, null);
            }
            // After a pause or a finish the window is what gives the result back, with
            // the values that made it one click away.
            if (Senses.Player != null && Senses.OpenMenu() == null)
            {
                _form.Refresh();
                _window.SetInteractive(true);
                _window.SetVisible(true);
                _nextRefresh = 0;
            }
        }

        /// <summary>
        /// The key that opens the window, with its modifiers, read through the game's input.
        /// </summary>
        private bool WindowKeyDown()
        {
            var key = _windowKey.Value;
            // An unbound key (None) never opens the window. Every modifier must be held; extra
            // held keys don't matter.
            if (key.MainKey == KeyCode.None || !ZInput.GetKeyDown(key.MainKey))
                return false;
            foreach (var modifier in key.Modifiers)
                if (!ZInput.GetKey(modifier))
                    return false;
            return true;
        }

        private static Vector2 ParseCorner(string text)
        {
            var parts = (text ?? "").Split(',');
            // Anything but two invariant numbers falls back to the config's default corner. For
            // example, "12,5, -40" splits into three parts.
            if (parts.Length == 2 &&
                float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            {
                return new Vector2(x, y);
            }
            return new Vector2(-20, -100);
        }

        private void OnDestroy()
        {
            // Runner is null when Awake threw before creating it.
            Runner?.Stop("the mod was unloaded");
            Body.Clear(); // a disabled mod isn't driving anything
            Markers.Destroy();
            if (_window != null)
            {
                // This is unsubscribed before destroying the window, so a later Canvas rebuild
                // doesn't reach a destroyed window.
                GUIManager.OnCustomGUIAvailable -= _window.OnGuiRebuilt;
                _window.Destroy();
            }
            Commands.Unregister();
            _harmony?.UnpatchAll(Guid);
        }
    }
}
