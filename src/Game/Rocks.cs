using System.Linq;
using UnityEngine;

namespace AutoVerk.Game
{
    /// <summary>
    /// Finds rocks to break: a Destructible, a MineRock or a MineRock5 that a pickaxe can damage.
    /// Rocks that are immune to the pickaxe are skipped.
    /// </summary>
    public static class Rocks
    {
        /// <summary>
        /// Shared by every call to Find. Results past the 64th collider are dropped, and the
        /// contents are only valid until the next Find.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];

        private static int _mask;
        private static int Mask
        {
            get
            {
                // Zero means the mask hasn't been looked up yet. If none of the layers exist, it
                // stays zero and is looked up again on every read.
                if (_mask == 0)
                    _mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
                return _mask;
            }
        }

        /// <summary>The breakable component behind a collider, if it belongs to one.</summary>
        public static Component Breakable(Collider col)
        {
            // Pieces, plants and animals use the same hit pipeline, and smashing one of those to
            // "get to" a rock is never what anyone means.
            if (col.GetComponentInParent<Piece>() || col.GetComponentInParent<Plant>()
                || col.GetComponentInParent<Pickable>() || col.GetComponentInParent<Character>())
                return null;

            // Checked in this order, so a collider under more than one of these components counts
            // as a Destructible first, then a MineRock.
            var destructible = col.GetComponentInParent<Destructible>();
            // A Destructible is passed over when its pickaxe modifier is Ignore as well as Immune.
            if (destructible != null && destructible.m_damages.m_pickaxe != HitData.DamageModifier.Immune
                && destructible.m_damages.m_pickaxe != HitData.DamageModifier.Ignore)
                return destructible;

            var mineRock = col.GetComponentInParent<MineRock>();
            if (mineRock != null && mineRock.m_damageModifiers.m_pickaxe != HitData.DamageModifier.Immune)
                return mineRock;

            var mineRock5 = col.GetComponentInParent<MineRock5>();
            if (mineRock5 != null && mineRock5.m_damageModifiers.m_pickaxe != HitData.DamageModifier.Immune)
                return mineRock5;

            return null;
        }

        public static string Name(Component rock)
        {
            if (rock == null)
                return "the rock";

            // A MineRock5 name is preferred over a MineRock name. Destructibles have none, so they
            // fall through to the prefab name.
            var name = (rock as MineRock5)?.m_name ?? (rock as MineRock)?.m_name;
            if (!string.IsNullOrEmpty(name) && Localization.instance != null)
                return Localization.instance.Localize(name);

            var prefab = Utils.GetPrefabName(rock.transform.root.gameObject);
            // Prefab names that start with three underscores are reported as "Large rock", not
            // shown as they are.
            return prefab.StartsWith("___") ? "Large rock" : prefab;
        }

        /// <summary>The minimum tool tier this rock needs.</summary>
        public static int Tier(Component rock) =>
            (rock as Destructible)?.m_minToolTier ?? (rock as MineRock)?.m_minToolTier
            ?? (rock as MineRock5)?.m_minToolTier ?? 0;

        /// <summary>The nearest breakable rock, and the collider that identifies it.</summary>
        public static Component Find(Vector3 pos, float radius, out Collider part, System.Func<Collider, bool> skip = null)
        {
            Component best = null;
            part = null;
            var bestDistance = float.MaxValue;

            // A vertical capsule from 0.3 below to 1.5 above the position; for pos.y = 10 it spans
            // 9.7 to 11.5.
            int count = Physics.OverlapCapsuleNonAlloc(pos - Vector3.up * 0.3f, pos + Vector3.up * 1.5f,
                radius, Hits, Mask);
            for (var i = 0; i < count; i++)
            {
                var col = Hits[i];
                if (col.isTrigger || !col.enabled)
                    continue;
                if (skip != null && skip(col))
                    continue;

                var rock = Breakable(col);
                if (rock == null)
                    continue;

                // Height is ignored, so a rock above or below counts only by its horizontal gap.
                var d = Senses.FlatDistance(pos, ClosestPoint(col, pos));
                // On a tie the collider found first is kept.
                if (d >= bestDistance)
                    continue;

                bestDistance = d;
                best = rock;
                part = col;
            }
            return best;
        }

