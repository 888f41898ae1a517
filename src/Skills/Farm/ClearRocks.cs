using System.Collections.Generic;
using System.Linq;
using AutoVerk.Engine;
using AutoVerk.Game;
using AutoVerk.Skills.Basic;
using UnityEngine;

namespace AutoVerk.Skills.Farm
{
    /// <summary>
    /// Breaks every rock whose nearest part is within the radius of any given spot.
    /// The next part is chosen by how close its nearest point is, rather than the
    /// rock's position: on a big rock the position is near the middle.
    /// </summary>
    public sealed class ClearRocks : Composite
    {
        /// <summary>A pass that can't break a rock counts it out; this won't be reached by a field that fits.</summary>
        private const int MaxPasses = 200;

        private const int MaxTries = 3;

        /// <summary>Failures that won't change by trying again.</summary>
        private static readonly HashSet<string> Final = new HashSet<string> { "no_tool", "missed" };

        private readonly List<Vector3> _spots;
        private readonly float _radius;
        /// <summary>
        /// All three maps are keyed by the collider, so each part of a big rock is named, counted
        /// and given up on by itself.
        /// </summary>
        private readonly Dictionary<Collider, string> _skipped = new Dictionary<Collider, string>();
        private readonly Dictionary<Collider, string> _names = new Dictionary<Collider, string>();
        private readonly Dictionary<Collider, int> _tries = new Dictionary<Collider, int>();

        public ClearRocks(IEnumerable<Vector3> spots, float radius)
        {
            _spots = spots.ToList();
            _radius = radius;
        }

        protected override IEnumerable<Step> Run()
        {
            int broken = 0;
            // A part that is given up on drops out of Nearest, so the passes run out once every
            // rock is broken or skipped.
            for (int pass = 0; pass < MaxPasses; pass++)
            {
                var rock = Nearest(out var part);
                if (rock == null) break;

                string name = Rocks.Name(rock);
                // The name is stored now because the report needs it after the rock is gone.
                _names[part] = name;

                // Checked on every pass, since a pickaxe can leave the inventory between rocks; the
                // count broken so far still goes in the report.
                if (Senses.Pickaxe() == null)
                {
                    Summarize(broken);
                    yield return Fail("no_tool", "no pickaxe in the inventory to break the " + name + "; take one, or uncheck " +
                        "rocks");
                }

                Status = $"breaking {name}, {broken} broken";
                yield return Try(new BreakRock(rock, part));

                // A failed try counts against the part; Refused decides when it's given up on.
                if (Last.Ok) broken++;
                else Refused(part, Last);

                // A part given up on because it couldn't be reached ends the run; what was
                // broken so far still goes in the report.
                if (_skipped.ContainsKey(part) && Skips.IsWalk(Last))
                {
                    // The report is written before failing, so the count broken so far isn't lost.
                    Summarize(broken);
                    yield return Fail(Last.Code, "can't get to the " + name + ": " + Last.Detail);
                }
            }

            Summarize(broken);
        }

        private void Summarize(int broken)
        {
            Report = $"Broke {broken} piece{(broken == 1 ? "" : "s")}" +
                     (_skipped.Count > 0 ? "; left " + Skips.Grouped(_skipped, p => _names[p]) : "");
        }

        private Component Nearest(out Collider part)
        {
            Component best = null;
            part = null;
            float bestDist = float.MaxValue;
            Vector3 at = Senses.Player.transform.position;
            foreach (var spot in _spots)
            {
                // The skip filter keeps given-up parts from being picked again. Each spot offers
                // at most one part, and the one nearest the player across all spots wins.
                var rock = Rocks.Find(spot, _radius, out var p, _skipped.ContainsKey);
                if (rock == null) continue;

                float d = Senses.FlatDistance(at, Rocks.ClosestPoint(p, at));
                if (d < bestDist) { best = rock; part = p; bestDist = d; }
            }
            return best;
        }

        /// <summary>A part is given up on after three tries, or at once when the failure won't change.</summary>
        private void Refused(Collider part, Result result)
        {
            // A part seen for the first time starts at 0, so its first failure stores 1 and the
            // third reaches MaxTries.
            _tries.TryGetValue(part, out int t);
            _tries[part] = ++t;

            if (Final.Contains(result.Code) || t >= MaxTries) _skipped[part] = Skips.Reason(result);
        }

        public override string ToString() => $"clear_rocks around {_spots.Count} spot(s)";
    }
}
