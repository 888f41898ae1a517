namespace AutoVerk.Engine
{
    /// <summary>A kind a typed parameter can have.</summary>
    public enum ParamKind { Number, Text, Bool, Item, Choice }

    /// <summary>Something that can stop or pause a run between whole steps.</summary>
    public interface IGuard
    {
        /// <summary>
        /// null means no limit was hit.
        /// </summary>
        GuardHit Check();
    }

    /// <summary>What Check found. Pause keeps the Root, End ends the run as the job's failure.</summary>
    public sealed class GuardHit
    {
        /// <summary>
        /// Only End sets Stop and Code. A Pause hit has Code null.
        /// </summary>
        public bool Stop { get; private set; }
        public string Code { get; private set; }
        public string Reason { get; private set; }
        public static GuardHit Pause(string reason) => new GuardHit { Reason = reason };
        public static GuardHit End(string code, string reason) => new GuardHit { Stop = true, Code = code, Reason = reason };
    }
}
