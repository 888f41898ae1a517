using UnityEngine;
using AutoVerk.Engine;
using AutoVerk.Game;

namespace AutoVerk.Skills.Basic
{
    /// <summary>
    /// Swing the melee weapon in hand at a target until it's down, turning to
    /// face it and stopping when it dies or isn't worth following.
    ///
    /// Each swing is waited out while InAttack() holds before the next press,
    /// and a press the game refuses is tried again on later frames, up to a
    /// limit.
    /// </summary>
    public sealed class Strike : Primitive
    {
        private const float StartTimeout = 1f;
        private const float SwingTimeout = 4f;
        private const int MaxRefusedFrames = 60;
        /// <summary>
        /// The target may be up to half a metre beyond the weapon's range before the skill gives up
        /// on it.
        /// </summary>
        private const float Slack = 0.5f;

        private readonly Component _target;
        private readonly int _maxSwings;
        private readonly string _name;
        private int _swings;
        private int _refused;
        private bool _swinging;
        private bool _sawSwing;
        private double _swingAt;

        public Strike(Component target, int maxSwings = 30)
        {
            _target = target;
            _maxSwings = maxSwings;
            _name = target != null ? Utils.GetPrefabName(target.gameObject) : "the target";
        }

        /// <summary>
        /// Unity's null test means a destroyed target counts as down.
        /// </summary>
        private bool Down =>
            _target == null || (_target is Character c && c.IsDead());

        protected override Result Begin()
        {
            // Only a target that was never given fails here. A destroyed one falls through to Down
            // and reports gone.
            if (ReferenceEquals(_target, null)) return Result.Fail("not_found", "nothing to strike");
            if (Down) return Result.Fail("gone", $"{_name} is gone");
            if (!Senses.IsMeleeWeapon(Senses.InHand()))
                return Result.Fail("no_tool", "no melee weapon in hand");
            _swinging = false;
            _refused = 0;
            return Result.Running;
        }

        protected override Result Tick()
        {
            var player = Senses.Player;

            // A swing is waited out, and the waiting doesn't depend on the
            // target still standing: a killing blow drops it inside the swing
            // it's waiting for.
            if (_swinging)
            {
                if (!Down)
                    Body.LookAt(Senses.Center(_target), tilt: true);
                bool attacking = player.InAttack();
                if (attacking) _sawSwing = true;
                // A swing that starts is waited out to its end; one that never
                // starts is let go rather than holding the skill forever.
                double age = Elapsed - _swingAt;
                // A press the game took but never showed as InAttack is let go after 1 s. A swing
                // seen in progress is waited out until InAttack ends or 4 s pass.
                if ((!_sawSwing && age < StartTimeout) ||
                    (attacking && age < SwingTimeout))
                    return Result.Running;
                _swinging = false;
            }

            if (Down)
            {
                Report = $"{_swings} swing(s)";
                return Result.Success;
            }

            var item = Senses.InHand();
            if (!Senses.IsMeleeWeapon(item))
                return Result.Fail("no_tool", "the weapon is no longer in hand");
            var attack = item.m_shared.m_attack;

            // The gap is flat, to the nearest point of the target, so a tall or wide target is
            // measured from its edge.
            var at = Senses.NearestPoint(_target, player.transform.position);
            float gap = Senses.FlatDistance(player.transform.position, at);
            if (gap > attack.m_attackRange + Slack)
                return Result.Fail("too_far",
                    $"{_name} is {gap:0.0} m away, the swing reaches {attack.m_attackRange:0.0} m");
            if (_swings >= _maxSwings)
                return Result.Fail("timeout",
                    $"{_name} still stands after {_swings} swings");
            // Without the stamina the swing won't start at all, so checking
            // here saves waiting out the refused presses.
            if (!player.HaveStamina(attack.m_attackStamina))
                return Result.Fail("no_stamina",
                    $"stamina {player.GetStamina():0}, a swing needs {attack.m_attackStamina:0}");

            Body.LookAt(Senses.Center(_target), tilt: true);
            Status = $"striking {_name} (swing {_swings + 1})";
            // Counts refused frames in a row, cleared by any swing that starts. The 61st refusal
            // fails.
            if (!Body.Attack())
            {
                if (++_refused > MaxRefusedFrames)
                    return Result.Fail("refused",
                        "the game wouldn't start a swing");
                return Result.Running;
            }
            _refused = 0;
            _swings++;
            _swinging = true;
            _sawSwing = false;
            _swingAt = Elapsed;
            return Result.Running;
        }

        public override string ToString() => "strike " + _name;
    }
}
