namespace AutoVerk.Engine
{
    /// <summary>
    /// How a skill stops. <c>null</c> is still running, Ok is a job finished, anything
    /// else is the failure Code ("stopped", "cancelled", ...), with an optional <see cref="Detail"/>.
    /// </summary>
    public sealed class Result
    {
        public static readonly Result Running = new Result(null, null);
        public static readonly Result Success = new Result("ok", null);
        /// <summary>
        /// A failure never reads as running or ok: a null, empty or "ok" code becomes "failed".
        /// </summary>
        public static Result Fail(string code, string detail = null)
            => new Result(string.IsNullOrEmpty(code) || code == "ok" ? "failed" : code, detail);

        private Result(string code, string detail) { Code = code; Detail = detail; }

        public string Code { get; }
        public string Detail { get; }
        public bool IsRunning => Code == null;
        public bool Ok => Code == "ok";
        public bool Failed => Code != null && Code != "ok";

        /// <summary>
        /// Fail("stopped", "a new run started") prints "stopped: a new run started".
        /// </summary>
        public override string ToString() => IsRunning ? "running" : (Ok ? "ok" : (Detail != null ? Code + ": " + Detail : Code));
    }
}
