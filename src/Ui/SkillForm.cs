using System;
using System.Collections.Generic;
using System.Linq;
using AutoVerk.Engine;

namespace AutoVerk.Ui
{
    /// <summary>
    /// The window's options — every registered skill, one chosen to run, and the values
    /// each was last set to. The values are kept as the console would take them, so the
    /// form can turn them into a console line and back.
    /// </summary>
    internal sealed class SkillForm
    {
        public IReadOnlyList<SkillInfo> Skills { get; private set; } = Array.Empty<SkillInfo>();

        /// <summary>Remembered by the skill's ID, not its index — a reorder can't change what's told to run.</summary>
        private string _id;
        /// <summary>Each skill's own values, kept while the window is closed or the run shows — a switch back resumes, never inherits.</summary>
        private readonly Dictionary<string, Dictionary<string, string>> _values = new Dictionary<string, Dictionary<string, string>>();

        public SkillInfo Skill => Skills.FirstOrDefault(s => s.Id == _id);
    /// <summary>
    /// This is -1 when no skill is chosen or the chosen one is no longer registered.
    /// </summary>
    public int Selected => Skills.ToList().FindIndex(s => s.Id == _id);
        /// <summary>Changed whenever the list's contents do (a skill registered mid-session) — the view rebuilds then.</summary>
        public int Revision { get; private set; }

        /// <summary>The registered skills — a skill registered since the last call isn't there until this runs.</summary>
        public void Refresh()
        {
            Skills = Registry.Skills.ToList();
            // The chosen skill survives a refresh while it is still registered. Otherwise the
            // first skill is chosen, or none when there are no skills. Revision rises on every
            // refresh, whether or not anything changed.
            if (Skill == null)
                _id = Skills.FirstOrDefault()?.Id;
            Revision++;
        }

        public void Select(int index)
        {
            // If the index is out of range or names the skill already chosen, nothing changes and
            // Revision stays.
            if (index < 0 || index >= Skills.Count || Skills[index].Id == _id)
                return;
            _id = Skills[index].Id;
            Revision++;
        }

        /// <summary>The skill's remembered value for a field, or the field's default when it hasn't one; "" when neither has one.</summary>
        public string Value(Param p)
        {
            // A remembered "" wins over the default, so a cleared field stays cleared.
            return _id != null && _values.TryGetValue(_id, out var current) && current.TryGetValue(p.Name, out var remembered)
                ? remembered
                : p.Default ?? "";
        }

        /// <summary>Notes a value against the form's skill so the window reopens where it closed; null is kept as "".</summary>
        public void Set(Param p, string value)
        {
            // With no skill chosen, nothing is kept.
            if (_id == null)
                return;
            if (!_values.TryGetValue(_id, out var current))
                _values[_id] = current = new Dictionary<string, string>();
            current[p.Name] = value ?? "";
        }

        /// <summary>Whether the chosen skill has a preview.</summary>
        public bool CanPreview => Skill?.Preview != null;

        /// <summary>The form now, live — buttons press against this, and the skill's own text can change between calls.</summary>
        public FormValues Values => new FormValues(ValueOf);

        /// <summary>The skill to run with the values in the window.</summary>
        public Skill Create(out string error)
        {
            var info = Skill;
            var args = Filled(out error);
            if (args == null)
                return null;
            try
            {
                // A throwing Create becomes an error message instead of escaping the click.
                var skill = info.Create(args);
                // The info is attached so the running window can read the skill's Doing and
                // StopNote.
                if (skill != null) skill.Info = info;
                return skill;
            }
            catch (Exception ex)
            {
                error = info.Id + " couldn't start: " + ex.Message;
                return null;
            }
        }

        public string Preview()
        {
            var info = Skill;
            // With no skill, Filled reports "no skills registered" before Preview is touched.
            if (info != null && info.Preview == null)
                return info.Id + " has no preview";
            var args = Filled(out var error);
            if (args == null)
                return error;
            try { return info.Preview(args); }
            catch (Exception ex) { return info.Id + " couldn't preview: " + ex.Message; }
        }

        /// <summary>A field's button pressed with the form's values; a clearing button empties its field, and the skills are refreshed.</summary>
        public string Press(Param p)
        {
            if (p?.Button == null)
                return null;
            string note;
            // The button sees the live values, not a copy.
            try { note = p.Button.Press(Values); }
            catch (Exception ex) { return p.Button.Label + " failed: " + ex.Message; }
            if (p.Button.Clears)
                Set(p, "");
            // The list is re-read after each successful press, so skills the button registered
            // show up.
            Refresh();
            return note;
        }

        /// <summary>The values as the form has them now, by their console form; none when they don't make sense to run with.</summary>
        private Args Filled(out string error)
        {
            var info = Skill;
            if (info == null)
            {
                error = "no skills registered";
                return null;
            }
            // Empty values are left out, so Args.Check treats them as not given rather than as "".
            var values = info.Params.Select(p => (p.Name, Value(p))).Where(v => v.Item2 != "").ToDictionary(v => v.Item1, v => v.Item2);
            return Args.Check(info, values, out error);
        }

        /// <summary>The values as the form has them now, in console syntax — restorable in quoted form; `Quote` (below) does that.</summary>
        public string Line
        {
            get
            {
                var info = Skill;
                // Every field is written, empty ones too. A field a of "x y" and an empty b give:
                // id a="x y" b=
                return info == null ? "" : string.Join(" ", new[] { info.Id }.Concat(info.Params.Select(p => p.Name + "=" + Quote(Value(p)))));
            }
        }

        /// <summary>Brings back the skill and values of a console line (the last start),
        /// unless its skill is unknown or for developers.</summary>
        public void Restore(string line)
        {
            // Parse errors are ignored. A line naming an unknown or developer skill leaves the
            // form as it was.
            var id = Args.ParseLine(line, out var values, out _);
            var info = Registry.Find(id);
            if (info == null || info.ForDevelopers)
                return;
            // Refresh runs only when nothing is listed yet, so that Skill and Selected can find
            // the restored ID.
            if (Skills.Count == 0)
                Refresh();
            _id = id;
            // Only the skill's current fields are restored; names it no longer has are dropped.
            foreach (var p in info.Params)
                if (values.TryGetValue(p.Name, out var v))
                    Set(p, v);
        }

        /// <summary>A value as the console would take it back — text with spaces wears the quote marks the parser looks inside.</summary>
        private static string Quote(string v) => v.Any(char.IsWhiteSpace) ? "\"" + v + "\"" : v;

        /// <summary>The chosen skill's value for the named field; null when there's no such field.</summary>
        private string ValueOf(string name)
        {
            // This is null for a name the chosen skill has no field for.
            var param = Skill?.Params.FirstOrDefault(x => x.Name == name);
            return param != null ? Value(param) : null;
        }
    }
}
