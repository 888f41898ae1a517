using System;
using System.Collections.Generic;
using System.Linq;
using AutoVerk.Engine;
using AutoVerk.Game;
using AutoVerk.Skills.Basic;
using UnityEngine;

namespace AutoVerk.Skills.Farm
{
    /// <summary>
    /// Plants a whole field: tills every spot still to be tilled, sows every unsown one, and
    /// keeps going until they're all planted, a step keeps failing, or it runs out of seeds.
    /// Picking up loose stones on the way is on by default.
    /// </summary>
    /// <remarks>
    /// Mining rocks is off by default. When on, the rocks on the field are broken before any
    /// spot is planted.
    /// </remarks>
    public sealed class PlantField : Composite
    {
        // What usually fails on a spot won't pass on a second try: never cultivatable, no room,
        // hit from where the walk ran out of path. A fourth try is the player's time.
        private const int MaxTries = 3;

        // Walks to a spot that don't get there before the spot is given up.
        private const int MaxReachTries = 3;

        /// <summary>
        /// Distance behind the spot, along its path direction, where the player stands to work it.
        /// </summary>
        private const float StandBack = 1f;
        private const float CloseEnoughMin = 0.5f;
        private const float CloseEnoughMax = 2.5f;

        private static readonly HashSet<string> SpotRefusals = new HashSet<string>
        {
            // The game has said no to the ground itself; another try won't change that.
            "no_space", "no_build_zone"
        };

        private readonly string _seed;
        private readonly string _fieldName;
        private readonly int _count;
        private readonly int _line;
        private readonly bool _staggered;
        private readonly bool _pickStones;
        private readonly bool _mineRocks;
        private readonly Dictionary<int, string> _skipped = new Dictionary<int, string>();
        private readonly Dictionary<int, int> _tries = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _reachTries = new Dictionary<int, int>();

        public PlantField(string seed, string fieldName = null, int count = 20, int line = 10,
            bool staggered = true, bool pickStones = true, bool mineRocks = false)
        {
            _seed = seed;
            // An empty name counts as no name, so a new field is laid out.
            _fieldName = string.IsNullOrEmpty(fieldName) ? null : fieldName;
            _count = count;
            _line = line;
            _staggered = staggered;
            _pickStones = pickStones;
            _mineRocks = mineRocks;
        }

