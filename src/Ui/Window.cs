using System;
using System.Collections.Generic;
using System.Linq;
using AutoVerk.Engine;
using AutoVerk.Game;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace AutoVerk.Ui;

/// <summary>
/// The AutoVerk window, with a Woodpanel frame in the game's own window style. It has two looks in
/// one window. The Form picks a task, sets its options and offers Preview and Start. The Status
/// view is for watching progress.
///
/// The window lives on its own canvas beside the game's GUI. Both looks share one panel; switching
/// swaps the contents and resizes it. While it is up and interactive, the window takes the mouse
/// and keyboard (GUIManager.BlockInput).
///
/// While a task runs, the window shrinks to a small panel under the minimap and shows no buttons.
/// The spot the normal-size window was dragged to is kept for when it grows again.
/// </summary>
internal sealed class Window
{
    public enum Look
    {
        Form,        // the task picked, its options set, both actions on offer
        Running,
        Paused,
        Finished
    }

    private enum Tab
    {
        Tasks,
        Settings
    }

    public sealed class Actions
    {
        public Action Start;
        public Action Preview;
        public Action<Param> Press;     // a param row's own button
        public Action Resume;
        public Action Stop;
        public Action Again;            // plan another run after one that finished or stopped
        public Action Close;
        public Action Changed;          // something on the form changed: lay it out again
        public Action<Vector2> Moved;   // the window was dragged to a new spot: remember it
    }

    /// <summary>A switch on the Settings page, rebuilt like a form row.</summary>
    public sealed class Setting
    {
        public string Id;
        public string Section;          // headers the toggles into groups
        public string Label;
        public Func<bool> On;
        public Action<bool> SetOn;
    }

    public sealed class View
    {
        public Look Look;

        public string Heading;      // the skill's name on the Form, the verb while running
        public string Subject;
        public string Footnote;
        public string AgainButton;        // what the left button says when there is something else to do

        // The form: the options themselves live in the skill's Params, and the Summary off its info.
        public string Message;      // why the form will not start yet
        public bool Previewing;     // the last preview in the world is being shown
        public string PreviewText;  // the last preview's numbers

        public List<KeyValuePair<string, string>> Facts = new();  // Status
        public List<Setting> Settings = new();   // the tab's switches
    }

    // Widths are in the canvas's own units (CanvasSize), so the window looks the same whatever
    // the window and interface scaling.
    private const float Width = 500f;       // starting window size: every skill page fits
    private const float RunWidth = 400f;    // the compact look (while walking and building)
    private const float Pad = 20f;
    private const float TitleY = -30f;
    private const float Top = -62f;        // below the title
    private const float RowHeight = 34f;
    private const float ControlWidth = 200f;
    private const float LabelWidth = 95f;
    private const float ControlX = 120f;   // left of the controls in every row, label or not
    private const float HintX = 332f;      // left of the hints, at the end of the window
    private const float HintWidth = 150f;
    private const float FactLabelX = 40f;
    private const float FactValueX = 165f;
    private const float Row = 40f;
    private const float ButtonHeight = 40f;
    private const int SummarySize = 15;
    private static readonly Color Grey = new(0.8f, 0.78f, 0.74f);
    private static readonly Color Dim = new(0.68f, 0.65f, 0.6f);

    private readonly Actions _actions;
    private readonly SkillForm _form;
    private Vector2 _corner;     // the top left of the normal-size window: where it last was
    private Tab _tab;            // the Form's page

    // Show lays out one look; the task's controls are rebuilt only when the task or its params
    // change.
    private GameObject _canvas;
    private GameObject _panel;
    private Text _title;
    private Look _look;
    private bool _compact;                 // showing the corner panel
    private bool _blocking;
    private GameObject _formGroup;
    private GameObject[] _tabs;
    private GameObject _tasksGroup;
    private Choice _task;
    private RectTransform _taskRect;
    private Text _description;
    private RectTransform _formDivider;
    private GameObject _params;          // the selected task's controls, split into _sections
    private string _paramsKey;           // skill + revision the controls were built for
    private readonly List<Section> _sections = new(); // each has a header and its shown rows

    private RectTransform _summaryBox;   // the run's requirements, on a background and a border
    private Text _summary;
    private Text _warning;
    private Text _found;
    private Text _message;
    private GameObject _preview;
    private GameObject _start;

    // Settings
    private GameObject _settingsGroup;     // the Settings tab's switches and the note
    private readonly List<(Setting, Text, Toggle)> _settingRows = new();
    private string _settingsKey;           // the switches' ids: rebuild when they change
    private Text _settingsNote;
    private GameObject _statusGroup;       // heading, subject, divider, facts
    private Text _heading;
    private Text _subject;
    private RectTransform _statusDivider;

    private GameObject _factsGroup;          // rows under the subject, added as more are needed
    private readonly List<(Text, Text)> _facts = new();

    private GameObject _left;      // Again + Close / Resume + Stop, same as the Form's buttons
    private GameObject _right;
    private Text _footnote;
    private bool _interactive = true;   // false while input should pass through

    public Window(Actions actions, SkillForm form, Vector2 corner)
    {
        _actions = actions;
        _form = form;
        _corner = corner;
    }

    public bool Visible => _panel != null && _panel.activeSelf;
    public bool Blocking => _blocking;

