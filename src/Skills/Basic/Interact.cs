using AutoVerk.Engine;
using AutoVerk.Game;
using UnityEngine;

namespace AutoVerk.Skills.Basic
{
    /// <summary>
    /// Use whatever the thing is. A pickable doesn't say one word when you press it, it just spawns the
    /// item and marks itself used, so the only way to know it worked is that it disappears.
    /// </summary>
    public sealed class Interact : Primitive
    {
        /// <summary>
        /// How long a pickable or dropped item gets to disappear after the press before the press
        /// counts as refused.
        /// </summary>
        private const float ConfirmSeconds = 2f;

        private readonly Component _target;
        private readonly string _name;

        private bool _pressed;

        public Interact(Component target)
        {
            _target = target;
            _name = target != null ? Utils.GetPrefabName(target.gameObject) : "the target";
        }

        /// <summary>Destroyed, picked, or someone else got it.</summary>
        private bool Taken
        {
            // Unity's overloaded == makes a destroyed target compare equal to null, so a destroyed
            // object counts as taken just like a missing one.
            get { return _target == null || (_target is Pickable pickable && pickable.GetPicked()); }
        }

        /// <summary>
        /// A pickable and a dropped item show that the press worked by going away, so for those the
        /// skill waits to see it. Everything else counts as done once pressed.
        /// </summary>
        private bool Confirms
        {
            get { return _target is Pickable || _target is ItemDrop; }
        }

        protected override Result Begin()
        {
            // Cleared here so that running the skill again presses again instead of only waiting.
            _pressed = false;
            if (Taken)
            {
                return Result.Fail("gone", _name + " is gone");
            }

            Player player = Senses.Player;
            // Reach is measured from the eye to the nearest point of the target, so a large object
            // can be in reach by its edge while its centre is farther away.
            float near = Senses.EyeDistance(
                Senses.NearestPoint(_target, player.m_eye.position));
            if (near > player.m_maxInteractDistance)
            {
                return Result.Fail("too_far",
                    string.Format("{0} is {1:0.0} m away, reach {2:0.0} m", _name, near,
                        player.m_maxInteractDistance));
            }

            // A pickable puts its item RIGHT into the inventory. If the inventory is full the item
            // stays in the world, so pressing would change nothing, and then there's nothing honest to
            // report as picked up.
            if (_target is Pickable pickable && pickable.m_itemPrefab != null
                && !player.GetInventory().CanAddItem(pickable.m_itemPrefab, pickable.m_amount))
            {
                return Result.Fail("inventory_full",
                    "no room for " + pickable.m_itemPrefab.name);
            }
            if (_target is ItemDrop drop
                && !player.GetInventory().CanAddItem(drop.m_itemData, -1))
            {
                return Result.Fail("inventory_full", "no room for " + _name);
            }
            return Result.Running;
        }

        protected override Result Tick()
        {
            if (!_pressed)
            {
                // Aim at where the thing is, so that the hand can reach it.
                Body.LookAt(Senses.Center(_target), false);
                // Use is sent exactly once per run. After this, Tick only watches for the target
                // to vanish.
                Body.Use(_target.gameObject);
                _pressed = true;

                // A pickable and a dropped item don't answer, they just go.
                return Confirms ? Result.Running : Result.Success;
            }

            if (Taken)
            {
                return Result.Success;
            }
            // Elapsed runs from the start of the skill. A target still there past ConfirmSeconds
            // means the game ignored the press.
            if (Elapsed > ConfirmSeconds)
            {
                return Result.Fail("refused", "the game didn't take " + _name);
            }
            return Result.Running;
        }

        public override string ToString()
        {
            return "interact " + _name;
        }
    }
}
