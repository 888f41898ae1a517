/*
 * Mines one rock, or one collider part of it, with the pickaxe in hand. Begin checks the tool and
 * its tier and points HitCounter at the rock's object. Tick alternates between starting a swing
 * and watching it, comparing the hit count taken at the start to tell whether that swing landed.
 * Before each swing it turns to face the aim point and picks a pitch by simulating the swing's
 * rays through BestAim, Simulate and FirstHit. HitCounter is static and follows one target at a
 * time, so End stops it, and a later Start replaces the target.
 */
using System.Collections.Generic;
using AutoVerk.Engine;
using AutoVerk.Game;
using HarmonyLib;
using UnityEngine;

namespace AutoVerk.Skills.Basic
{
    /// <summary>
    /// Swing the pickaxe until the rock has no hits left. The skill decides for itself when a swing is
    /// worth making: facing it, with a pickaxe in hand, with stamina, and the swing has to actually land.
    /// </summary>
    public sealed class Mine : Primitive
    {
        /// <summary>
        /// Seconds a requested swing has to show up as an attack before the skill treats it as
        /// over.
        /// </summary>
        private const float StartTimeout = 1f;
        /// <summary>
        /// Seconds a swing that has been seen may go on attacking before the skill stops waiting on
        /// it.
        /// </summary>
        private const float SwingTimeout = 4f;

        /// <summary>How many times turning or starting a swing may fail in a row before giving up.</summary>
        private const int MaxRefusedFrames = 60;
        /// <summary>
        /// Largest angle, in degrees on the ground plane, between the player's forward and the aim
        /// direction that still counts as facing.
        /// </summary>
        private const float FacingSlack = 5f;

        /// <summary>
        /// Layer mask that FirstHit builds on first use and then caches. Zero means it hasn't been
        /// built yet.
        /// </summary>
        private static int _swingMask;

        private readonly Component _rock;
        private readonly GameObject _go;
        private readonly Collider _part;
        private readonly int _maxSwings;
        private readonly string _name;

        private int _swings;
        /// <summary>
        /// Consecutive frames that failed to turn or to start a swing. It is reset in Begin and
        /// after each swing that starts.
        /// </summary>
        private int _refused;
        /// <summary>
        /// HitCounter.Hits at the moment the current swing started. It is compared after the swing
        /// ends to see whether the swing landed.
        /// </summary>
        private int _hitsBefore;
        private bool _swinging;
        /// <summary>
        /// Set once InAttack has been seen for the current swing. This switches the wait from
        /// StartTimeout to SwingTimeout.
        /// </summary>
        private bool _sawSwing;
        /// <summary>
        /// Elapsed at the moment the current swing was started.
        /// </summary>
        private double _swingAt;
        /// <summary>
        /// Pitch chosen by BestAim, kept while the swing plays so the look direction holds the same
        /// aim.
        /// </summary>
        private float _pitch;

        /// <summary>
        /// The whole rock, or just one part of it. With a part, the swing is aimed at that part and the
        /// skill is done once that part is destroyed or switched off.
        /// </summary>
        public Mine(Component rock, Collider part = null, int maxSwings = 40)
        {
            _rock = rock;
            _go = rock != null ? rock.gameObject : null;
            _part = part;
            _maxSwings = maxSwings;
            _name = Rocks.Name(rock);
        }

        /// <summary>The rock is destroyed, or the part it was given is destroyed or switched off.</summary>
        private bool Down
        {
            // ReferenceEquals separates "no part given" from a part whose object was destroyed,
            // which Unity's overloaded == reports as null. Only a destroyed or inactive part
            // counts as down. With no part given, only the rock's destruction counts.
            get { return _rock == null || (!ReferenceEquals(_part, null) && (_part == null || !_part.gameObject.activeInHierarchy)); }
        }

        /// <summary>The part's centre if a part was given, otherwise the rock's centre.</summary>
        private Vector3 AimPoint
        {
            // This is Unity's null test, so a destroyed part falls back to the rock's centre.
            get { return _part != null ? _part.bounds.center : Senses.Center(_rock); }
        }