    /// <summary>
    /// The game's GUI has been rebuilt: the window's canvas went with it.
    /// </summary>
    public void OnGuiRebuilt()
    {
        // The canvas is already gone with the GUI, so nothing is destroyed here. Create makes a
        // new one on the next show.
        _canvas = null;
        _panel = null;
        // Releases the input block, which would otherwise stay on with no window to lift it.
        Block(false);
    }

    /// <summary>Show or hide it.</summary>
    public void Toggle() => SetVisible(!Visible);

    /// <summary>
    /// Show or hide it explicitly. Hiding it remembers where it was dragged to; input is blocked
    /// while it is shown and interactive.
    /// </summary>
    public void SetVisible(bool visible)
    {
        if (visible && _panel == null)
            Create();
        // Create gives up when GUIManager or its front canvas is missing; the window then stays
        // hidden.
        if (_panel == null)
            return;
        // The spot is saved only when a shown window is hidden, not on repeated hides.
        if (!visible && _panel.activeSelf)
            RememberCorner();

        _panel.SetActive(visible);
        Block(visible && _interactive);
    }

    /// <summary>
    /// Let the window take the mouse and keyboard, or let them pass through.
    /// </summary>
    public void SetInteractive(bool interactive)
    {
        _interactive = interactive;
        // Blocking follows the flag only while the window is up; SetVisible applies it on the next
        // show.
        Block(Visible && interactive);
    }

    /// <summary>
    /// Lay out a look and fit the window to it.
    /// </summary>
    public void Show(View v)
    {
        // A hidden window keeps its last layout; the next Show after it is shown lays it out
        // again.
        if (!Visible)
            return;
        _look = v.Look;

        bool form = v.Look == Look.Form;
        _formGroup.SetActive(form);
        _statusGroup.SetActive(!form);

        // Paused and Finished keep the full width and the buttons; only Running goes to the
        // corner.
        float width = v.Look == Look.Running ? RunWidth : Width;   // only the corner panel is narrower
        float height = form ? LayOutForm(v) : LayOutStatus(v, width);
        Resize(new Vector2(width, height), compact: v.Look == Look.Running);
    }

    /// <summary>
    /// Drop the window's GUI.
    /// </summary>
    public void Destroy()
    {
        // Input is released before the panel goes, so nothing is left blocked.
        Block(false);
        if (_canvas != null)
            UnityEngine.Object.Destroy(_canvas);
        _canvas = null;
        _panel = null;
    }

    // ---- the layouts ------------------------------------------------------------------------

