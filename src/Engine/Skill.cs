using System.Collections.Generic;
using System.Text;

namespace AutoVerk.Engine
{
    /// <summary>
    /// One step of the job.
    /// </summary>
    public abstract class Skill
    {
        private RunContext _run;
        private int _depth;
        private bool _started;
        private double _startedAt;

        internal abstract Result OnStart();
        internal abstract Result OnTick();
        internal abstract void OnInterrupt();
        internal abstract void OnStop();

        /// <summary>What this skill is doing right now, in its own words, for the panel and HUD. null is nothing to say.</summary>
        public string Status { get; protected set; }

        /// <summary>A fact for the finish line, e.g. "6 food". null is nothing to add.</summary>
        public string Report { get; protected set; }

        public Result Result { get; private set; }

        /// <summary>What this skill is about, for the card title: "wheat x5", "apples", "player near", "nothing selected".</summary>
        public string Subject { get; protected set; }
        /// <summary>Live facts for this attempt. SetFact adds or changes one and replaces a label already set; ClearFacts empties them.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> Facts => _facts;
        private readonly List<KeyValuePair<string, string>> _facts = new List<KeyValuePair<string, string>>();
        /// <summary>A headline for the next attempt. Null when the skill has none.</summary>
        public string Headline { get; protected set; }
        /// <summary>At most one concrete next step.</summary>
        public string Advice { get; protected set; }
        /// <summary>Another line you could start right now ("Repeat 8 | auto_eating On"), or null.</summary>
        public string AgainLine { get; protected set; }
        /// <summary>The label for starting AgainLine ("Repeat", "Start", "Gather").</summary>
        public string AgainLabel { get; protected set; }

        internal SkillInfo Info { get; set; }

        protected void SetFact(string label, string value)
        {
            var at = _facts.FindIndex(f => f.Key == label);
            // A null value removes the label. Replacing a value keeps its position in the list.
            if (value == null) { if (at >= 0) _facts.RemoveAt(at); return; }
            if (at >= 0) _facts[at] = new KeyValuePair<string, string>(label, value);
            else _facts.Add(new KeyValuePair<string, string>(label, value));
        }

        protected void ClearFacts() => _facts.Clear();

        /// <summary>Game seconds since this skill last started, 0 before that.</summary>
        protected double Elapsed => _run != null ? _run.Now - _startedAt : 0;

        public override string ToString() => SnakeCase(GetType().Name);

        internal virtual Skill Child => null;
        internal RunContext CurrentRun => _run;
        internal int Depth => _depth;

        /// <summary>Called by a parent skill for its child and by Runner for the Root.</summary>
        internal Result Step(RunContext run, int depth)
        {
            // A finished skill returns its stored Result without calling any hook. This also holds
            // after Restart, which does not clear it.
            if (Result != null) return Result;
            if (!_started)
            {
                // Run and depth are fixed on each start. _startedAt is reset too, so Elapsed
                // counts from the latest start.
                _run = run; _depth = depth; _started = true; _startedAt = run.Now;
                run.Log(depth, ToString());
                var first = OnStart();
                // A result from OnStart ends the skill without an OnTick. A running OnStart is
                // followed by OnTick in the same Step.
                if (!first.IsRunning) return Finish(first);
            }
            var result = OnTick();
            return result.IsRunning ? result : Finish(result);
        }

        /// <summary>Told the step is paused or abandoned.</summary>
        internal void Interrupt() { if (_started && Result == null) OnInterrupt(); }

        /// <summary>Told the whole run is over. Idempotent.</summary>
        internal void Cancel()
        {
            if (Result != null) return;
            // OnStop runs only for a started skill. A skill that never started is still marked
            // "cancelled", so its Step never starts it.
            if (_started) OnStop();
            Result = Engine.Result.Fail("cancelled");
        }

        /// <summary>The skill starts over on its next step.</summary>
        internal void Restart() => _started = false;

        private Result Finish(Result result)
        {
            // OnStop runs before Result is set and before Report is read, so it sees Result as
            // null and can still set Report.
            OnStop();
            Result = result;
            // Logs a line such as "gather → ok · 6 food".
            _run.Log(_depth, $"{this} → {result}" + (Report != null ? " · " + Report : ""));
            return result;
        }

        internal static string SnakeCase(string name)
        {
            var text = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                // Every capital except the first gets an underscore: "PickBerries" becomes
                // "pick_berries".
                if (char.IsUpper(name[i]) && i > 0) text.Append('_');
                text.Append(char.ToLowerInvariant(name[i]));
            }
            return text.ToString();
        }
    }

    /// <summary>The clock a run reads, and where the tree writes its log.</summary>
    internal sealed class RunContext
    {
        private readonly System.Func<double> _clock;
        private readonly System.Action<int, string> _log;

        public RunContext(System.Func<double> clock, System.Action<int, string> log) { _clock = clock; _log = log; }

        public double Now => _clock();

        /// <summary>Indent and the text go to the log.</summary>
        public void Log(int depth, string text) => _log(depth, text);

        /// <summary>Read once by the Runner: the run pauses after this whole Step returns.</summary>
        public string PauseRequest;
    }
}