        protected override IEnumerable<Step> Run()
        {
            var field = Choose(out FieldBook book, out PlantData plant, out Result failure);
            if (field == null) { yield return Fail(failure.Code, failure.Detail); yield break; }

            string seed = field.Seed;
            var cultivator = SpotProbe.FindCultivator();
            if (cultivator == null) { yield return Fail("no_tool", "no Cultivator in the inventory"); yield break; }
            if (Senses.Count(seed) == 0) { yield return Fail("no_materials", "no " + seed + " in the inventory"); yield break; }

            // A new field is saved only after the tool and seed checks pass, so nothing is saved
            // when there's nothing to plant. A saved field lets a later run find it by name.
            if (!book.Fields.Contains(field))
            {
                string saved = Save(book, field);
                if (saved != null) { yield return Fail("refused", saved); yield break; }
            }

            List<Spot> spots = field.Spots();
            Subject = Senses.ItemName(plant.Crop) + " · field " + field.Name;
            // The again line names the field, so a rerun tops up this field rather than laying out
            // another.
            AgainLine = "plant field=\"" + field.Name + "\" stones=" + (_pickStones ? "yes" : "no") +
                        " rocks=" + (_mineRocks ? "yes" : "no");
            AgainLabel = "Fill the rest";

            string rocks = null;
            if (_mineRocks)
            {
                SetFact("Rocks", "breaking the ones on the field");
                // Spots under liquid are left out of rock clearing.
                var clear = new ClearRocks(spots.Select(s => Fields.Ground(field, s)).Where(p => !Senses.UnderLiquid(p)), RockRadius(plant));
                yield return Do(clear);
                rocks = clear.Report;
                SetFact("Rocks", rocks);
            }

            int planted = 0;
            bool outOfSeeds = false;
            int steps = 0;
            // Caps the passes so the run always ends, even when a spot keeps coming back unplanted
            // without being skipped, as after a stamina rest. With 20 spots the cap is 20 × 3 × 3
            // = 180 passes.
            while (steps < field.Count * MaxTries * MaxReachTries)
            {
                steps++;

                Spot? nearest = Nearest(field, spots, plant, out SpotState state, out Component on, out Vector3 pos);
                if (nearest == null) break;
                Spot spot = nearest.Value;
                string where = "spot " + (spot.Index + 1);

                SetFact("Spot", (spot.Index + 1) + " of " + field.Count);
                SetFact("Planted", planted.ToString());
                SetFact("Skipped", _skipped.Count.ToString());
                SetFact("Seeds left", Senses.Count(seed).ToString());

                if (state == SpotState.Loose)
                {
                    if (!_pickStones)
                    {
                        // With stone pickup off, a stone-covered spot is skipped at once, with no
                        // tries.
                        _skipped[spot.Index] = Utils.GetPrefabName(on.gameObject) + " on it";
                        continue;
                    }

                    Status = "picking up the " + Utils.GetPrefabName(on.gameObject) + " on " + where;
                    yield return Try(new MoveTo(on, 1.5f));
                    if (!Last.Ok)
                    {
                        // Until the third failed walk to this spot, the spot stays eligible and
                        // may be picked again. On the third, the whole run stops with that walk's
                        // failure, not just this spot.
                        if (!GaveUp(spot)) continue;
                        Summarize(field, plant, planted, outOfSeeds, rocks);
                        yield return Fail(Last.Code, "can't get to spot " + (spot.Index + 1) + ": " + Last.Detail);
                        yield break;
                    }

                    // The spot is probed afresh on the next pass. A refused pickup counts one try
                    // toward MaxTries.
                    yield return Try(new Interact(on));
                    if (!Last.Ok) Refused(spot, Last);
                    continue;
                }

                // This is checked after stones are handled, so stones still get picked up with no
                // seeds left. The run stops rather than till ground it can't sow.
                if (Senses.Count(seed) == 0) { outOfSeeds = true; break; }

                string action = state == SpotState.Empty ? "tilling " + where : "sowing " + where;
                Status = "taking out the Cultivator for " + where;
                yield return Do(new Equip(cultivator));
                // Rests when there isn't enough stamina for one cultivator swing.
                if (!Senses.Player.HaveStamina(cultivator.m_shared.m_attack.m_attackStamina))
                    yield return Try(new Rest());

                // The player stands behind the spot, against its path direction, scaled by
                // StandBack.
                Vector3 stand = pos - new Vector3((float)spot.PathX, 0, (float)spot.PathZ) * StandBack;
                float standoff = Senses.FlatDistance(Senses.Player.transform.position, stand);
                // Already within 0.5 of the stand point means no walk is needed.
                if (standoff > CloseEnoughMin)
                {
                    yield return Try(new MoveTo(stand, 0.35f, name: where));
                    float reach = Senses.FlatDistance(Senses.Player.transform.position, pos);
                    // A failed walk that still ended between 0.5 and 2.5 from the spot is close
                    // enough, and the place is tried anyway. Ending nearer than 0.5 or farther
                    // than 2.5 counts as a reach try.
                    if (!Last.Ok && (reach < CloseEnoughMin || reach > CloseEnoughMax))
                    {
                        // Stands that never reach the spot: a rock or tree beside it the spacing
                        // leaves no room to walk past. Give the spot up after a few goes, rather
                        // than going around again forever — the spacing doesn't shrink on a retry.
                        if (!GaveUp(spot)) continue;
                        Summarize(field, plant, planted, outOfSeeds, rocks);
                        yield return Fail(Last.Code, "can't get to spot " + (spot.Index + 1) + ": " + Last.Detail);
                        yield break;
                    }
                }

                Piece piece = state == SpotState.Empty
                    ? SpotProbe.CultivatePiece(Senses.BuildPieces())
                    : SpotProbe.SaplingPiece(Senses.BuildPieces(), plant);
                if (piece == null) { yield return Fail("no_tool", "the " + Senses.ItemId(cultivator) + " can't plant " + seed); yield break; }

                Status = action;
                yield return Try(new Place(piece, pos));
                if (Last.Ok)
                {
                    // A successful place on empty ground only tills it, so it is still logged as a
                    // try with "not_cultivated". The next pass finds the spot Cultivated and sows
                    // it. Tillings share the try count with failed sowings, so a spot that has to
                    // be tilled three times is skipped as "won't stay cultivated".
                    if (state == SpotState.Cultivated) planted++;
                    else Refused(spot, Result.Fail("not_cultivated", "the ground won't stay cultivated"));
                    continue;
                }

                // Running out of materials only means out of seeds while sowing. While tilling it
                // is handled as an ordinary refusal below.
                if (Last.Code == "no_materials" && state == SpotState.Cultivated) { outOfSeeds = true; break; }
                // A stamina failure rests and retries without counting a try, so only the pass cap
                // bounds it.
                if (Last.Code == "no_stamina") { yield return Try(new Rest()); continue; }
                Refused(spot, Last);
            }

            Summarize(field, plant, planted, outOfSeeds, rocks);
        }

