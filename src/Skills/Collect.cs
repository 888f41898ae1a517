using System.Collections.Generic;
using System.Linq;
using AutoVerk.Engine;
using AutoVerk.Game;
using AutoVerk.Skills.Basic;

namespace AutoVerk.Skills
{
    /// <summary>
    /// Picks up the items lying around you: everything, or one kind.
    /// A drop it fails to pick up is skipped from then on.
    /// </summary>
    public sealed class Collect : Composite
    {
        /// <summary>A pass that spreads things out could pick up one after another forever; a nearby pile won't reach this.</summary>
        private const int MaxDrops = 100;

        private readonly float _radius;
        private readonly HashSet<string> _items;          // null: anything at all
        /// <summary>
        /// A drop that failed once stays here, and Wanted filters it out, so the next pass moves on
        /// instead of retrying it.
        /// </summary>
        private readonly HashSet<ItemDrop> _skipped = new HashSet<ItemDrop>();

        /// <summary>One thing, or none at all.</summary>
        public Collect(float radius = 10f, string item = null)
            : this(radius, string.IsNullOrEmpty(item) ? null : new[] { item }) { }

        /// <summary>What the plants give: a handful of prefab names, or none at all. A pile with nothing in it picks up nothing.</summary>
        public Collect(float radius, IEnumerable<string> items)
        {
            _radius = radius;
            // The names are copied into a set, so duplicates collapse to one.
            _items = items == null ? null : new HashSet<string>(items);
        }

        private bool Wanted(ItemDrop d) => !d.IsPiece() && !_skipped.Contains(d)
            && (_items == null || _items.Contains(Utils.GetPrefabName(d.gameObject)));

        /// <summary>
        /// Counts stack sizes across the whole inventory, so "picked up" is a difference of totals:
        /// 12 before and 17 now shows 5. Anything used up or dropped in the meantime lowers the
        /// figure.
        /// </summary>
        private static int Carried() => Senses.Player.GetInventory().GetAllItems().Sum(i => i.m_stack);

        protected override IEnumerable<Step> Run()
        {
            int before = Carried();
            Subject = $"{(_items == null ? "Everything" : string.Join(", ", _items.Select(Senses.ItemName)))} · within {_radius:0} m";

            for (int pass = 0; pass < MaxDrops; pass++)
            {
                SetFact("Picked up", (Carried() - before).ToString());
                // The row only exists while something was refused; it and its count
                // appear and leave together, or the numbers go out of step with it.
                if (_skipped.Count > 0) SetFact("Skipped", _skipped.Count.ToString());

                var drop = Senses.Nearest<ItemDrop>(_radius, Wanted);
                if (drop == null) break;

                Status = "picking up " + Senses.ItemName(Utils.GetPrefabName(drop.gameObject));

                yield return Try(new MoveTo(drop));
                // Unity's equality makes a destroyed object compare equal to null, which is what
                // this catches.
                if (drop == null) continue;   // It picked itself up along the way.

                // When the walk failed, Last is still the failed move, and the check below skips
                // the drop without interacting.
                if (Last.Ok) yield return Try(new Interact(drop));

                // Still there, so nothing moved it and going again changes nothing.
                if (drop != null && !Last.Ok) _skipped.Add(drop);
            }

            SetFact("Picked up", (Carried() - before).ToString());
            if (_skipped.Count > 0) SetFact("Skipped", $"{_skipped.Count}, out of reach or too heavy");

            Report = $"{Carried() - before} item(s) picked up" +
                     (_skipped.Count > 0 ? $", {_skipped.Count} skipped" : "");
        }

        public override string ToString()
            => _items == null ? "collect" : "collect " + string.Join(", ", _items);
    }
}
