/*
 * Walks the player toward a fixed point, or toward a component's current position, until the
 * ground-plane distance is within a stop radius. Tick fails if the target is destroyed, if the
 * player starts swimming, or after a 30 second timeout. It tracks the best distance so far to
 * notice being stuck, jumping up to twice before it fails. Every tick that goes on calls
 * WalkToward again, so a moving target is followed.
 */
using AutoVerk.Engine;
using AutoVerk.Game;
using UnityEngine;

namespace AutoVerk.Skills.Basic
{
    /// <summary>
    /// Walk to a point or near an object. Drives the engine's own keys, not the position, so whatever
    /// terrain, water and slopes do to the player they do here too.
    /// </summary>
    public sealed class MoveTo : Primitive
    {
        /// <summary>
        /// Whether to try getting over something when it stops making progress, so a log or a stone
        /// wall in the way is crossed rather than declared unreachable.
        /// </summary>
        public static bool JumpWhenStuck = true;

        /// <summary>
        /// Seconds without getting more than 0.1 m closer before the skill jumps or fails as stuck.
        /// </summary>
        private const float StuckSeconds = 1.5f;
        private const float Timeout = 30f;
        /// <summary>
        /// Jumps allowed per run. Each jump restarts the stuck timer.
        /// </summary>
        private const int MaxJumps = 2;

        private readonly Vector3 _point;
        private readonly Component _target;
        private readonly float _stopAt;
        private readonly bool _run;
        private readonly string _name;

        private float _closest;
        private double _closestAt;
        private int _jumps;

        public MoveTo(Vector3 point, float stopAt = 0.5f, bool run = false, string name = null)
        {
            _point = point;
            _stopAt = stopAt;
            _run = run;
            _name = name ?? "the point";
        }

        public MoveTo(Component target, float stopAt = 1.5f, bool run = false)
        {
            _target = target;
            _stopAt = stopAt;
            _run = run;
            _name = target != null ? Utils.GetPrefabName(target.gameObject) : "the target";
        }

        /// <summary>
        /// True only when a target was given and has since been destroyed. The point constructor
        /// leaves _target null, so that skill is never gone.
        /// </summary>
        private bool Gone
        {
            get { return !ReferenceEquals(_target, null) && _target == null; }
        }

        /// <summary>The target's current position, or the fixed point.</summary>
        private Vector3 Destination
        {
            // A destroyed target falls back to _point, but Tick checks Gone first, so the fallback
            // isn't reached in Tick.
            get { return _target != null ? _target.transform.position : _point; }
        }

        protected override Result Begin()
        {
            if (Gone)
            {
                return Result.Fail("gone", _name + " is gone");
            }
            // MaxValue makes the first tick record its distance as the closest so far.
            _closest = float.MaxValue;
            _closestAt = Elapsed;
            _jumps = 0;
            return Result.Running;
        }

        protected override Result Tick()
        {
            if (Gone)
            {
                return Result.Fail("gone", _name + " is gone");
            }

            Player player = Senses.Player;
            float left = Senses.FlatDistance(player.transform.position, Destination);

            // Arrival is checked before swimming and the timeout, so reaching the stop radius wins
            // even on a tick that would otherwise fail.
            if (left <= _stopAt)
            {
                return Result.Success;
            }
            if (player.IsSwimming())
            {
                return Result.Fail("water_in_path",
                    string.Format("started swimming, {0:0} m from {1}", left, _name));
            }
            if (Elapsed > Timeout)
            {
                return Result.Fail("timeout",
                    string.Format("not there after {0:0} s, {1:0} m from {2}", Timeout, left, _name));
            }

            // Progress must beat the best distance by more than 0.1 m. Example: with a best of 5.0
            // m, 4.95 m doesn't reset the stuck timer, but 4.85 m does.
            if (left < _closest - 0.1f)
            {
                _closest = left;
                _closestAt = Elapsed;
            }
            else if (Elapsed - _closestAt > StuckSeconds)
            {
                if (JumpWhenStuck && _jumps < MaxJumps)
                {
                    _jumps++;
                    // Resetting the timer gives the jump another StuckSeconds to make progress
                    // before the next jump or failure.
                    _closestAt = Elapsed;
                    Body.Jump();
                }
                else
                {
                    return Result.Fail("stuck",
                        string.Format("no closer for {0} s, {1:0.0} m from {2}", StuckSeconds,
                            left, _name));
                }
            }

            // Walking input is sent on jump ticks too, so the jump carries forward.
            Body.WalkToward(Destination, _run);
            Status = string.Format("walking to {0} ({1:0} m)", _name, left);
            return Result.Running;
        }

        public override string ToString()
        {
            return "move_to " + _name;
        }
    }
}