        /// <summary>
        /// Where a collider's surface is closest to <paramref name="pos"/>. Rocks are non-convex mesh
        /// colliders, and Collider.ClosestPoint only answers for convex ones — ask it of one anyway
        /// and you get an error and the nearest point of its bounding box instead, which misplaces any
        /// rock that isn't a box.
        /// </summary>
        public static Vector3 ClosestPoint(Collider col, Vector3 pos) =>
            col is MeshCollider { convex: false } ? col.bounds.ClosestPoint(pos) : col.ClosestPoint(pos);

        /// <summary>A rock's colliders, or just the one we got hit through.</summary>
        public static Collider[] Colliders(Component rock, Collider part = null)
        {
            // With a part given, the rock's other colliders are ignored.
            if (part != null)
                return new[] { part };
            return rock.GetComponentsInChildren<Collider>()
                .Where(c => c.enabled && !c.isTrigger).ToArray();
        }

        /// <summary>
        /// The closest point on a rock's actual surface to <paramref name="pos"/>.
        ///
        /// Bounds.ClosestPoint only sees the box that encloses the mesh, and a rock's mesh doesn't fill
        /// that box. Convex colliders answer ClosestPoint themselves; concave mesh colliders are probed
        /// with rays, and fall back on the box when no ray hits.
        /// </summary>
        public static Vector3 NearestSurface(System.Collections.Generic.IEnumerable<Collider> colliders, Vector3 pos)
        {
            var best = (Vector3?)null;
            var bestDistance = float.MaxValue;

            void Consider(Vector3 candidate)
            {
                var d = Senses.FlatDistance(candidate, pos);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = candidate;
                }
            }

            foreach (var col in colliders)
            {
                if (!(col is MeshCollider { convex: false }))
                {
                    Consider(col.ClosestPoint(pos));
                    continue;
                }

                var b = col.bounds;
                var toward = b.center - pos;
                toward.y = 0;
                // Within 0.01 horizontally of the centre there is no direction to normalise, so
                // the rays below would be meaningless.
                if (toward.sqrMagnitude < 0.0001f)
                {
                    // Standing on the pillar: the nearest side is the whole answer.
                    Consider(b.ClosestPoint(pos));
                    continue;
                }

                // Fan rays from the player towards the centre, at seven heights between the bottom
                // of the box and a little above the player. A concave collider has faces the box doesn't.
                var hit = false;
                var yLow = b.min.y + 0.05f;
                // Capped at 2 above the player. For a box spanning y 0 to 10 and pos.y 1, rays run
                // from 0.05 to 3.
                var yHigh = Mathf.Min(b.max.y - 0.05f, pos.y + 2f);
                for (var level = 0; level <= 6; level++)
                {
                    // When the box is too flat for the range to open (yHigh <= yLow), all seven
                    // levels use the box's centre height.
                    var from = new Vector3(pos.x, yHigh > yLow ? Mathf.Lerp(yLow, yHigh, level / 6f) : b.center.y, pos.z);
                    // 25 angles times 7 levels gives up to 175 raycasts per concave collider.
                    for (float angle = -60f; angle <= 60f; angle += 5f)
                    {
                        var dir = Quaternion.Euler(0, angle, 0) * toward.normalized;
                        if (col.Raycast(new Ray(from, dir), out var hitInfo, 50f))
                        {
                            Consider(hitInfo.point);
                            hit = true;
                        }
                    }
                }
                if (!hit)
                    Consider(b.ClosestPoint(pos));
            }

            // With no colliders, the position itself is returned.
            return best ?? pos;
        }
    }
}