    private float LayOutForm(View v)
    {
        // The two tabs, then that tab's stack or the Settings tab. The placing runs top-down
        // and returns how tall the window wants to be.
        const float contentWidth = 460f;
        float y = Top;

        float half = (contentWidth - 12f) / 2f;
        for (int i = 0; i < _tabs.Length; i++)
        {
            // Two tabs of (460 - 12) / 2 = 224 each, 12 apart: the second starts at 20 + 236 =
            // 256.
            Put(_tabs[i], Pad + i * (half + 12f), y, half, RowHeight);
            // Tab indexes follow tabNames in Create: 0 Tasks, 1 Settings.
            Style(_tabs[i], (int)_tab == i);
        }

        y -= 48f;
        _tasksGroup.SetActive(_tab == Tab.Tasks);   // only one tab's page is shown
        _settingsGroup.SetActive(_tab == Tab.Settings);
        _start.SetActive(_tab == Tab.Tasks);
        // Shown while a preview is up even when the skill cannot preview, so it can be hidden
        // again.
        _preview.SetActive(_tab == Tab.Tasks && (_form.CanPreview || v.Previewing));

        if (_tab == Tab.Settings)
            return LayOutSettings(v, y);

        var info = _form.Skill;
        var items = _form.Skills;
        _task.Set(items.Select(s => s.Title).ToList(), _form.Selected, "no tasks");
        Put(_taskRect, Pad, y, contentWidth, 36f);
        y -= 46f;

        _description.text = info?.Description ?? "";
        y -= PutText(_description, Pad, y, contentWidth) + 12f;
        Put(_formDivider, Pad, y, contentWidth, 2f);
        y -= 16f;

        // The task's own controls, rebuilt when the skill or its params change.
        ShowParams(info);

        var values = _form.Values;

        // Each section's shown rows, with its heading above them when any is shown.
        foreach (var s in _sections)
        {
            // A row whose Shown throws stays shown; a null Shown means always shown.
            var shown = s.Rows.Where(r => Safe(() => r.P.Shown?.Invoke(values) ?? true, true)).ToList();
            bool any = s.Header != null && shown.Count > 0;
            if (s.Header != null)
                s.Header.gameObject.SetActive(any);
            if (any)
            {
                Put(s.Header, Pad, y, contentWidth, 22f);
                y -= 28f;
            }

            foreach (var row in s.Rows)
            {
                bool shownRow = shown.Contains(row);
                row.Label.gameObject.SetActive(shownRow);
                row.Control.gameObject.SetActive(shownRow);
                row.Hint.gameObject.SetActive(shownRow);
                if (row.Caption != null)
                    row.Caption.gameObject.SetActive(shownRow);
                // Hidden rows take their button with them; for shown rows canPress decides below.
                if (row.Button != null && !shownRow)
                    row.Button.SetActive(false);

                var note = shownRow ? Safe(() => row.P.Note?.Invoke(values), null) : null;
                row.Note.gameObject.SetActive(!string.IsNullOrEmpty(note));
                if (!shownRow)
                    continue;

                Put(row.Label, Pad, y, LabelWidth, RowHeight);
                if (row.Caption != null)
                {
                    // A switch first, then its description; the row's own hint is for buttons.
                    Put(row.Control, ControlX, y - 3f, 28f, 28f);
                    Put(row.Caption, 156f, y, 170f, RowHeight);
                }
                else
                    Put(row.Control, ControlX, y, ControlWidth, RowHeight);

                // A button's row: the button in place of the hint, named by what is there now.
                var button = row.P.Button;
                // A button whose Shown throws is hidden, and the hint takes its place.
                bool canPress = button != null && Safe(() => button.Shown?.Invoke(values) ?? true, false);
                if (row.Button != null)
                    row.Button.SetActive(canPress);
                row.Hint.gameObject.SetActive(!canPress);

                if (canPress)
                {
                    string now = _form.Value(row.P);
                    // The confirmation belongs to the value it was pressed for; changing the value
                    // disarms it.
                    if (row.ArmedFor != now)
                        row.ArmedFor = null;
                    SetText(row.Button, row.ArmedFor != null
                        ? "Really " + button.Label.ToLowerInvariant() + "?"
                        : button.Label);
                    Style(row.Button, row.ArmedFor != null);
                    Put(row.Button, HintX, y, HintWidth, RowHeight);
                }
                else
                {
                    // Without a Hint, a typed row shows its description here. A switch shows
                    // nothing, its caption already holds the description.
                    row.Hint.text = Safe(() => row.P.Hint != null
                        ? row.P.Hint(values)
                        : row.Caption == null ? row.P.Description : null, "") ?? "";
                    Put(row.Hint, HintX, y, HintWidth, RowHeight);
                }

                y -= Row;

                if (!string.IsNullOrEmpty(note))
                {
                    row.Note.text = note;
                    // The note is tucked 4 units up, under its row.
                    y -= PutText(row.Note, Pad, y + 4f, contentWidth) + 2f;
                }
            }
            y -= 4f;
        }

        var summary = info?.Summary != null
            ? Safe(() => info.Summary(values), null)
            : null;

        // The run's summary, its warning and the last preview's numbers, in a box.
        var lines = new (Text Text, string Value)[]
        {
            (_summary, summary?.Text),
            (_warning, summary?.Warning),
            (_found, v.PreviewText),
        };
        var anyLine = lines.Any(l => !string.IsNullOrEmpty(l.Value));
        _summaryBox.gameObject.SetActive(anyLine);
        if (anyLine)
        {
            y -= 8f;
            const float inset = 10f;
            // Lines are placed inside the box from 8 below its top. With one line 21 tall, lineY
            // ends at -8 - 21 - 2 = -31, and the box is 37 tall.
            float lineY = -8f;
            foreach (var (text, value) in lines)
            {
                text.gameObject.SetActive(!string.IsNullOrEmpty(value));
                if (string.IsNullOrEmpty(value))
                    continue;
                text.text = value;
                lineY -= PutText(text, inset, lineY, contentWidth - 2 * inset) + 2f;
            }
            float boxHeight = -lineY + 6f;
            Put(_summaryBox, Pad, y, contentWidth, boxHeight);
            y -= boxHeight + 12f;
        }

        _message.gameObject.SetActive(!string.IsNullOrEmpty(v.Message));
        if (!string.IsNullOrEmpty(v.Message))
        {
            _message.text = v.Message;
            y -= PutText(_message, Pad, y, contentWidth) + 10f;
        }

        float buttonWidth = (contentWidth - 12f) / 2f;
        // A hidden button's label can't be found: a skill without a preview leaves it as it is.
        if (_preview.activeSelf)
            SetText(_preview, v.Previewing ? "Hide" : info?.PreviewText ?? "Preview");
        SetText(_start, info?.StartText ?? "Start");
        Style(_start, true);
        Put(_preview, Pad, y, buttonWidth, ButtonHeight);
        Put(_start, Pad + buttonWidth + 12f, y, buttonWidth, ButtonHeight);

        // y is the buttons' top: add their height and the bottom padding. A y of -300 gives a
        // window 360 tall.
        return -(y - ButtonHeight - Pad);
    }