        protected override Result Begin()
        {
            // Plain reference test. A null rock fails as not found, while a destroyed rock gets
            // past this check and fails in Down as gone.
            if (ReferenceEquals(_rock, null))
            {
                return Result.Fail("not_found", "nothing to mine");
            }
            if (Down)
            {
                return Result.Fail("gone", _name + " is gone");
            }

            ItemDrop.ItemData tool = Senses.InHand();
            if (!Senses.IsPickaxe(tool))
            {
                return Result.Fail("no_tool", "no pickaxe in hand");
            }
            int tier = Rocks.Tier(_rock);
            // Example: a rock of tier 2 turns away a pickaxe whose m_toolTier is 1, but accepts
            // tier 2 or higher.
            if (tool.m_shared.m_toolTier < tier)
            {
                return Result.Fail("no_tool",
                    string.Format("the {0} can't break {1}, it needs tier {2}",
                        Senses.ItemId(tool), _name, tier));
            }

            // Resets the shared hit count to zero and points it at this rock's object.
            HitCounter.Start(_go);
            _swinging = false;
            _refused = 0;
            return Result.Running;
        }

        protected override Result Tick()
        {
            Player player = Senses.Player;

            if (_swinging)
            {
                if (!Down)
                {
                    // Keeps the view on the aim point during the swing, as long as something is
                    // still standing to aim at.
                    Body.LookAt(AimPoint, _pitch);
                }
                bool attacking = player.InAttack();
                if (attacking)
                {
                    _sawSwing = true;
                }
                // Seconds since the swing was requested, checked against both timeouts below.
                double swung = Elapsed - _swingAt;

                // The swing may start a frame or more after it was asked for, so until it has been
                // seen it gets a second; once seen, wait for it to end, up to the swing timeout.
                if ((!_sawSwing && swung < StartTimeout) || (attacking && swung < SwingTimeout))
                {
                    return Result.Running;
                }
                _swinging = false;

                // The swing is over. If the rock still stands and nothing was hit, stop here rather
                // than keep swinging into the ground.
                if (!Down && HitCounter.Hits == _hitsBefore)
                {
                    return Result.Fail("missed", string.Format(
                        "swing {0} didn't hit {1}; stopped so it doesn't dig", _swings, _name));
                }
            }

            // Reached on the first tick and again right after each finished swing. A rock broken
            // by the last swing succeeds here before the miss check is needed again.
            if (Down)
            {
                Report = string.Format("{0} swing(s)", _swings);
                return Result.Success;
            }

            ItemDrop.ItemData tool = Senses.InHand();
            if (!Senses.IsPickaxe(tool))
            {
                return Result.Fail("no_tool", "the pickaxe is no longer in hand");
            }
            Attack attack = tool.m_shared.m_attack;

            // Checked only between swings, so the last allowed swing is always watched to its end
            // before this fails.
            if (_swings >= _maxSwings)
            {
                return Result.Fail("timeout", string.Format(
                    "{0} still stands after {1} swings", _name, _swings));
            }
            // Stamina is checked before every swing, using the cost of the pickaxe's own attack.
            if (!player.HaveStamina(attack.m_attackStamina))
            {
                return Result.Fail("no_stamina", string.Format(
                    "stamina {0:0}, a swing needs {1:0}", player.GetStamina(), attack.m_attackStamina));
            }

            // Turn to face it first.
            Vector3 point = AimPoint;
            // Facing only compares directions on the ground plane, so y is dropped. A near-zero
            // vector, from standing almost on the aim point, skips the turn.
            Vector3 toRock = point - player.transform.position;
            toRock.y = 0f;
            if (toRock.sqrMagnitude > 0.0001f
                && Vector3.Angle(player.transform.forward, toRock) > FacingSlack)
            {
                // Frames spent turning count toward the same limit as refused swings. After
                // MaxRefusedFrames of either in a row, the skill fails.
                if (++_refused > MaxRefusedFrames)
                {
                    return Result.Fail("refused", "couldn't turn to " + _name);
                }
                Body.LookAt(point, false);
                Status = "turning to " + _name;
                return Result.Running;
            }

            // RockRays of zero means no pitch in the sweep had any ray reach the rock.
            Aim aim = BestAim(player, attack);
            if (aim.RockRays == 0)
            {
                // Ground-plane distance to the nearest surface of the rock or part. It separates
                // "out of reach" from "something in the way".
                float standing = Senses.FlatDistance(player.transform.position,
                    Rocks.NearestSurface(Rocks.Colliders(_rock, _part), player.transform.position));
                if (standing > attack.m_attackRange)
                {
                    return Result.Fail("too_far", string.Format(
                        "{0} is {1:0.0} m away, the swing reaches {2:0.0} m", _name, standing,
                        attack.m_attackRange));
                }
                // When no pitch reaches the rock, BestAim keeps the first pitch it tried, -40
                // degrees. Blocker then names what that swing hit most often, or the ground if
                // nothing else was hit.
                return Result.Fail("missed", "no swing from here reaches " + _name + ", "
                    + (aim.Blocker ?? "the ground") + " is in the way");
            }

            _pitch = aim.Pitch;
            Body.LookAt(point, _pitch);
            Status = string.Format("mining {0} (swing {1})", _name, _swings + 1);
            // A refused attack leaves _swinging false, so the next tick checks facing and aim
            // again and retries.
            if (!Body.Attack())
            {
                if (++_refused > MaxRefusedFrames)
                {
                    return Result.Fail("refused", "the game wouldn't start a swing");
                }
                return Result.Running;
            }

            // The swing has started. The hit count is recorded here so the check after the swing
            // sees only this swing's hits.
            _refused = 0;
            _swings++;
            _swinging = true;
            _sawSwing = false;
            _swingAt = Elapsed;
            _hitsBefore = HitCounter.Hits;
            return Result.Running;
        }

