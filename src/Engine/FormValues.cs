using System;
using System.Globalization;

namespace AutoVerk.Engine
{
    /// <summary>The current values of a skill's parameters, for a form to base its summary on.</summary>
    public sealed class FormValues
    {
        private readonly Func<string, string> _value;

        public FormValues(Func<string, string> value) => _value = value;

        /// <summary>
        /// Never null, so form code can use the result directly.
        /// </summary>
        public string Text(string name) => _value(name) ?? "";
        public string Item(string name) => Text(name);
        /// <summary>
        /// Anything that isn't a yes word, including invalid text, reads as false.
        /// </summary>
        public bool Bool(string name) => Args.IsYes(Text(name));
        /// <summary>
        /// Null rather than an exception when the text isn't a number, since a form may hold
        /// half-typed input.
        /// </summary>
        public float? Number(string name) => float.TryParse(Text(name),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : (float?)null;
    }

    /// <summary>A button a parameter offers.</summary>
    public sealed class ParamButton
    {
        public string Label;

        /// <summary>What it does: text shown in its place, or null to show nothing.</summary>
        public Func<FormValues, string> Press;
        public Func<FormValues, bool> Shown;
        public bool Confirm;
        public bool Clears;
    }

    /// <summary>What a form shows about the action its values would produce.</summary>
    public sealed class FormSummary
    {
        public string Text;
        public string Warning;
    }
}
