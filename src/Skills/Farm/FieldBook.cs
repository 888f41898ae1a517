/*
 * Keeps per-world field plans as text files, lays out new fields from where the player stands,
 * harvests ripe pickables nearby, and looks up planting data by seed. Fields.Load turns the
 * current world's file into a FieldBook through FromText; callers change the book, then
 * Fields.Save writes it back through a temporary file. Gather repeatedly walks to the nearest
 * wanted Pickable and interacts with it, sets aside ones that fail, then collects dropped and
 * loose items and reports what the carried counts rose by. PlantData scans the scene's prefabs to
 * tie seeds to saplings and crops, and caches the results for one ZNetScene instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AutoVerk.Engine;
using AutoVerk.Game;
using BepInEx;
using UnityEngine;

namespace AutoVerk.Skills.Farm
{
    /// <summary>
    /// An ordered list of fields, stored one line per field through Field.ToLine and
    /// Field.FromLine; names are matched without regard to case.
    /// </summary>
    public sealed class FieldBook
    {
        public List<Field> Fields = new List<Field>();

        /// <summary>
        /// Returns the first field whose name matches ignoring case, so with duplicate names the
        /// earlier one wins; null when none matches.
        /// </summary>
        public Field Find(string name) =>
            Fields.FirstOrDefault(f =>
                string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)
            );

        /// <summary>
        /// Always ends with a newline, so an empty book saves as a single "\n".
        /// </summary>
        public string ToText() => string.Join("\n", Fields.Select(f => f.ToLine())) + "\n";

        /// <summary>
        /// Null text reads as empty; any line that Field.FromLine turns into null is dropped
        /// instead of stopping the read.
        /// </summary>
        public static FieldBook FromText(string text) =>
            new FieldBook
            {
                Fields = (text ?? "").Split('\n')
                    .Select(Field.FromLine)
                    .Where(f => f != null)
                    .ToList(),
            };

        // The next free "<crops>-<n>".
        public string NextName(string crop)
        {
            // A null crop gives "fields"; "Carrot" becomes "carrots", while a name already ending
            // in s is kept as it is.
            var plural = (crop ?? "field").ToLowerInvariant();
            if (!plural.EndsWith("s"))
                plural += "s";
            // n is the highest numeric suffix in use: with "carrots-1" and "Carrots-3" it reaches
            // 3, and the result is "carrots-4". Gaps are not reused, and an empty book gives
            // "carrots-1".
            var n = 0;
            // NumberStyles.None rejects signs and spaces, so names like "carrots-a" or
            // "carrots--2" are ignored.
            foreach (var f in Fields)
                if (
                    f.Name.StartsWith(plural + "-", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(
                        f.Name.Substring(plural.Length + 1),
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var k
                    )
                )
                    n = Math.Max(n, k);
            return plural + "-" + (n + 1);
        }
    }

    // The memory, and where it lives.
    public static class Fields
    {
        /// <summary>
        /// Every world's file sits in one folder under the BepInEx config path.
        /// </summary>
        static string Folder => Path.Combine(Paths.ConfigPath, "AutoVerk");

        /// <summary>
        /// Null while no network instance exists; Load and Save both treat that as not being in a
        /// world.
        /// </summary>
        static string WorldName => ZNet.instance == null ? null : ZNet.instance.GetWorldName();

        /// <summary>
        /// Each character that is not a letter, digit, '-' or '_' becomes '_', so "My World" maps
        /// to "My_World.fields.txt"; world names that differ only in such characters share one
        /// file.
        /// </summary>
        static string PathFor(string world) =>
            Path.Combine(
                Folder,
                new string(world.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray())
                    + ".fields.txt"
            );

        /// <summary>
        /// Returns null with error set when there is no world or the read throws; a missing file is
        /// not an error and gives an empty book.
        /// </summary>
        public static FieldBook Load(out string error)
        {
            error = null;
            var world = WorldName;
            if (world == null)
            {
                error = "not in a world";
                return null;
            }
            var file = PathFor(world);
            try
            {
                return File.Exists(file) ? FieldBook.FromText(File.ReadAllText(file)) : new FieldBook();
            }
            catch (Exception e)
            {
                error = "can't read " + file + ": " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Unlike Load, this throws when not in a world instead of reporting an error.
        /// </summary>
        public static void Save(FieldBook book)
        {
            var world = WorldName;
            if (world == null)
                throw new InvalidOperationException("not in a world");
            // The whole book goes into a temporary file first, which is then put in place of the
            // old file in one step instead of rewriting that file directly.
            Directory.CreateDirectory(Folder);
            var path = PathFor(world);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, book.ToText());
            // File.Replace needs an existing destination, so the first save for a world moves the
            // temporary file instead; the null argument keeps no backup.
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
        }

        // Only the plan. The plants stay as they are.
        public static string Delete(string name)
        {
            // Returns a message in every case; a failure from Save is thrown rather than returned.
            var book = Load(out var error);
            if (book == null)
                return error;
            var field = book.Find(name);
            if (field == null)
                return "no field " + name + " in this world";
            // Removes the very instance Find returned, so a second field with the same name stays
            // in the book.
            book.Fields.Remove(field);
            Save(book);
            return "Deleted the field " + name + "; its plants stay.";
        }

        /// <summary>
        /// Yields no names when the book cannot be loaded, and the error text is discarded.
        /// </summary>
        public static IEnumerable<string> Names() => Load(out _)?.Fields.Select(f => f.Name) ?? Enumerable.Empty<string>();

        // The row, laid out here. Where you stand is where the line starts,
        // so you stand where row one is.
        public static Field LayOut(string name, PlantData plant, int count, int lineLength, bool staggered)
        {
            // The field starts at the player's feet and runs along their facing; y is zeroed
            // before normalizing so looking up or down does not tilt the row. Spacing comes from
            // the plant's MinSpacing.
            var body = Senses.Player.transform;
            var f = body.forward;
            f.y = 0;
            f.Normalize();
            return new Field
            {
                Name = name,
                Seed = plant.Seed,
                X = body.position.x,
                Y = body.position.y,
                Z = body.position.z,
                ForwardX = f.x,
                ForwardZ = f.z,
                Count = count,
                LineLength = lineLength,
                Spacing = plant.MinSpacing,
                Staggered = staggered,
            };
        }

        // The ground here, now.
        public static Vector3 Ground(Field field, Spot spot)
        {
            // Starts from the field's recorded height and replaces it with the terrain height at
            // the spot when a ZoneSystem exists.
            var point = new Vector3((float)spot.X, (float)field.Y, (float)spot.Z);
            if (ZoneSystem.instance != null)
                point.y = ZoneSystem.instance.GetGroundHeight(point);
            return point;
        }
    }

    // Gather -- picks up what is ripe now, and shows what that is before you say
    // go.
    public sealed class Gather : Composite
    {
        /// <summary>
        /// Each round of Run handles at most one plant, so a single run tries no more than this
        /// many.
        /// </summary>
        const int MaxPlants = 300;

        /// <summary>
        /// The value given as the item to ask for wild pickables instead of a named item.
        /// </summary>
        public const string Wild = "@wild";

        // `item` is null for anything plantable, `Wild` for the rest of the
        // wilds, or a specific name.
        readonly string _item;
        /// <summary>
        /// The search radius in metres around the player, used for plants, the count of those left,
        /// and the final pickup.
        /// </summary>
        readonly float _radius;

        // Pickables this run gave up on. Each keeps the reason it was
        // skipped, so the report can count the reasons.
        readonly HashSet<Pickable> _skipped = new HashSet<Pickable>();
        /// <summary>
        /// Holds the same keys as _skipped, each mapped to the text from Skips.Reason, so the final
        /// report can group them.
        /// </summary>
        readonly Dictionary<Pickable, string> _reasons =
            new Dictionary<Pickable, string>();

        // `loose` adds the stones and branches lying around with the plants.
        readonly bool _loose;

        /// <summary>
        /// An empty item name is stored as null and means anything plantable.
        /// </summary>
        public Gather(string item, float radius, bool loose = false)
        {
            _item = string.IsNullOrEmpty(item) ? null : item;
            _radius = radius;
            _loose = loose;
        }

        /// <summary>
        /// Tests run in order: no item or being under liquid rules a pickable out; with loose set,
        /// stones and wood match whatever the item is; null asks for pickable plantables; Wild asks
        /// for IsWild; any other value must be a ripe plant whose yield equals the name exactly,
        /// case included.
        /// </summary>
        private static bool Matches(Pickable p, string item, bool loose)
        {
            if (p?.m_itemPrefab == null || !PlantData.Reachable(p))
                return false;
            if (loose && PlantData.IsLoose(p))
                return true;
            if (item == null)
                return p.CanBePicked() && PlantData.IsPlantable(p);
            if (item == Wild)
                return PlantData.IsWild(p);
            return PlantData.IsRipePlant(p) && PlantData.Yield(p) == item;
        }

        /// <summary>
        /// Skipped pickables are never wanted again in this run, so one that fails is not tried
        /// over and over.
        /// </summary>
        bool Wanted(Pickable p) => !_skipped.Contains(p) && Matches(p, _item, _loose);

        static int Carried(string item) => Senses.Count(item);

        public static string What(string item)
        {
            return string.IsNullOrEmpty(item) ? "Everything plantable"
                : item == Wild ? "Everything wild"
                : Senses.ItemName(item);
        }

        /// <summary>
        /// before maps each yield to the carried count seen just before its first pick; the
        /// gathered total is later measured against it, so items already in the pack are not
        /// counted.
        /// </summary>
        protected override IEnumerable<Step> Run()
        {
            Subject = What(_item) + (_loose ? ", stones and wood" : "")
                + " · within " + _radius.ToString("0") + " m";
            AgainLine = "gather plants=\"" + (_item ?? "") + "\" radius=" + _radius.ToString("0")
                + " loose=" + (_loose ? "yes" : "no");
            AgainLabel = "Gather again";
            var before = new Dictionary<string, int>();
            var full = false;
            // Each round refreshes the facts, then picks the nearest wanted plant; the loop ends
            // when none is left, the pack cannot take the next one, or MaxPlants rounds have run.
            for (var round = 0; round < MaxPlants; round++)
            {
                SetFact("Gathered", Total(before).ToString());
                SetFact("Left", Senses.Around<Pickable>(_radius).Count(Wanted).ToString());
                if (_skipped.Count > 0)
                    SetFact("Skipped", _skipped.Count.ToString());
                var plant = Senses.Nearest<Pickable>(_radius, Wanted);
                if (plant == null)
                    break;
                var yield = PlantData.Yield(plant);
                var name = Senses.ItemName(yield);
                // The pack check comes before walking; a full pack also cancels the ground pickup
                // after the loop.
                if (!Senses.Player.GetInventory().CanAddItem(plant.m_itemPrefab, plant.m_amount))
                {
                    full = true;
                    break;
                }
                // Only the first sighting of a yield records its starting count, so later rounds
                // of the same item do not move the baseline.
                if (!before.ContainsKey(yield))
                    before[yield] = Carried(yield);
                Status = PlantData.IsLoose(plant) ? "picking up " + name : "gathering " + name;
                // Interaction is tried only when the move succeeded and the plant still exists;
                // Unity's null check is true for a destroyed object, so a plant removed by picking
                // is not skipped.
                yield return Try(new Skills.Basic.MoveTo(plant, 1.5f));
                if (Last.Ok && plant != null)
                    yield return Try(new Skills.Basic.Interact(plant));
                if (plant != null && !Last.Ok)
                {
                    _skipped.Add(plant);
                    _reasons[plant] = Skips.Reason(Last);
                }
            }
            // After the plants: pick up what they dropped, and the stones and
            // wood if asked.
            var loose = new HashSet<string>(before.Keys);
            // The ground pickup covers every yield this run gathered, plus Stone and Wood when
            // loose is set.
            if (_loose)
                loose.UnionWith(PlantData.LooseItems);
            if (!full && loose.Count > 0)
            {
                // Count what is carried of each new item first, so the total
                // sees only what this picks up.
                foreach (var key in loose.Where(k => !before.ContainsKey(k)).ToList())
                    before[key] = Carried(key);
                Status = "picking up what's on the ground";
                yield return Try(new Collect(_radius, loose));
            }
            // Gathered lists only items whose count rose: with Carrot at 5 before and 12 now it
            // reads "Carrot 7" under the item's display name.
            ClearFacts();
            var total = Total(before);
            SetFact("Gathered",
                total == 0
                    ? "nothing"
                    : total + ": " + string.Join(", ",
                        before.Keys.Where(k => Carried(k) > before[k])
                            .Select(k => Senses.ItemName(k) + " " + (Carried(k) - before[k]))));
            // Reasons are grouped and counted, for example two pickables with the same reason give
            // "2 " followed by that reason.
            if (_skipped.Count > 0)
                SetFact("Skipped", string.Join(", ",
                    _reasons.Values.GroupBy(r => r).Select(g => g.Count() + " " + g.Key)));
            // The headline stays null when something was gathered or skipped and the pack never
            // filled; Report joins any headline with every fact.
            Headline = full ? "Stopped: your pack is full"
                : total == 0 && _skipped.Count == 0 ? "Nothing ripe here" : null;
            Advice = full ? "Empty your pack, then gather again." : null;
            Report = string.Join(" · ",
                new[] { Headline }.Where(h => h != null)
                    .Concat(Facts.Select(f => f.Key + ": " + f.Value)));
        }

        /// <summary>
        /// Each item counts as carried now minus its baseline, with a floor of zero: baselines Wood
        /// 10 and Stone 4 with 15 and 2 carried give 5 + 0 = 5.
        /// </summary>
        static int Total(Dictionary<string, int> before) =>
            before.Sum(b => Math.Max(0, Carried(b.Key) - b.Value));

        // The plants, marked where they grow; the loose ones in their own colour.
        public string Preview()
        {
            // Clears earlier markers, then puts a pole on every wanted pickable, coloured Clear
            // for stones and wood and Free for plants; the returned text uses the same two
            // colours.
            Markers.Hide();
            var found = Senses.Around<Pickable>(_radius).Where(Wanted).ToList();
            var stones = 0;
            foreach (var plant in found)
            {
                var loose = PlantData.IsLoose(plant);
                if (loose)
                    stones++;
                Markers.Pole(
                    plant.transform.position,
                    loose ? Markers.Clear : Markers.Free,
                    Utils.GetPrefabName(plant.gameObject)
                );
            }
            if (found.Count == 0)
                return "Nothing ripe to gather here";
            return "<color=#" + ColorUtility.ToHtmlStringRGB(Markers.Free) + ">"
                + (found.Count - stones) + " plants</color>"
                + (stones > 0 ? " · <color=#" + ColorUtility.ToHtmlStringRGB(Markers.Clear) + ">"
                    + stones + " stones and branches</color>" : "");
        }

        // The form's summary line.
        public static FormSummary Summary(FormValues v)
        {
            // An empty item means anything plantable and a missing radius counts as 0; the
            // full-pack warning tests only the first pickable found.
            var item = v.Item("plants");
            item = item == "" ? null : item;
            var radius = v.Number("radius") ?? 0f;
            var loose = v.Bool("loose");
            var nearby = Senses.Around<Pickable>(radius).Where(
                p => Matches(p, item, loose)
            ).ToList();
            var stones = nearby.Count(PlantData.IsLoose);
            var text = (nearby.Count - stones) + " × " + What(item)
                + (loose ? " · " + stones + " stones and branches" : "")
                + " · within " + radius.ToString("0") + " m";
            string warning = null;
            if (nearby.Count == 0)
                warning = "Nothing ripe to gather here";
            else if (!Senses.Player.GetInventory().CanAddItem(nearby[0].m_itemPrefab, nearby[0].m_amount))
                warning = "Your pack is full";
            return new FormSummary { Text = text, Warning = warning };
        }

        /// <summary>
        /// Names the item only when one was given; Wild appears under its marker value.
        /// </summary>
        public override string ToString() => _item != null ? "gather " + _item : "gather";
    }

    // Plant data: for a seed, the sapling it plants, how far apart those must
    // stand, and what the plant yields when ripe.
    public sealed class PlantData
    {
        /// <summary>
        /// Keyed by seed ignoring case, and null results are stored too, so a seed with no sapling
        /// is not looked up again within the scene.
        /// </summary>
        static readonly Dictionary<string, PlantData> Cache = new Dictionary<string, PlantData>(
            StringComparer.OrdinalIgnoreCase
        );
        /// <summary>
        /// Built on first use by IsCrop and reset by Fresh.
        /// </summary>
        static HashSet<string> _cropPrefabs;
        /// <summary>
        /// The scene instance both caches were filled from; a different instance means they are
        /// stale.
        /// </summary>
        static ZNetScene _cachedFor;

        public string Seed { get; private set; }
        public string Sapling { get; private set; }
        public string Crop { get; private set; }
        public float GrowRadius { get; private set; }
        public float MinSpacing { get; private set; }
        /// <summary>
        /// Prefab names the sapling can grow into.
        /// </summary>
        public HashSet<string> Grown { get; private set; }

        // The carried items that plant something, in name order. A seed
        // nothing can be planted from is not advertised: it could only be
        // chosen and refused.
        public static IEnumerable<string> SeedsCarried()
        {
            // Empty when there is no player; each carried id is listed once, sorted, and only if
            // ForSeed finds a sapling for it.
            if (Senses.Player == null)
                return Enumerable.Empty<string>();
            return Senses
                .Player.GetInventory()
                .GetAllItems()
                .Select(Senses.ItemId)
                .Where(id => id != null && ForSeed(id) != null)
                .Distinct()
                .OrderBy(id => id)
                .ToList();
        }

        // The sapling is the prefab with a Plant that, as a Piece, consumes
        // this seed. A Plant component alone is not enough: the consumed item
        // is what ties it to the seed.
        public static PlantData ForSeed(string seed)
        {
            // Returns null without a scene or for an empty seed.
            if (string.IsNullOrEmpty(seed) || !Fresh())
                return null;
            if (Cache.TryGetValue(seed, out var known))
                return known;
            PlantData found = null;
            // The first prefab that has both a Plant and a Piece listing the seed among its
            // resources wins; the search stops there.
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var plant = prefab == null ? null : prefab.GetComponent<Plant>();
                var piece = prefab == null ? null : prefab.GetComponent<Piece>();
                if (plant == null || piece == null)
                    continue;
                var requirement = piece.m_resources.FirstOrDefault(r =>
                    r.m_resItem != null
                    && string.Equals(
                        r.m_resItem.gameObject.name,
                        seed,
                        StringComparison.OrdinalIgnoreCase
                    )
                );
                if (requirement == null)
                    continue;
                // The crop is the item of the first grown prefab with a Pickable; without one, the
                // seed's own name is used.
                var grown = plant.m_grownPrefabs.Where(g => g != null).ToArray();
                var pickable = grown
                    .Select(g => g.GetComponent<Pickable>())
                    .FirstOrDefault(p => p != null && p.m_itemPrefab != null);
                // Reach is the widest of the sapling and all its grown prefabs, and 0 for those
                // when nothing grows from it.
                var reach = Mathf.Max(
                    Reach(prefab),
                    grown.Select(Reach).DefaultIfEmpty(0f).Max()
                );
                // The spacing: the grow radius plus the widest reach of the
                // sapling or what it grows into, rounded up to 5 cm.
                found = new PlantData
                {
                    Seed = requirement.m_resItem.gameObject.name,
                    Sapling = prefab.name,
                    Crop = pickable != null ? pickable.m_itemPrefab.name : requirement.m_resItem.gameObject.name,
                    GrowRadius = plant.m_growRadius,
                    MinSpacing = Mathf.Ceil((plant.m_growRadius + reach) * 20f) / 20f,
                    Grown = new HashSet<string>(grown.Select(g => g.name)),
                };
                break;
            }
            // The stored seed name is the prefab's own, so its case can differ from the name asked
            // for.
            Cache[seed] = found;
            return found;
        }

        /// <summary>
        /// True for any grown prefab with a Pickable under any Plant in the scene; the set is built
        /// once per scene.
        /// </summary>
        public static bool IsCrop(string prefab)
        {
            if (prefab == null || !Fresh())
                return false;
            if (_cropPrefabs == null)
            {
                _cropPrefabs = new HashSet<string>();
                foreach (var candidate in ZNetScene.instance.m_prefabs)
                {
                    var plant = candidate == null ? null : candidate.GetComponent<Plant>();
                    if (plant == null)
                        continue;
                    foreach (var grown in plant.m_grownPrefabs)
                        if (grown != null && grown.GetComponent<Pickable>() != null)
                            _cropPrefabs.Add(grown.name);
                }
            }
            return _cropPrefabs.Contains(prefab);
        }

        // Anything that will give you an item now: planted crops and wild
        // ones alike.
        public static bool IsRipePlant(Pickable p) =>
            p != null && p.m_itemPrefab != null && p.CanBePicked() && (IsPlantable(p) || IsWild(p));

        /// <summary>
        /// Expects a pickable with an item prefab; callers check that first.
        /// </summary>
        public static string Yield(Pickable p) => p.m_itemPrefab.name;

        /// <summary>
        /// Plantable when the prefab is a known crop, or when the item it gives can itself be
        /// planted.
        /// </summary>
        public static bool IsPlantable(Pickable p) =>
            p?.m_itemPrefab != null
            && (IsCrop(Utils.GetPrefabName(p.gameObject)) || ForSeed(Yield(p)) != null);

        // A wild source: a Pickable that respawns and is not a crop, whose
        // item is a consumable, is harvestable, or is light.
        public static bool IsWild(Pickable p)
        {
            // Pickables that never respawn, have no ItemDrop data, or are plantable are not wild.
            if (p?.m_itemPrefab == null || !p.CanBePicked()
                || p.m_respawnTimeMinutes <= 0f || IsPlantable(p))
                return false;
            var shared = p.m_itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared == null)
                return false;
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable
                || p.m_harvestable || shared.m_weight < LightHerb;
        }

        // Stones and wood lying about, ready to be picked up.
        public static bool IsLoose(Pickable p) =>
            p?.m_itemPrefab != null && p.CanBePicked()
            && LooseItems.Contains(Yield(p));

        public static readonly HashSet<string> LooseItems =
            new HashSet<string> { "Stone", "Wood" };

        /// <summary>
        /// An item weighing less than this counts as wild even when it is neither consumable nor
        /// harvestable.
        /// </summary>
        const float LightHerb = 0.5f;

        /// <summary>
        /// A component counts as reachable only when its position is not under liquid.
        /// </summary>
        public static bool Reachable(Component c) => !Senses.UnderLiquid(c.transform.position);

        // Everything ripe you can gather within reach, by what it yields.
        public static IEnumerable<string> RipeAround(float radius)
        {
            // Empty without a player; lists each yield once, sorted.
            if (Senses.Player == null)
                return Enumerable.Empty<string>();
            return Senses
                .Around<Pickable>(radius)
                .Where(p => IsRipePlant(p) && Reachable(p))
                .Select(Yield)
                .Distinct()
                .OrderBy(x => x)
                .ToList();
        }

        // The caches hold for one scene; a new scene clears them.
        static bool Fresh()
        {
            // Returns false without a scene, so the lookups then report nothing found; a new scene
            // clears both caches before use.
            if (ZNetScene.instance == null)
                return false;
            if (_cachedFor == ZNetScene.instance)
                return true;
            Cache.Clear();
            _cropPrefabs = null;
            _cachedFor = ZNetScene.instance;
            return true;
        }

        // How far the prefab's solid colliders stand out from its pivot,
        // measured on the ground plane.
        static float Reach(GameObject prefab)
        {
            // Inactive children count too; trigger colliders and kinds not listed, such as a mesh
            // collider without a mesh, are left out.
            var reach = 0f;
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger)
                    continue;
                var scale = collider.transform.lossyScale;
                var scaled = Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                float half;
                Vector3 center;
                // half is the collider's horizontal half-width: for spheres and capsules, radius
                // times the larger horizontal scale; for boxes, half the diagonal of the scaled
                // footprint, so a 1 × 1 box gives about 0.707.
                switch (collider)
                {
                    case SphereCollider s:
                        half = s.radius * scaled;
                        center = s.center;
                        break;
                    case CapsuleCollider c:
                        half = c.radius * scaled;
                        center = c.center;
                        break;
                    case BoxCollider b:
                        half = 0.5f * new Vector2(
                            b.size.x * Mathf.Abs(scale.x), b.size.z * Mathf.Abs(scale.z)).magnitude;
                        center = b.center;
                        break;
                    case MeshCollider m when m.sharedMesh != null:
                        var e = m.sharedMesh.bounds.extents;
                        half = new Vector2(e.x * Mathf.Abs(scale.x), e.z * Mathf.Abs(scale.z)).magnitude;
                        center = m.sharedMesh.bounds.center;
                        break;
                    default:
                        continue;
                }
                // The offset runs from the prefab's pivot to the collider's scaled, rotated
                // centre, and only its horizontal part counts towards the reach.
                var offset = collider.transform.position - prefab.transform.position
                    + collider.transform.rotation * Vector3.Scale(center, scale);
                reach = Mathf.Max(reach, new Vector2(offset.x, offset.z).magnitude + half);
            }
            return reach;
        }

    }
}