        protected override void End()
        {
            // Clears the target only if HitCounter still follows this rock, so a later Start for
            // another rock is left alone.
            HitCounter.Stop(_go);
        }

        public override string ToString()
        {
            return "mine " + _name;
        }

        /// <summary>
        /// Try pitches from -40 to 70 degrees and keep the one whose simulated swing hits the rock
        /// best. Several spread rays per pitch rather than one.
        /// </summary>
        private Aim BestAim(Player player, Attack attack)
        {
            // The sweep tries 23 pitches: -40, -35, and so on up to 70. The 0.1 slack keeps 70 in
            // the loop despite float steps. The first pitch is kept as a fallback.
            Aim best = null;
            for (float pitch = -40f; pitch <= 70f + 0.1f; pitch += 5f)
            {
                Aim aim = Simulate(player, attack, pitch);
                // A later pitch replaces the best only if it reaches the rock and either the best
                // doesn't or it scores higher. Ties keep the lower pitch.
                if (best == null || aim.RockRays > 0 && (best.RockRays == 0 || aim.Score > best.Score))
                {
                    best = aim;
                }
            }
            return best;
        }

        private Aim Simulate(Player player, Attack attack, float pitch)
        {
            Transform body = player.transform;
            Vector3 facing = body.forward;
            // The facing vector is tilted about the body's right axis, and only the tilt's
            // vertical part is kept, together with the flat facing. RotateTowards then limits the
            // result to m_maxYAngle away from the facing.
            Vector3 pitched = Quaternion.AngleAxis(pitch, body.right) * facing;
            Vector3 aimed = new Vector3(facing.x, pitched.y, facing.z).normalized;
            Vector3 attackDir = Vector3.RotateTowards(facing, aimed,
                Mathf.Deg2Rad * attack.m_maxYAngle, 10f);

            // Rays start at the attack's origin joint on the visual model when it is named and
            // found, otherwise at the player's root. The start is raised by m_attackHeight and
            // shifted sideways by m_attackOffset.
            Transform origin = string.IsNullOrEmpty(attack.m_attackOriginJoint) ? null
                : Utils.FindChild(player.GetVisual().transform, attack.m_attackOriginJoint,
                    default(Utils.IterativeSearchType));
            Vector3 pos = (origin != null ? origin : body).position
                + Vector3.up * attack.m_attackHeight
                + body.right * attack.m_attackOffset;
            // The swing direction in body space, so each ray's rotation is applied relative to the
            // player.
            Vector3 local = body.InverseTransformDirection(attackDir);

            Aim aim = new Aim { Pitch = pitch };
            Dictionary<string, int> others = new Dictionary<string, int>();
            float half = attack.m_attackAngle / 2f;
            // One ray every 4 degrees across the attack angle. For a 90 degree attack that is -45,
            // -41, and so on up to 43, which is 23 rays. A vertical swing spreads the rays by
            // pitch and a horizontal one by yaw; any other type repeats the centre ray.
            for (float a = -half; a <= half; a += 4f)
            {
                Quaternion rayRot = attack.m_attackType == Attack.AttackType.Vertical
                    ? Quaternion.Euler(a, 0f, 0f)
                    : attack.m_attackType == Attack.AttackType.Horizontal
                        ? Quaternion.Euler(0f, -a, 0f) : Quaternion.identity;
                RaycastHit? first = FirstHit(player, pos, body.TransformDirection(rayRot * local),
                    attack, attackDir);
                if (first == null)
                {
                    continue;
                }

                Collider collider = first.Value.collider;
                GameObject hit = Projectile.FindHitObject(collider);
                // A hit counts for the rock if the resolved hit object is the rock or sits under
                // it, or the collider itself sits under the rock's transform.
                if (hit == _go || (hit != null && hit.transform.IsChildOf(_go.transform))
                    || collider.transform.IsChildOf(_go.transform))
                {
                    aim.RockRays++;
                    // A ray on the given part also adds to PartRays, so it counts twice in Score.
                    if (_part != null && collider == _part)
                    {
                        aim.PartRays++;
                    }
                    continue;
                }
                // Terrain colliders carry a Heightmap, and those count as ground.
                if (collider.GetComponent<Heightmap>() != null)
                {
                    aim.GroundRays++;
                    continue;
                }

                aim.OtherRays++;
                string name = hit != null ? Utils.GetPrefabName(hit) : collider.name;
                // Other hits are tallied by prefab name, or by collider name when no hit object is
                // resolved.
                others[name] = others.TryGetValue(name, out int count) ? count + 1 : 1;
            }

            // Picks the name hit most often. On a tie, the first one enumerated stays.
            foreach (var pair in others)
            {
                if (aim.Blocker == null || pair.Value > others[aim.Blocker])
                {
                    aim.Blocker = pair.Key;
                }
            }
            return aim;
        }

