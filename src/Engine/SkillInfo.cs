/*
 * Describes skills and checks the values they are started with. Param holds one start value's
 * kind, default and display settings, built by a static factory plus chained With/Shows calls that
 * each return the same Param. SkillInfo collects the Params and the delegates that summarise,
 * preview and create a skill. A console line goes through Args.ParseLine, which gives the skill id
 * and a name-to-text map. Args.Check then validates that map against a SkillInfo, in Params order,
 * and fills in defaults. Only Check builds an Args, so its typed getters read values that have
 * already passed these checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AutoVerk.Engine
{
    /// <summary>One value a skill is started with.</summary>
    public sealed class Param
    {
        public string Name { get; private set; }
        public ParamKind Kind { get; private set; }
        public string Description { get; private set; }

        /// <summary>
        /// The text used when the value isn't given; null marks the parameter as required. Number
        /// keeps its fallback as invariant text, so Check parses it back the same way in any
        /// culture (2.5 becomes "2.5", not "2,5").
        /// </summary>
        public string Default { get; private set; }
        /// <summary>
        /// Bool always has a default ("yes" or "no"), so it is never required. Choice is required
        /// only when it was given no options. Number, Text and Item are required when they have no
        /// fallback.
        /// </summary>
        public bool Required => Default == null;

        public Func<IEnumerable<string>> Suggestions { get; private set; }
        public string EmptyText { get; private set; }
        public string Label { get; private set; }
        public string Section { get; private set; }
        public Func<FormValues, string> Hint { get; private set; }
        public Func<FormValues, string> Note { get; private set; }
        public Func<FormValues, bool> Shown { get; private set; }
        public Func<string, string> Names { get; private set; }

        public Param WithSuggestions(Func<IEnumerable<string>> suggestions, string emptyText = null)
        {
            Suggestions = suggestions;
            EmptyText = emptyText;
            return this;
        }

        public Param Shows(string label, string section = null, Func<FormValues, string> hint = null)
        {
            Label = label;
            Section = section;
            Hint = hint;
            return this;
        }

        public Param WithNote(Func<FormValues, string> note) { Note = note; return this; }

        public Param ShownWhen(Func<FormValues, bool> shown) { Shown = shown; return this; }

        public Param WithNames(Func<string, string> names) { Names = names; return this; }

        public ParamButton Button { get; private set; }

        public Param WithButton(string label, Func<FormValues, string> press,
            Func<FormValues, bool> shown = null, bool confirm = false, bool clears = false)
        {
            Button = new ParamButton { Label = label, Press = press, Shown = shown, Confirm = confirm, Clears = clears };
            return this;
        }

        public IReadOnlyList<string> Options { get; private set; } = Array.Empty<string>();

        public static Param Number(string name, string description, double? fallback = null) => new Param
        {
            Name = name, Kind = ParamKind.Number, Description = description,
            Default = fallback?.ToString(CultureInfo.InvariantCulture),
        };

        public static Param Text(string name, string description, string fallback = null) => new Param
        {
            Name = name, Kind = ParamKind.Text, Description = description, Default = fallback,
        };

        public static Param Bool(string name, string description, bool fallback = false) => new Param
        {
            Name = name, Kind = ParamKind.Bool, Description = description, Default = fallback ? "yes" : "no",
        };

        public static Param Item(string name, string description, string fallback = null) => new Param
        {
            Name = name, Kind = ParamKind.Item, Description = description, Default = fallback,
        };

        public static Param Choice(string name, string description, params string[] options) => new Param
        {
            Name = name, Kind = ParamKind.Choice, Description = description, Default = options.FirstOrDefault(), Options = options,
        };

        /// <summary>
        /// Required parameters show their kind, e.g. count=&lt;number&gt;; the others show their
        /// default, e.g. Bool("deep", …) gives [deep=no].
        /// </summary>
        public override string ToString() => Required ? $"{Name}=<{Kind.ToString().ToLowerInvariant()}>" : $"[{Name}={Default}]";
    }

    /// <summary>Describes and builds one kind of skill — the form a skill is shown in and started from.</summary>
    public sealed class SkillInfo
    {
        private string _title;
        public string Title { get => _title ?? Id; set => _title = value; }

        private string _doing;
        public string Doing { get => _doing ?? Title; set => _doing = value; }
        public string StopNote { get; set; }

        public string StartText { get; set; } = "Start";
        public string PreviewText { get; set; } = "Preview";
        public string Id { get; set; }
        public string Description { get; set; }
        public List<Param> Params { get; } = new List<Param>();
        /// <summary>
        /// For Id "dig" with a required number depth and a bool deep, this gives "dig
        /// depth=&lt;number&gt; [deep=no]".
        /// </summary>
        public string Usage => string.Join(" ", new[] { Id }.Concat(Params.Select(p => p.ToString())));

        public Func<FormValues, FormSummary> Summary { get; set; }
        public Func<Args, Skill> Create { get; set; }
        public Func<Args, string> Preview { get; set; }

        public bool ForDevelopers { get; set; }
    }

    /// <summary>Validated, typed access to the parameters a skill was started with.</summary>
    public sealed class Args
    {
        private readonly Dictionary<string, string> _values;

        private Args(Dictionary<string, string> values) => _values = values;

        /// <summary>
        /// Gives null for a name that isn't one of the skill's parameters. Item, Number and Bool
        /// read their value through this method.
        /// </summary>
        public string Text(string name) => _values.TryGetValue(name, out var v) ? v : null;
        public string Item(string name) => Text(name);
        /// <summary>
        /// A name with no value passes null to float.Parse, which throws. Every parameter Check
        /// accepted has a value, so that happens only for other names.
        /// </summary>
        public float Number(string name) => float.Parse(Text(name), CultureInfo.InvariantCulture);
        /// <summary>
        /// Only yes, true and 1 count as true, matched case-sensitively. Check has already limited
        /// Bool values to these and to no, false and 0.
        /// </summary>
        public bool Bool(string name) => IsYes(Text(name));

        /// <summary>Checks supplied parameters against a skill's signature.</summary>
        public static Args Check(SkillInfo info, IReadOnlyDictionary<string, string> given, out string error)
        {
            error = null;

            // All unknown names are reported together, before any required or kind check runs.
            var unknown = given.Keys.Where(k => info.Params.All(p => p.Name != k)).ToList();
            if (unknown.Count > 0)
            {
                error = $"unknown parameter {string.Join(", ", unknown)}; usage: {info.Usage}";
                return null;
            }

            var values = new Dictionary<string, string>();
            foreach (var param in info.Params)
            {
                // A given value wins over the default even when it is empty. For example, "name="
                // gives "" to a Text parameter and passes, but fails for a Number.
                if (!given.TryGetValue(param.Name, out var text))
                    text = param.Default;
                if (text == null)
                {
                    error = $"{param.Name} is required; usage: {info.Usage}";
                    return null;
                }

                // Text and Item accept any text. Choice must match one option exactly, including
                // case. The first failing parameter, in Params order, ends the check.
                if (param.Kind == ParamKind.Number && !float.TryParse(text,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    error = $"{param.Name} must be a number, not '{text}'";
                else if (param.Kind == ParamKind.Bool && !IsYes(text) && !IsNo(text))
                    error = $"{param.Name} must be yes or no, not '{text}'";
                else if (param.Kind == ParamKind.Choice && !param.Options.Contains(text))
                    error = $"{param.Name} must be one of {string.Join(", ", param.Options)}";

                if (error != null)
                    return null;

                values[param.Name] = text;
            }

            return new Args(values);
        }

        /// <summary>Splits a console line into a skill id and its key=value parameters.</summary>
        public static string ParseLine(string line, out Dictionary<string, string> values, out string error)
        {
            values = new Dictionary<string, string>();
            error = null;

            // A null line is treated as empty and reported as "no skill given".
            var tokens = Split(line ?? "");
            if (tokens.Count == 0)
            {
                error = "no skill given";
                return null;
            }

            foreach (var token in tokens.Skip(1))
            {
                var eq = token.IndexOf('=');
                // Rejects a token with no '=' and one that starts with '=', which has an empty
                // name. The value may be empty, and a repeated name keeps its last value.
                if (eq <= 0)
                {
                    error = $"'{token}' isn't name=value";
                    return null;
                }
                // For example, go title="big hall" splits into go and title=big hall, so
                // values["title"] is "big hall".
                values[token.Substring(0, eq)] = token.Substring(eq + 1);
            }
            return tokens[0];
        }

        /// <summary>
        /// Words, with double quotes keeping spaces together — a title can contain spaces.
        /// </summary>
        private static List<string> Split(string line)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            var quoted = false;
            var inToken = false;

            foreach (var c in line)
            {
                if (c == '"')
                {
                    // The quote marks themselves are dropped, and any quote starts a token, so ""
                    // gives an empty token. A quote in mid-word joins the text around it: a"b c"d
                    // gives "ab cd". An unclosed quote runs to the end of the line.
                    quoted = !quoted;
                    inToken = true;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (inToken)
                        tokens.Add(current.ToString());
                    current.Clear();
                    // Resetting inToken means runs of spaces add no empty tokens.
                    inToken = false;
                }
                else
                {
                    current.Append(c);
                    inToken = true;
                }
            }
            if (inToken)
                tokens.Add(current.ToString());
            return tokens;
        }

        internal static bool IsYes(string v) => v == "yes" || v == "true" || v == "1";
        internal static bool IsNo(string v) => v == "no" || v == "false" || v == "0";
    }
}
