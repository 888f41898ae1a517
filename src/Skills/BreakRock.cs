using System.Collections.Generic;
using AutoVerk.Engine;
using AutoVerk.Game;
using AutoVerk.Skills.Basic;
using UnityEngine;

namespace AutoVerk.Skills
{
    // Walks to a rock and breaks it.
    public sealed class BreakRock : Composite
    {
        private readonly Component _rock;
        private readonly Collider _part;

        private const int MaxTries = 3;

        // Stops a hair off the nearest face, not on the middle of its nearest part.
        private const float StandOff = 0.5f;

        public BreakRock(Component rock, Collider part = null)
        {
            _rock = rock;
            _part = part;
        }

        /// <summary>
        /// Names the rock through Rocks.Name rather than the part, so every part of one rock reads
        /// the same.
        /// </summary>
        public override string ToString() => "break_rock " + Rocks.Name(_rock);

        protected override IEnumerable<Step> Run()
        {
            if (_rock == null) yield break;

            string name = Rocks.Name(_rock);
            int tier = Rocks.Tier(_rock);

            // Checks for any pickaxe first, so the message tells having none apart from having one
            // below this rock's tier.
            if (Senses.Pickaxe() == null) yield return Fail("no_tool", "no pickaxe in the inventory");

            var pickaxe = Senses.Pickaxe(tier);
            if (pickaxe == null) yield return Fail("no_tool", $"needs a tier {tier} pickaxe");

            Status = "breaking " + name;
            yield return Do(new Equip(pickaxe));

            Vector3 standing = Senses.Player.transform.position;
            Vector3 face = Rocks.NearestSurface(Rocks.Colliders(_rock, _part), standing);

            // Straight at the nearest face: asking for the rock's own position walks
            // to its middle, which on a big rock is deep inside it.
            Vector3 from = standing - face; from.y = 0;
            Result walk = Result.Success;
            // Within 0.9 m of the face on the ground it swings from where it stands, and walk
            // stays Success so the too_far check below can't blame a walk that never happened.
            if (from.magnitude > 0.9f)
            {
                yield return Try(new MoveTo(face + from.normalized * StandOff, 0.35f, name: name));
                walk = Last;
            }

            // Only running out of stamina earns another swing, three at most; any other result
            // ends the loop at once.
            for (int tries = 0; tries < MaxTries; tries++)
            {
                if (!Senses.Player.HaveStamina(pickaxe.m_shared.m_attack.m_attackStamina))
                    yield return Try(new Rest());

                yield return Try(new Mine(_rock, _part));
                if (Last.Code != "no_stamina") break;
            }

            // Walking in was the failure; what came through is only the swing.
            if (Last.Code == "too_far" && walk.Failed) yield return Fail(walk.Code, walk.Detail);

            // "gone" isn't failure, the rock just broke; it's success only by another name.
            if (!Last.Ok && Last.Code != "gone") yield return Fail(Last.Code, Last.Detail);
        }
    }
}