        /// <summary>
        /// The first thing a swing ray would land on: nearest first, skipping the player's own
        /// colliders and, for a swing narrower than 180 degrees, anything behind the swing direction.
        /// </summary>
        private static RaycastHit? FirstHit(Player player, Vector3 origin, Vector3 dir,
            Attack attack, Vector3 attackDir)
        {
            if (_swingMask == 0)
            {
                _swingMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "piece_nonsolid", "terrain", "vehicle");
            }

            float range = attack.m_attackRange;
            // A ray width of zero or less casts thin rays. Otherwise it casts a sphere of that
            // radius, with the distance shortened by the radius so the sphere's front reaches no
            // farther than the range.
            RaycastHit[] hits = attack.m_attackRayWidth <= 0f
                ? Physics.RaycastAll(origin, dir, range, _swingMask, QueryTriggerInteraction.Ignore)
                : Physics.SphereCastAll(origin, attack.m_attackRayWidth, dir,
                    Mathf.Max(0f, range - attack.m_attackRayWidth), _swingMask,
                    QueryTriggerInteraction.Ignore);
            // Hits are sorted nearest first, because the loop below takes the first one that
            // passes its tests.
            System.Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));

            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }
                // A zero hit.point stands in for the hit position. In its place the code uses
                // ClosestPoint from the origin, or the ray's far end for a MeshCollider.
                Vector3 p = hit.point == Vector3.zero
                    ? (hit.collider is MeshCollider ? origin + dir * range : hit.collider.ClosestPoint(origin))
                    : hit.point;
                // For swings narrower than 180 degrees, hits at or behind the plane through the
                // origin, perpendicular to the swing direction, are skipped.
                if (attack.m_attackAngle < 180f && Vector3.Dot(p - origin, attackDir) <= 0f)
                {
                    continue;
                }
                return hit;
            }
            return null;
        }

        private sealed class Aim
        {
            public float Pitch;
            public int RockRays;
            public int PartRays;
            public int GroundRays;
            public int OtherRays;
            public string Blocker;

            public float Score
            {
                // Rock rays add one and part rays one more. Ground rays subtract one and other
                // rays two. Example: 6 rock rays (2 of them on the part), 1 ground ray and 1 other
                // ray give 6 + 2 - 1 - 2 = 5.
                get { return RockRays + PartRays - GroundRays - 2f * OtherRays; }
            }
        }
    }

    /// <summary>
    /// Counts the hits the local player lands on the rock being mined, so a swing that missed can be
    /// told from one that landed.
    /// </summary>
    [HarmonyPatch]
    internal static class HitCounter
    {
        /// <summary>
        /// Hits on the current target since the last Start. Stop doesn't clear it, so the value
        /// stays readable after a run.
        /// </summary>
        public static int Hits { get; private set; }

        private static GameObject _target;

        public static void Start(GameObject target)
        {
            _target = target;
            Hits = 0;
        }

        public static void Stop(GameObject target)
        {
            if (ReferenceEquals(_target, target))
            {
                _target = null;
            }
        }

        /// <summary>
        /// Harmony patches the Damage method of all three rock types with the same Prefix.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.Damage));
            yield return AccessTools.Method(typeof(MineRock), nameof(MineRock.Damage));
            yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.Damage));
        }

        /// <summary>
        /// Runs before Damage on every call. It counts only hits made by the local player on the
        /// current target, and does nothing when there is no target.
        /// </summary>
        private static void Prefix(MonoBehaviour __instance, HitData hit)
        {
            if (_target == null || __instance.gameObject != _target)
            {
                return;
            }
            if (hit != null && hit.GetAttacker() == Player.m_localPlayer)
            {
                Hits++;
            }
        }
    }
}
