using AutoVerk.Engine;
using AutoVerk.Game;

namespace AutoVerk.Skills.Basic
{
    /// <summary>
    /// Stop and stand until stamina has refilled. Nothing moves and nothing is
    /// input, so stamina comes back as it always would on its own; the act is
    /// choosing to stop and wait rather than carry on, e.g. before a long run.
    /// Fails if it hasn't recovered within the timeout.
    /// </summary>
    public sealed class Rest : Primitive
    {
        private const float Timeout = 60f;

        protected override Result Tick()
        {
            var player = Senses.Player;
            float stamina = player.GetStamina();
            float max = player.GetMaxStamina();
            // Half a point of slack: with a max of 100, 99.5 counts as full.
            if (stamina >= max - 0.5f) return Result.Success;
            // Elapsed is in seconds, so this gives up after 60 s.
            if (Elapsed > Timeout)
                return Result.Fail("timeout",
                    $"stamina {stamina:0}/{max:0} after {Timeout:0} s");
            Status = $"resting until stamina is back: {stamina:0} of {max:0}";
            return Result.Running;
        }
    }
}