    /// <summary>
    /// Rebuild the selected task's controls when its skill or its params' revision change.
    /// A new section starts where a param's section differs from the one before.
    /// </summary>
    private void ShowParams(SkillInfo info)
    {
        // With no skill the key is just the revision, so the controls are dropped once and an
        // empty group is left.
        string key = $"{info?.Id}#{_form.Revision}";
        if (key == _paramsKey)
            return;
        _paramsKey = key;

        // Every control of the old skill goes with the group.
        if (_params != null)
            UnityEngine.Object.Destroy(_params);
        _params = Group(_tasksGroup.transform, "Params");
        _sections.Clear();
        if (info == null)
            return;

        var gui = GUIManager.Instance;
        var parent = _params.transform;
        foreach (var p in info.Params)
        {
            // Into the shared section or a new one (rows of a section are grouped already).
            var section = _sections.LastOrDefault();
            // A section changes whenever a param's section differs from the one before, so params
            // of one section that are not side by side get a header each.
            if (section == null || section.Rows.Count > 0 && section.Rows[0].P.Section != p.Section)
            {
                section = new Section();
                if (p.Section != null)
                    section.Header = Label(parent, Spaced(p.Section), 13, gui.ValheimOrange);
                _sections.Add(section);
            }

            var row = new ParamRow { P = p, Label = Label(parent, p.Label ?? p.Name, 16, Color.white) };

            if (p.Kind == ParamKind.Bool)
            {
                // Switches are stored as "yes" and "no".
                var toggle = Check(parent, on => _form.Set(p, on ? "yes" : "no"));
                // Set without notify, so building the row writes nothing back to the form.
                toggle.SetIsOnWithoutNotify(_form.Value(p) == "yes");
                row.Control = toggle.transform as RectTransform;
                row.Caption = Label(parent, p.Description, SummarySize, Color.white);
            }
            else if (p.Kind == ParamKind.Choice)
                row.Control = Dropdown(parent, p, p.Options.ToList());
            else if (p.Suggestions != null)
                row.Control = Dropdown(parent, p, Suggested(p));
            else
            {
                // A typed value: numbers for number params, any text otherwise.
                var content = p.Kind == ParamKind.Number
                    ? InputField.ContentType.DecimalNumber
                    : InputField.ContentType.Standard;
                row.Control = Input(parent, _form.Value(p), content, v => _form.Set(p, v)).transform as RectTransform;
            }

            row.Hint = Label(parent, "", 13, Grey);
            // Hints may run below their row rather than be cut off.
            row.Hint.verticalOverflow = VerticalWrapMode.Overflow;   // the hint column is narrower than it wants to be

            if (p.Button != null)
            {
                row.Button = Button(parent, p.Button.Label, () =>
                {
                    string value = _form.Value(p);
                    // A confirming button needs two presses for the same value: the first arms it,
                    // the second fires Press and disarms it. Others fire at once.
                    if (p.Button.Confirm && row.ArmedFor != value)
                        row.ArmedFor = value;   // the first press switches it to Really?
                    else
                    {
                        row.ArmedFor = null;
                        _actions.Press?.Invoke(p);
                    }
                    // Relayout so the label turns to "Really …?" or back.
                    _actions.Changed?.Invoke();
                });
                row.Button.GetComponentInChildren<Text>().fontSize = 15;
            }

            row.Note = Label(parent, "", 14, Grey);
            row.Note.alignment = TextAnchor.UpperLeft;
            section.Rows.Add(row);
        }
    }

    /// <summary>What a text parameter's picker offers: the empty entry (when it has one) first, then the suggestions.</summary>
    private static List<string> Suggested(Param p)
    {
        var list = new List<string>();
        // The empty entry comes only from EmptyText; empty suggestions are dropped so it cannot
        // appear twice.
        if (p.EmptyText != null)
            list.Add("");
        try
        {
            list.AddRange(p.Suggestions().Where(s => !string.IsNullOrEmpty(s)));
        }
        catch (Exception e)
        {
            // A failing suggestion source still leaves a picker, holding at least the empty entry
            // when there is one.
            Plugin.Log.LogWarning($"suggestions for {p.Name}: {e.Message}");
        }
        return list;
    }

    /// <summary>What an entry's value is called (its display names or the typed id, with empty's own text).</summary>
    private static string Display(Param p, string value)
    {
        // Checked first, so value[0] below never runs on an empty value.
        if (value == "")
            return p.EmptyText ?? "";
        if (p.Names != null)
            return Safe(() => p.Names(value), value);
        if (p.Kind == ParamKind.Item)
            return Senses.ItemName(value);
        // A choice is shown with its first letter raised: "walk" becomes "Walk".
        if (p.Kind == ParamKind.Choice)
            return char.ToUpperInvariant(value[0]) + value.Substring(1);
        return value;
    }

    /// <summary>
    /// A drop-down over values, shared by choice params and suggestion lists.
    /// </summary>
    private RectTransform Dropdown(Transform parent, Param p, List<string> values)
    {
        string value = _form.Value(p);
        // A param with no empty entry must hold a value, so it takes the first one and writes it
        // back.
        if (value == "" && p.EmptyText == null && values.Count > 0)
        {
            value = values[0];
            _form.Set(p, value);   // a record needs a value
        }
        // A value not among the offers, such as a typed id, is added so it stays shown and
        // selected.
        if (value != "" && !values.Contains(value))
            values.Add(value);     // shown, and saved as typed

        var dropdown = Drop(parent, SummarySize);
        // The index maps into values, including any value added above.
        var list = new Choice(dropdown, i => _form.Set(p, values[i]));
        // IndexOf gives -1 for a value that is not offered; Choice.Set then selects the first
        // entry.
        list.Set(values.Select(v => Display(p, v)).ToList(), values.IndexOf(value), "none found");
        return dropdown.transform as RectTransform;
    }