        private void Summarize(Field field, PlantData plant, int planted, bool outOfSeeds, string rocks)
        {
            // Found over again rather than counted as it goes: the player could have tilled
            // or put down a sapling by hand in between, and that's worth noticing too.
            int plantedNow = 0;
            Markers.Hide();
            foreach (Spot spot in field.Spots())
            {
                Vector3 at = Fields.Ground(field, spot);
                if (SpotProbe.Probe(at, (float)field.Spacing, plant, out Component _, out string _) == SpotState.Planted)
                {
                    plantedNow++;
                }
                else if (_skipped.ContainsKey(spot.Index))
                {
                    Markers.Pole(at, Markers.Blocked, "spot " + (spot.Index + 1));
                }
            }

            ClearFacts();
            // "just now" shows only when some spots were already planted. For example, 12 planted
            // now with 8 this run gives "12 of 20 spots, 8 just now".
            SetFact("Planted", plantedNow + " of " + field.Count + " spots" +
                (planted < plantedNow ? ", " + planted + " just now" : ""));
            if (_skipped.Count > 0) SetFact("Skipped", SkippedText());
            if (rocks != null) SetFact("Rocks", rocks);

            string seed = Senses.ItemName(field.Seed);
            Headline = outOfSeeds ? "Stopped: out of " + seed.ToLowerInvariant()
                : plantedNow == field.Count ? "Field planted" : null;
            Advice = _skipped.Count > 0 ? "Skipped spots are marked in the world." : null;
            // With every spot planted there is nothing left to fill, so no again line.
            if (plantedNow == field.Count) AgainLine = null;

            Report = string.Join(" · ", new[] { Headline }.Where(h => h != null)
                .Concat(Facts.Select(f => f.Key + ": " + f.Value)));
        }

        private string SkippedText()
        {
            var why = _skipped.GroupBy(s => s.Value).OrderByDescending(g => g.Count()).ToList();
            string total = _skipped.Count + " spot" + (_skipped.Count == 1 ? "" : "s");
            // One reason gives "3 spots, in the water". Several give "5 spots: 3 can't reach, 2 in
            // the water", most common first.
            if (why.Count == 1) return total + ", " + why[0].Key;
            return total + ": " + string.Join(", ", why.Select(g => g.Count() + " " + g.Key));
        }

        public override string ToString() => _fieldName == null ? "plant " + _seed : "plant " + _fieldName;

        // ---- The UI's read of the form ------------------------------------

        /// <summary>The rows the form's two numbers add up to, or none while either one is missing or ignored.</summary>
        public static int? Rows(FormValues v)
        {
            float? count = v.Number("count");
            float? line = v.Number("line");
            if (!count.HasValue || !line.HasValue || count < 1 || line < 1) return null;
            // The line is capped at the count. For example, count 25 and line 10 make 3 rows, and
            // count 5 and line 10 make 1.
            return (int)Math.Ceiling(count.Value / Math.Min(line.Value, count.Value));
        }

