using System.Collections.Generic;
using AutoVerk.Engine;
using AutoVerk.Game;
using AutoVerk.Skills.Basic;
using UnityEngine;

namespace AutoVerk.Skills
{
    /// <summary>A monster is on the player. Answer it with what's in hand, until it's down.</summary>
    public sealed class FightBack : Reflex
    {
        public override string Description => "Fight back when a monster comes at you";

        /// <summary>
        /// Gives null when there's nothing to do. Without a weapon no monster is even looked at.
        /// </summary>
        public override Skill Check()
        {
            var player = Senses.Player;
            var weapon = Senses.BestWeapon();
            if (weapon == null) return null;

            // Reach is compared with the ground distance to the monster's nearest point, so a big
            // monster counts from its edge, not its centre.
            float reach = weapon.m_shared.m_attack.m_attackRange;

            // Only monsters that are alerted or already after the player count.
            foreach (var ai in BaseAI.GetAllInstances())
            {
                if (!(ai is MonsterAI monster)) continue;
                if (!monster.IsAlerted() && monster.GetTargetCreature() != player) continue;

                var enemy = monster.GetComponent<Character>();
                if (!Senses.IsEnemy(enemy)) continue;
                if (Senses.FlatDistance(player.transform.position, Senses.NearestPoint(enemy, player.transform.position)) > reach) continue;

                // The first qualifying monster in instance order is fought, not necessarily the
                // nearest.
                return new Fight(enemy, weapon);
            }
            return null;
        }
    }

    /// <summary>
    /// Equips the weapon, strikes until the strike returns, then puts back what was in hand.
    /// </summary>
    public sealed class Fight : Composite
    {
        private readonly Character _enemy;
        private readonly ItemDrop.ItemData _weapon;

        public Fight(Character enemy, ItemDrop.ItemData weapon)
        {
            _enemy = enemy;
            _weapon = weapon;
        }

        public override string ToString()
            => "fight " + (_enemy != null ? Utils.GetPrefabName(_enemy.gameObject) : "the monster");

        protected override IEnumerable<Step> Run()
        {
            var before = Senses.InHand();     // What the player was building with, or doing nothing with.

            yield return Do(new Equip(_weapon));
            yield return Try(new Strike(_enemy));
            // Kept here so the report tells how the strike went, not how the re-equip went.
            var outcome = Last;

            // Put back what was in hand before.
            if (before != null && !ReferenceEquals(before, _weapon)) yield return Try(new Equip(before));

            Report = outcome.Ok ? "it fell" : outcome.ToString();
        }
    }
}