    /// <summary>The Settings tab: the switches from the settings source, and a note.</summary>
    private float LayOutSettings(View v, float y)
    {
        string key = string.Join(",", v.Settings.Select(s => s.Id));
        // The switches are rebuilt only when their ids change; their on state is read on every
        // layout.
        if (key != _settingsKey)
        {
            // Rebuild, keeping the note at the end.
            _settingsKey = key;
            // Destroy takes effect at the end of the frame, so the children can be looped over
            // while being removed.
            foreach (Transform child in _settingsGroup.transform)
                if (child != _settingsNote.transform)
                    UnityEngine.Object.Destroy(child.gameObject);
            _settingRows.Clear();
            foreach (var setting in v.Settings)
            {
                if (setting.Section != null
                    && setting.Section != _settingRows.LastOrDefault().Item1?.Section)
                    _settingRows.Add((null, Label(_settingsGroup.transform, Spaced(setting.Section), 13,
                        GUIManager.Instance.ValheimOrange), null));
                var text = Label(_settingsGroup.transform, setting.Label, SummarySize, Color.white);
                var toggle = Check(_settingsGroup.transform, on => setting.SetOn(on));
                _settingRows.Add((setting, text, toggle));
            }
        }

        float width = 460f;
        foreach (var (setting, text, toggle) in _settingRows)
        {
            if (setting == null)
            {   // a section's header
                Put(text, Pad, y, width, 22f);
                y -= 28f;
                continue;
            }
            Put(text, Pad, y, width - 40f, RowHeight);
            // The switch sits at the right edge: 20 + 460 - 28 = 452.
            Put(toggle, Pad + width - 28f, y - 3f, 28f, 28f);
            // Synced without notify, so following the source never calls SetOn back.
            if (toggle.isOn != setting.On())
                toggle.SetIsOnWithoutNotify(setting.On());
            y -= Row;
        }

        y -= 6f;
        y -= PutText(_settingsNote, Pad, y, width);

        // The bottom padding under the note.
        return -(y - Pad);
    }

    /// <summary>Spaces a section's name out like a heading: W A L K I N G.</summary>
    private static string Spaced(string section)
        => string.Join(" ", section.ToUpperInvariant().ToCharArray());