        /// <summary>One line on what the field is a field of, or of the one being topped up, and what to look out for.</summary>
        public static FormSummary Summary(FormValues v)
        {
            string existing = v.Text("field");
            string seed;
            int count;
            string shape;
            if (existing != "")
            {
                Field field = Fields.Load(out string _)?.Find(existing);
                if (field == null) return new FormSummary { Text = existing, Warning = "There's no such field in this world" };
                seed = field.Seed;
                count = field.Count;
                PlantData plant = PlantData.ForSeed(seed);
                shape = "Fill up " + field.Name + " · " + count + " × " + (plant != null ? Senses.ItemName(plant.Crop) : seed);
            }
            else
            {
                seed = v.Item("seed");
                // A missing count reads as 0.
                count = (int)v.Number("count").GetValueOrDefault();
                PlantData plant = PlantData.ForSeed(seed);
                int? rows = Rows(v);
                shape = count + " × " + (plant != null ? Senses.ItemName(plant.Crop) : "?") +
                    (rows != null ? " · " + rows + " " + v.Text("layout") + " row" + (rows == 1 ? "" : "s") : "") +
                    " · new field";
            }

            // Building ignores a spot it can't reach or can't grow there — water, a rock under
            // one, stone the field won't touch — but the player only learns that spot by spot,
            // down at it. Say so up front rather than have them lose faith with a done field.
            string warning = null;
            // Only the first warning that applies is shown, in this order.
            int stock = string.IsNullOrEmpty(seed) ? 0 : Senses.Count(seed);
            if (SpotProbe.FindCultivator() == null) warning = "No Cultivator in your pack";
            else if (string.IsNullOrEmpty(seed)) warning = "No seeds in your pack";
            else if (stock == 0) warning = "No " + Senses.ItemName(seed).ToLowerInvariant() + " in your pack";
            else if (v.Bool("rocks") && Senses.Pickaxe() == null)
                warning = "No pickaxe: it stops at the first rock";
            else if (existing == "" && stock < count) warning = "Only " + stock + " seeds: " + (count - stock) + " spots stay empty";
            else if (existing != "" && stock < count) warning = "Only " + stock + " seeds for " + count + " spots";
            return new FormSummary { Text = shape, Warning = warning };
        }

        /// <summary>What the spots are like, from where the player is.</summary>
        public string Preview()
        {
            Markers.Hide();
            Field field = Choose(out FieldBook book, out PlantData plant, out Result failure);
            if (field == null) return failure.Detail;

            float rock = RockRadius(plant);
            int open = 0, rockHere = 0, blocked = 0, done = 0;
            foreach (Spot spot in field.Spots())
            {
                Vector3 at = Fields.Ground(field, spot);
                SpotState state = SpotProbe.Probe(at, (float)field.Spacing, plant, out Component _, out string _);
                // Rocks are looked for only on spots that could still be planted. Blocked is
                // included so a spot blocked by a rock shows as clearable when mining is on.
                bool hasRock = (state == SpotState.Empty || state == SpotState.Cultivated || state == SpotState.Blocked) &&
                    Rocks.Find(at, rock, out Collider _) != null;
                Color colour;
                if (state == SpotState.Planted) { colour = Markers.Done; done++; }
                else if (hasRock) { colour = _mineRocks ? Markers.Clear : Markers.Blocked; if (_mineRocks) rockHere++; else blocked++; }
                else if (state == SpotState.Loose && _pickStones) { colour = Markers.Clear; rockHere++; }
                else if (state == SpotState.Empty || state == SpotState.Cultivated) { colour = Markers.Free; open++; }
                else { colour = Markers.Blocked; blocked++; }
                Markers.Pole(at, colour, "spot " + (spot.Index + 1));
            }

            // The ready count is always shown, even at 0.
            var bits = new List<string> { Tinted(open + " ready", Markers.Free) };
            if (rockHere > 0) bits.Add(Tinted(rockHere + " to clear first", Markers.Clear));
            if (blocked > 0) bits.Add(Tinted(blocked + " to skip", Markers.Blocked));
            if (done > 0) bits.Add(Tinted(done + " planted already", Markers.Done));
            return string.Join(" · ", bits);
        }

        private static string Tinted(string text, Color color) => "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";

        private Field Choose(out FieldBook book, out PlantData plant, out Result failure)
        {
            plant = null;
            failure = null;

            book = Fields.Load(out string refused);
            if (book == null) { failure = Result.Fail("refused", refused); return null; }

            Field existing = _fieldName != null ? book.Find(_fieldName) : null;
            if (_fieldName != null && existing == null)
            {
                failure = Result.Fail("not_found", "no field " + _fieldName + " in this world");
                return null;
            }

            // A saved field's own seed wins over the seed given here.
            string seed = existing?.Seed ?? _seed;
            plant = PlantData.ForSeed(seed);
            if (plant == null) { failure = Result.Fail("not_found", string.IsNullOrEmpty(seed) ? "choose a seed" : "nothing plantable uses " + seed); return null; }
            if (existing != null) return existing;

            // The line is capped at the count the same way as in Rows, so the form's row count
            // matches the layout.
            Field laid = Fields.LayOut(book.NextName(plant.Crop), plant, _count, Math.Min(_line, _count), _staggered);
            string invalid = laid.Validate();
            if (invalid != null) { failure = Result.Fail("refused", invalid); return null; }

            return laid;
        }

