using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoVerk.Engine
{
    public enum RunState { Idle, Running, Paused, Finished }

    /// <summary>
    /// Runs a Skill tree against a clock. Plain C#. Reflexes may step in ahead of
    /// the tree; guards may pause or end the run.
    /// </summary>
    public sealed class Runner
    {
        private readonly Func<double> _clock;
        private readonly Action<string> _log;
        private readonly Func<IEnumerable<Reflex>> _reflexes;
        private RunContext _context;
        private Skill _reflexSkill;

        /// <summary>The player's limits, checked before every step.</summary>
        public List<IGuard> Guards { get; } = new List<IGuard>();

        public Runner(Func<double> clock, Action<string> log, Func<IEnumerable<Reflex>> reflexes = null)
        {
            _clock = clock;
            _log = log ?? (_ => { });
            _reflexes = reflexes ?? (() => Registry.EnabledReflexes);
        }

        public RunState State { get; private set; } = RunState.Idle;
        public Skill Root { get; private set; }
        public string PauseReason { get; private set; }
        public Result Outcome { get; private set; }

        /// <summary>"gather › walk here › pick berries", the one line the HUD always shows.</summary>
        public string Path => string.Join(" › ", Branch().Select(s => s.ToString()));

        /// <summary>The deepest running skill's own words: "heading to stone points".</summary>
        public string Status => Branch().Select(s => s.Status).LastOrDefault(s => s != null);

        /// <summary>Starting while something runs stops that run first ("stopped", reason).</summary>
        public void Start(Skill root)
        {
            // The old tree is cancelled and its outcome logged before Root is replaced.
            if (State == RunState.Running || State == RunState.Paused) Stop("a new run started");
            Root = root; Outcome = null; PauseReason = null; _reflexSkill = null;
            // Each run gets a new context. The log indents two spaces per depth, so a depth 1 line
            // gets two spaces.
            _context = new RunContext(_clock, (depth, text) => _log(new string(' ', depth * 2) + text));
            State = RunState.Running;
        }

        /// <summary>Does nothing unless Running.</summary>
        public void Tick()
        {
            if (State != RunState.Running) return;
            // Guards run in list order and the first hit wins. A hit means nothing is stepped this
            // tick.
            foreach (var guard in Guards)
            {
                var hit = guard.Check();
                if (hit == null) continue;
                if (hit.Stop) { Finish(Result.Fail(hit.Code, hit.Reason)); return; }
                Pause(hit.Reason);
                return;
            }
            // Reflexes are checked only while none is active, and the first one that returns a
            // skill wins. Root is interrupted, not cancelled, so it carries on after the reflex
            // ends.
            if (_reflexSkill == null)
                foreach (var r in _reflexes())
                {
                    var hit = r.Check();
                    if (hit == null) continue;
                    Root.Interrupt();
                    _reflexSkill = hit;
                    break;
                }
            var current = _reflexSkill ?? Root;
            // A reflex steps at depth 1, so its log lines are indented under the root's.
            var result = current.Step(_context, _reflexSkill != null ? 1 : 0);
            // A pause request wins over the step's result. A skill that finished in this step
            // keeps its Result, so after Resume the next Step returns it again.
            if (_context.PauseRequest != null)
            {
                var reason = _context.PauseRequest;
                _context.PauseRequest = null;
                Pause(reason);
                return;
            }
            if (result.IsRunning) return;
            // A reflex's outcome, ok or failed, never ends the run. The Root is stepped again on
            // the next tick.
            if (current == _reflexSkill) _reflexSkill = null;
            else Finish(result);
        }

        /// <summary>Stops the run in place: current skills are told to Interrupt.</summary>
        public void Pause(string reason)
        {
            if (State != RunState.Running) return;
            _reflexSkill?.Interrupt();
            Root.Interrupt();
            State = RunState.Paused;
            PauseReason = reason;
            _log("paused: " + reason);
        }

        /// <summary>Paused only.</summary>
        public void Resume()
        {
            if (State != RunState.Paused) return;
            State = RunState.Running;
            PauseReason = null;
            _log("resumed");
        }

        /// <summary>Running or Paused. A second call has no effect.</summary>
        public void Stop(string reason)
        {
            if (State != RunState.Running && State != RunState.Paused) return;
            _reflexSkill?.Cancel();
            // Cancelled before Finish, so OnStop runs while the skills are still unfinished.
            Root.Cancel();
            Finish(Result.Fail("stopped", reason));
        }

        private void Finish(Result outcome)
        {
            // Root already has a Result when it finished by itself. It has none when a guard ended
            // the run.
            if (Root.Result == null) Root.Cancel();
            _reflexSkill?.Cancel();
            _reflexSkill = null;
            Outcome = outcome;
            State = RunState.Finished;
            _log($"finished: {outcome}");
        }

        private IEnumerable<Skill> Branch()
        {
            // Path and Status are empty, and Status null, once a run is Idle or Finished.
            if (State != RunState.Running && State != RunState.Paused) yield break;
            for (var s = Root; s != null; s = s.Child) yield return s;
            // The reflex branch comes last, so Status prefers the reflex's deepest message over
            // the Root's.
            for (var s = _reflexSkill; s != null; s = s.Child) yield return s;
        }
    }
}