    /// <summary>Run a reader, keeping its fallback when it throws (the form's callbacks run on every layout).</summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        try
        {
            return read();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"window: {e.Message}");
            return fallback;
        }
    }

    private float LayOutStatus(View v, float width)
    {
        var gui = GUIManager.Instance;
        float contentWidth = width - 2 * Pad;
        float y = Top;

        // What the run is doing, what it is doing it with, and what has been done.
        _heading.text = v.Heading ?? "";
        _heading.color = v.Look == Look.Running
            ? Color.white     // plain while running: the verb itself is the heading
            : gui.ValheimOrange;
        y -= PutText(_heading, Pad, y, contentWidth) + 2f;

        _subject.gameObject.SetActive(!string.IsNullOrEmpty(v.Subject));
        if (!string.IsNullOrEmpty(v.Subject))
        {
            _subject.text = v.Subject;
            y -= PutText(_subject, Pad, y, contentWidth);
        }

        y -= 10f;
        Put(_statusDivider, Pad, y, contentWidth, 2f);
        y -= 14f;

        // Two columns: the label and its value. Rows are added when there are more facts than rows.
        while (_facts.Count < v.Facts.Count)
            _facts.Add((Label(_factsGroup.transform, "", SummarySize, Color.white),
                Label(_factsGroup.transform, "", SummarySize, Color.white)));
        for (int i = 0; i < _facts.Count; i++)
        {
            var (label, value) = _facts[i];
            bool has = i < v.Facts.Count;
            label.gameObject.SetActive(has);
            value.gameObject.SetActive(has);
            if (!has)
                continue;
            label.text = v.Facts[i].Key;
            value.text = v.Facts[i].Value;
            // The label column is 165 - 40 - 8 = 117 wide, leaving a gap before the values.
            Put(label, FactLabelX, y, FactValueX - FactLabelX - 4f - 4f, 26f);
            // Values take the rest: 315 wide at 500, 215 in the 400-wide corner panel.
            float valueWidth = width - FactValueX - Pad;
            // A row is at least 26 tall; longer values wrap and make it taller.
            float rowHeight = Mathf.Max(26f, PutText(value, FactValueX, y - 3f, valueWidth) + 6f);
            y -= rowHeight;
        }

        float buttonWidth = (contentWidth - 12f) / 2f;

        // The compact panel shows no buttons.
        bool wide = v.Look != Look.Running;
        _left.SetActive(wide);
        _right.SetActive(wide);
        if (wide)
        {
            y -= 16f;   // the breathing room above the Resume / Stop row
            // The words must match OnLeft and OnRight, which choose by the same _look.
            SetText(_left, v.Look == Look.Paused ? "Resume" : v.AgainButton ?? "New task");
            SetText(_right, v.Look == Look.Paused ? "Stop" : "Close");
            Style(_left, true);
            Put(_left, Pad, y, buttonWidth, ButtonHeight);
            Put(_right, Pad + buttonWidth + 12f, y, buttonWidth, ButtonHeight);
            y -= ButtonHeight;
        }

        _footnote.gameObject.SetActive(!string.IsNullOrEmpty(v.Footnote));
        if (!string.IsNullOrEmpty(v.Footnote))
        {
            y -= 10f;
            _footnote.text = v.Footnote;
            y -= PutText(_footnote, Pad, y, contentWidth);
        }

        // Bottom padding of 16 under the last thing shown.
        return -(y - Pad + 4f);
    }

    private void OnLeft()
    {
        // _look is the one set by the last Show, so a press follows what the buttons said.
        if (_look == Look.Paused)
            _actions.Resume?.Invoke();
        else
            _actions.Again?.Invoke();
    }

    private void OnRight()
    {
        if (_look == Look.Paused)
            _actions.Stop?.Invoke();
        else
            _actions.Close?.Invoke();
    }

    // ---- construction -----------------------------------------------------------------------

    private void Create()
    {
        var gui = GUIManager.Instance;
        if (gui == null)
            return;
        if (Canvas() is not Transform canvas)
            return;

        // Never placed off the screen.
        var size = CanvasSize();
        // Keeps the window on the canvas. The corner is measured from the canvas's top right, so x
        // runs from 0 to -(canvas width - 500): on a 1920-wide canvas that is -1420 to 0, with the
        // whole width in view. y runs from 0 to -(canvas height - 60), so at least 60 units of the
        // top stay in view.
        _corner.x = Mathf.Clamp(_corner.x, -Math.Max(Width, size.x) + Width, 0f);
        _corner.y = Mathf.Clamp(_corner.y, -Math.Max(RunWidth, size.y) + 60f, 0f);

        _panel = gui.CreateWoodpanel(
            canvas,
            new Vector2(1f, 1f), new Vector2(1f, 1f),
            _corner - new Vector2(Width, RunWidth) / 2f,
            Width, RunWidth, draggable: true);
        _panel.name = "AutoVerkWindow";
        // A new panel starts at the normal spot, not the corner one.
        _compact = false;

        // The layout's memo dies with the panel.
        _paramsKey = null;
        _settingsKey = null;
        _settingRows.Clear();
        _sections.Clear();
        _facts.Clear();

        _title = Label(_panel.transform, "AutoVerk", 30, gui.ValheimOrange);
        _title.alignment = TextAnchor.MiddleCenter;

        // The Form: the task and its options, Preview and Start.
        _formGroup = Group(_panel.transform, "Form");
        var form = _formGroup.transform;

        var tabNames = new[] { "Tasks", "Settings" };
        _tabs = new GameObject[tabNames.Length];
        for (int i = 0; i < tabNames.Length; i++)
        {
            var tab = (Tab)i;
            _tabs[i] = Button(form, tabNames[i], () =>
            {
                _tab = tab;
                _actions.Changed?.Invoke();
            });
        }

        _tasksGroup = Group(form, "Tasks");
        var tasks = _tasksGroup.transform;
        var taskList = Drop(tasks, 17);
        _taskRect = taskList.transform as RectTransform;
        _task = new Choice(taskList, i => { _form.Select(i); _actions.Changed?.Invoke(); });
        _description = Label(tasks, "", 14, Grey);
        _description.alignment = TextAnchor.UpperLeft;
        _formDivider = Divider(tasks);

        _summaryBox = Box(tasks);   // the run's requirements and the current count in the world
        _summary = Label(_summaryBox, "", SummarySize, Color.white);
        _summary.alignment = TextAnchor.MiddleCenter;
        _warning = Label(_summaryBox, "", SummarySize, gui.ValheimOrange);
        _warning.alignment = TextAnchor.MiddleCenter;
        _found = Label(_summaryBox, "", SummarySize, Grey);
        _found.alignment = TextAnchor.MiddleCenter;
        _message = Label(tasks, "", 14, gui.ValheimOrange);
        _message.alignment = TextAnchor.UpperLeft;

        _preview = Button(form, "Preview", () => _actions.Preview?.Invoke());
        _start = Button(form, "Start", () => _actions.Start?.Invoke());

        // The Settings tab.
        _settingsGroup = Group(form, "Settings");
        _settingsNote = Label(_settingsGroup.transform,
            "Interruptions step in during any run when something happens, then the run carries on. " +
            "Without jumping, a walk that gets stuck gives up at once.", 14, Grey);
        _settingsNote.alignment = TextAnchor.UpperLeft;

        // The Status view: heading, subject, facts and the two buttons.
        _statusGroup = Group(_panel.transform, "Status");
        var status = _statusGroup.transform;
        _heading = Label(status, "", 20, Color.white);
        _heading.alignment = TextAnchor.UpperCenter;
        _subject = Label(status, "", 14, Grey);
        _subject.alignment = TextAnchor.UpperCenter;
        _statusDivider = Divider(status);
        _factsGroup = Group(status, "Facts");

        _left = Button(status, "Resume", OnLeft);
        _right = Button(status, "Stop", OnRight);
        _footnote = Label(status, "", 13, Dim);
        _footnote.alignment = TextAnchor.UpperCenter;

        // Create leaves the panel hidden; SetVisible shows it.
        _panel.SetActive(false);
    }

    /// <summary>
    /// Fit the window to its contents: the title stays at the top, and the contents keep the top
    /// right corner.
    /// </summary>
    private void Resize(Vector2 size, bool compact)
    {
        var rt = _panel.transform as RectTransform;
        // Save the spot the normal window was dragged to before it is resized or moves under the
        // minimap. RememberCorner does nothing while compact, so the minimap spot never becomes
        // _corner.
        RememberCorner();
        // The corner is the panel's top right, relative to the canvas's top right. Fitting a size
        // puts the centre at corner - size / 2.
        var anchor = compact ? RunCorner() : _corner;   // the small panel's own place, under the minimap

        // Same look and size: the compact panel is only put back when its centre has moved a unit
        // or more from where the corner puts it.
        if (compact == _compact && rt.sizeDelta == size)
        {
            // The look has not changed: leave the window where it is unless it is out of place.
            if ((rt.anchoredPosition + size / 2f - anchor).sqrMagnitude < 1f)
                return;
        }

        _compact = compact;
        rt.sizeDelta = size;
        rt.anchoredPosition = anchor - size / 2f;

        // A centred title on the real width.
        Put(_title, Pad, -12f, size.x - 2 * Pad, 36f);
    }

    /// <summary>Keep the spot a dragged window ended up in, for the next open.</summary>
    private void RememberCorner()
    {
        // The compact panel's place is computed, not chosen, so it is never remembered.
        if (_compact)
            return;
        var rt = _panel.transform as RectTransform;
        var corner = rt.anchoredPosition + rt.sizeDelta / 2f;
        // Under a unit of movement is not a move: Moved is not raised for it.
        if ((corner - _corner).sqrMagnitude < 1f)
            return;
        _corner = corner;
        _actions.Moved?.Invoke(corner);
    }

    /// <summary>
    /// The small panel's corner: just under the minimap, level with its right edge. Without the
    /// minimap, near the screen's top right corner.
    /// </summary>
    private static Vector2 RunCorner()
    {
        var map = Minimap.instance != null ? Minimap.instance.m_smallRoot : null;
        if (map == null || !map.activeInHierarchy)
            return new Vector2(-20f, -60f);

        var corners = new Vector3[4];
        (map.transform as RectTransform).GetWorldCorners(corners);
        // World corners of an overlay canvas are screen pixels. This scale turns them into canvas
        // units, e.g. 2560 pixels over a 1920-unit canvas gives 1.333.
        float scale = Screen.width / CanvasSize().x;
        // corners[0] is the bottom left and corners[2] the top right. Subtracting the screen size
        // makes both offsets from the screen's top right, matching _corner. A minimap whose right
        // edge is at pixel 2530 gives x = -30 / 1.333 = -22.5.
        return new Vector2(
            (corners[2].x - Screen.width) / scale,          // the right edge
            (corners[0].y - Screen.height) / scale - 8f);   // just under the bottom edge
    }

    /// <summary>
    /// The window's own canvas, beside GUIManager's front canvas (under the same parent) and drawn
    /// above it. Its units are those of CanvasSize, below.
    /// </summary>
    private Transform Canvas()
    {
        if (_canvas != null)
            return _canvas.transform;

        var front = GUIManager.CustomGUIFront;
        if (front == null)
            return null;

        _canvas = new GameObject("AutoVerkCanvas", typeof(RectTransform), typeof(Canvas),
            typeof(CanvasScaler), typeof(GraphicRaycaster));
        var rt = (RectTransform)_canvas.transform;
        // Parented beside the front canvas, so it is destroyed along with the game's GUI;
        // OnGuiRebuilt then only drops the references.
        rt.SetParent(front.transform.parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;

        var cv = _canvas.GetComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        // overrideSorting is needed for sortingOrder to apply on this canvas.
        cv.overrideSorting = true;
        cv.sortingOrder = 2001;   // above the stock huds and windows

        _canvas.GetComponent<CanvasScaler>().referencePixelsPerUnit = 50f;   // the game canvas's value
        _canvas.AddComponent<GuiScaler>();
        return _canvas.transform;
    }

    /// <summary>
    /// The window's canvas, in its own units: the screen divided by the GUI scale (the screen's
    /// size against 1920x1080 times the game's GUI scale setting).
    /// </summary>
    private static Vector2 CanvasSize()
    {
        // The smaller of the two ratios decides, so the whole canvas fits both ways. 2560x1440 at
        // GUI scale 1 gives 1.333 and a 1920x1080 canvas; 1920x1080 at scale 1.2 gives 1600x900.
        float scale = Mathf.Min(
            Screen.width / 1920f,
            Screen.height / 1080f) * PlatformPrefs.GetFloat("GuiScale", GuiScaler.PlatformDefaultScaling);
        // The 0.1 floor keeps a zero or negative scale setting from dividing by zero or flipping
        // the size.
        return new Vector2(Screen.width, Screen.height) / Math.Max(0.1f, scale);
    }

    private void Block(bool state)
    {
        // BlockInput is called only when the state actually changes, never twice in a row with the
        // same value.
        if (_blocking == state)
            return;
        _blocking = state;
        GUIManager.BlockInput(state);
    }

    private static GameObject Group(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return go;
    }

    // ---- building blocks --------------------------------------------------------------------

    /// <summary>Place a control by its top left corner, measured from the parent's top left.</summary>
    private static void Put(Component c, float x, float top, float width, float height)
    {
        // Anchored at the parent's top left with a centre pivot, so the position is the centre: x
        // 20, top -62, 224 by 34 becomes (132, -79).
        var rt = (RectTransform)c.transform;
        var corner = new Vector2(0f, 1f);
        rt.anchorMax = corner;
        rt.anchorMin = corner;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = new Vector2(x + width / 2f, top - height / 2f);
        rt.sizeDelta = new Vector2(width, height);
    }

    private static void Put(GameObject go, float x, float top, float width, float height)
        => Put(go.transform, x, top, width, height);

    /// <summary>Place a text at the given width, as tall as it needs; returns that height.</summary>
    private static float PutText(Text t, float x, float top, float width)
    {
        var rt = t.rectTransform;
        // The width goes in first so preferredHeight wraps to it.
        rt.sizeDelta = new Vector2(width, rt.sizeDelta.y);
        // At least the font size plus 6: a 14-point label is never under 20 tall.
        float height = Mathf.Max(t.fontSize + 6f, t.preferredHeight + 2f);
        Put(t, x, top, width, height);
        return height;
    }

    private static Text Label(Transform parent, string text, int size, Color color)
    {
        var gui = GUIManager.Instance;
        var label = gui.CreateText(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
            gui.AveriaSerifBold, size, color, true, new Color(0f, 0f, 0f, 0.6f), 100f, Pad, false)
            .GetComponent<Text>();
        label.alignment = TextAnchor.MiddleLeft;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Overflow;
        label.supportRichText = true;
        return label;
    }

    private static Dropdown Drop(Transform parent, int fontSize = 15)
        => GUIManager.Instance.CreateDropDown(parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
            fontSize, ControlWidth, RowHeight).GetComponent<Dropdown>();

    private static Toggle Check(Transform parent, Action<bool> changed)
    {
        var go = GUIManager.Instance.CreateToggle(parent, 28f, 28f);
        // The toggle's own texts are emptied.
        foreach (var text in go.GetComponentsInChildren<Text>(true))
            text.text = "";   // the rows bring their own labels
        var toggle = go.GetComponent<Toggle>();
        toggle.onValueChanged.AddListener(on => changed(on));
        return toggle;
    }

    private static InputField Input(Transform parent, string value, InputField.ContentType content, Action<string> changed)
    {
        var field = GUIManager.Instance.CreateInputField(parent, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero,
            content, "", 16, ControlWidth, RowHeight).GetComponent<InputField>();
        field.text = value;
        field.onValueChanged.AddListener(v => changed(v));
        return field;
    }

    private static GameObject Button(Transform parent, string text, Action onClick)
    {
        var go = GUIManager.Instance.CreateButton(text, parent, new Vector2(0f, 1f), new Vector2(0f, 1f),
            Vector2.zero, 100f, 40f);
        go.GetComponent<Button>().onClick.AddListener(() => onClick?.Invoke());
        var label = go.GetComponentInChildren<Text>();
        label.font = GUIManager.Instance.AveriaSerifBold;
        label.fontSize = 18;
        return go;
    }

    private static void SetText(GameObject button, string text)
    {
        var label = button.GetComponentInChildren<Text>();
        if (label.text != text)
            label.text = text;
    }

    /// <summary>Mark a button (the selected tab, the main action) with orange text and an outline.</summary>
    private static void Style(GameObject button, bool marked)
    {
        var orange = GUIManager.Instance.ValheimOrange;
        button.GetComponentInChildren<Text>().color = marked ? orange : Color.white;
        var outline = button.GetComponent<Outline>() ?? button.AddComponent<Outline>();
        outline.effectColor = orange;
        outline.effectDistance = new Vector2(2f, -2f);
        outline.enabled = marked;
    }

    private static RectTransform Divider(Transform parent)
    {
        var go = new GameObject("Divider", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
        return (RectTransform)go.transform;
    }

    private static RectTransform Box(Transform parent)
    {
        var go = new GameObject("Box", typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = new Color(0.08f, 0.06f, 0.05f, 0.8f);
        go.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.5f);
        return (RectTransform)go.transform;
    }

    /// <summary>One param's controls on the form.</summary>
    private sealed class ParamRow
    {
        public Param P;
        public Text Label;
        public RectTransform Control;
        public Text Caption;            // a switch's description
        public Text Hint;
        public Text Note;
        public GameObject Button;
        public string ArmedFor;         // the value a confirming button was pressed once for
    }

    private sealed class Section
    {
        public Text Header;
        public readonly List<ParamRow> Rows = new();
    }

    /// <summary>A drop-down that only replaces its options when they change.</summary>
    private sealed class Choice
    {
        private readonly Dropdown _dropdown;
        private string _key;

        public Choice(Dropdown dropdown, Action<int> changed)
        {
            _dropdown = dropdown;
            _dropdown.onValueChanged.AddListener(i => changed(i));
        }

        public void Set(List<string> options, int selected, string emptyText)
        {
            bool empty = options.Count == 0;
            // An empty list shows one entry with the empty text, and the drop-down cannot be used.
            if (empty)
                options = new List<string> { emptyText ?? "" };
            // Options are replaced only when their text changes.
            string key = string.Join("\n", options);
            if (key != _key)
            {
                _key = key;
                _dropdown.ClearOptions();
                _dropdown.AddOptions(options);
            }
            _dropdown.interactable = !empty;
            // Nothing or a negative index selects the first entry.
            if (empty || selected < 0)
                selected = 0;
            if (_dropdown.value != selected)
                _dropdown.SetValueWithoutNotify(selected);
        }
    }
}