        /// <summary>
        /// For example, a grow radius of 0.25 still clears stones within 0.4.
        /// </summary>
        private static float RockRadius(PlantData plant)
        {
            // Grow radius says where the neighbouring plants won't go; either way a stone right
            // next to where something will be sown is worth being out of the way.
            return Mathf.Max(plant.GrowRadius, 0.4f);
        }

        /// <summary>Nearest spot still to be planted right, that hasn't been given up on.</summary>
        private Spot? Nearest(Field field, List<Spot> spots, PlantData plant, out SpotState state, out Component on, out Vector3 pos)
        {
            Spot? best = null;
            float bestDistance = float.MaxValue;
            state = SpotState.Empty;
            on = null;
            pos = Vector3.zero;

            Vector3 here = Senses.Player.transform.position;
            foreach (Spot spot in spots)
            {
                // Once skipped, a spot is never reconsidered for the rest of this run.
                if (_skipped.ContainsKey(spot.Index)) continue;

                Vector3 at = Fields.Ground(field, spot);
                // Water, taken and blocked spots are recorded as skipped during the scan, even
                // when they aren't the nearest.
                SpotState probed = SpotProbe.Probe(at, (float)field.Spacing, plant, out Component onSpot, out string what);
                if (probed == SpotState.Planted) continue;   // already planted

                if (probed == SpotState.Water) { _skipped[spot.Index] = "in the water"; continue; }
                if (probed == SpotState.Taken || probed == SpotState.Blocked)
                {
                    _skipped[spot.Index] = what + " on it";
                    continue;
                }

                float distance = Senses.FlatDistance(here, at);
                // On equal distance the earlier spot in the list is kept.
                if (distance >= bestDistance) continue;

                best = spot;
                bestDistance = distance;
                state = probed;
                on = onSpot;
                pos = at;
            }
            return best;
        }

        private void Refused(Spot spot, Result result)
        {
            // Ground the game refuses is given up at once; anything else after a few tries.
            _tries.TryGetValue(spot.Index, out int tries);
            _tries[spot.Index] = ++tries;
            // The first refusal of this kind skips the spot. Any other failure skips it on the
            // third try.
            if (SpotRefusals.Contains(result.Code) || tries >= MaxTries)
                _skipped[spot.Index] = Skips.Reason(result);
        }

        /// <summary>True once a spot has been walked to too many times without getting there.</summary>
        private bool GaveUp(Spot spot)
        {
            _reachTries.TryGetValue(spot.Index, out int tries);
            _reachTries[spot.Index] = ++tries;
            // True on the third call for the same spot.
            return tries >= MaxReachTries;
        }

        private static string Save(FieldBook book, Field field)
        {
            // The field is added before saving is tried. If the save throws, the entry stays in
            // this book's list.
            book.Fields.Add(field);
            try { Fields.Save(book); return null; }
            catch (Exception e) { return "can't save the field: " + e.Message; }
        }
    }

    /// <summary>How a spot that can't be planted is explained at the end.</summary>
    internal static class Skips
    {
        public static string Reason(Result result)
        {
            switch (result.Code)
            {
                case "stuck":
                case "timeout":
                case "too_far":
                case "water_in_path":
                    return "can't reach";
                case "no_space": return "no room to grow";
                case "no_build_zone": return "no-build zone";
                case "not_cultivated": return "won't stay cultivated";
                case "missed": return "can't hit it from there";
                // Codes not listed fall back to the detail, or the code when there is no detail.
                default: return result.Detail ?? result.Code;
            }
        }

        public static bool IsWalk(Result result) => result.Code == "stuck" || result.Code == "water_in_path";

        /// <summary>One line on which spots came out how, for a list of what didn't.</summary>
        public static string Grouped<T>(IEnumerable<KeyValuePair<T, string>> skipped, Func<T, string> name) =>
            string.Join("; ", skipped.GroupBy(s => s.Value).OrderByDescending(g => g.Count())
                .Select(g => string.Join(", ", g.GroupBy(s => name(s.Key)).Select(n =>
                    n.Count() > 1 ? n.Key + " ×" + n.Count() : n.Key)) + " (" + g.Key + ")"));
    }
}
