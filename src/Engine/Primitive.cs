namespace AutoVerk.Engine
{
    /// <summary>
    /// A skill that acts on the world: walks, attacks, builds. Runs once per frame.
    ///
    /// Begin is the only place that may start a lasting action. Tick decides whether this frame is
    /// done; End releases whatever Begin started. An interrupted action ends and starts over.
    /// </summary>
    public abstract class Primitive : Skill
    {
        internal sealed override Result OnStart() => Begin();
        protected virtual Result Begin() => Result.Running;

        internal sealed override Result OnTick() => Tick();
        protected abstract Result Tick();

        internal sealed override void OnStop() => End();
        protected virtual void End() { }

        /// <summary>
        /// An interrupted primitive runs End, then Begin again on restart, so nothing lasting
        /// survives the interruption.
        /// </summary>
        internal sealed override void OnInterrupt()
        {
            End();
            Restart();
        }
    }

    /// <summary>Waits, doing nothing.</summary>
    public sealed class Wait : Primitive
    {
        public Wait(double seconds) => _seconds = seconds;

        protected override Result Tick()
        {
            // Clamped at zero so the countdown never shows a negative time.
            Status = $"waiting {System.Math.Max(0, _seconds - Elapsed):0} s";
            return Elapsed >= _seconds ? Result.Success : Result.Running;
        }

        public override string ToString() => $"wait {_seconds:0.#} s";

        private readonly double _seconds;
    }

    /// <summary>Waits for a condition the skill can't bring about itself.</summary>
    public sealed class WaitUntil : Primitive
    {
        public WaitUntil(System.Func<bool> condition, double timeout = 30)
        {
            _condition = condition;
            _timeout = timeout;
        }

        protected override Result Tick()
        {
            if (_condition())
                return Result.Success;
            // The condition is checked before the timeout, so it still succeeds if met on the last
            // tick. Failure comes only once Elapsed exceeds the timeout.
            return Elapsed <= _timeout ? Result.Running : Result.Fail("timeout", $"still waiting after {_timeout:0} s");
        }

        private readonly System.Func<bool> _condition;
        private readonly double _timeout;
    }
}
