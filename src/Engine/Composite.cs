using System;
using System.Collections.Generic;

namespace AutoVerk.Engine
{
    /// <summary>
    /// A step carries a skill, a failure or a pause reason; the Do, Try, Fail and Pause helpers
    /// each set one.
    /// </summary>
    public sealed class Step
    {
        /// <summary>The skill to run.</summary>
        internal Skill Skill;

        /// <summary>When set, the composite fails if this step doesn't succeed.</summary>
        internal bool MustSucceed;

        /// <summary>When set, the composite fails with this code instead of running a skill.</summary>
        internal Result Failure;

        /// <summary>When set, the run pauses (with this reason) instead of running a skill.</summary>
        internal string PauseReason;
    }

    /// <summary>
    /// A skill made of other skills, run in order.
    /// </summary>
    public abstract class Composite : Skill
    {
        /// <summary>How the last step ended.</summary>
        protected Result Last { get; private set; } = Result.Success;

        private IEnumerator<Step> _steps;
        private Step _step;

        /// <summary>The steps, in order.</summary>
        protected abstract IEnumerable<Step> Run();

        protected static Step Do(Skill skill) => new Step { Skill = skill, MustSucceed = true };
        protected static Step Try(Skill skill) => new Step { Skill = skill };
        protected static Step Wait(double seconds) => Do(new Wait(seconds));
        protected static Step WaitUntil(Func<bool> condition, double timeout = 30) =>
            Do(new WaitUntil(condition, timeout));
        protected static Step Fail(string code, string detail = null) => new Step { Failure = Result.Fail(code, detail) };
        protected static Step Pause(string reason) => new Step { PauseReason = reason };

        internal override Skill Child => _step?.Skill;

        internal sealed override Result OnStart()
        {
            // Run is enumerated lazily and afresh on every start, so a restarted composite replays
            // from its first step.
            _steps = Run().GetEnumerator();
            return Advance();
        }

        internal sealed override Result OnTick()
        {
            if (_step?.Skill is Skill skill)
            {
                var r = skill.Step(CurrentRun, Depth + 1);
                if (r.IsRunning)
                    return Result.Running;
                // Recorded for Try steps too, so later code in Run can react to a failure it let
                // pass.
                Last = r;
                // A failed Try step doesn't stop the composite; the next step runs.
                if (_step.MustSucceed && r.Failed)
                    return r;
            }
            return Advance();
        }

        private Result Advance()
        {
            if (!_steps.MoveNext())
            {
                _step = null;
                return Result.Success;
            }
            _step = _steps.Current;
            // The run ends here, so code after this step in Run never executes.
            if (_step?.Failure != null)
                return _step.Failure;
            // Pause steps have no skill, so the next tick moves straight on after the pause is
            // requested. A null step likewise costs one tick.
            if (_step?.PauseReason != null)
                CurrentRun.PauseRequest = _step.PauseReason;
            return Result.Running;
        }

        internal sealed override void OnInterrupt() => _step?.Skill?.Interrupt();
        internal sealed override void OnStop()
        {
            _step?.Skill?.Cancel();
            // Disposing runs any finally blocks still pending in Run.
            _steps?.Dispose();
        }
    }
}
