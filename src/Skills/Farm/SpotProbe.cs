/*
 * Classifies a tile position for farming and finds the tools that work on it. Water is checked
 * first. Otherwise Probe overlaps a capsule around the point and ranks what it finds: an unpicked
 * pickable, then a growing plant, then a solid blocker. With none of these, it reads the terrain's
 * cultivated state. The other methods scan the inventory and build menus for the cultivate piece
 * and for the piece that places a given sapling.
 */
using AutoVerk.Game;
using UnityEngine;

namespace AutoVerk.Skills.Farm
{
    /// <summary>
    /// What is at a point, and which inventory piece does what.
    /// </summary>
    public static class SpotProbe
    {
        /// <summary>
        /// Masks built on first use and then cached. Zero marks one that hasn't been built yet.
        /// </summary>
        private static int _solid;
        private static int _withItems;

        private static int Solid
        {
            get
            {
                return _solid != 0 ? _solid
                    : _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                        "piece_nonsolid");
            }
        }

        private static int WithItems
        {
            // Solid layers plus the item layer. Only colliders on the Solid layers can become
            // blockers.
            get { return _withItems != 0 ? _withItems : _withItems = Solid | LayerMask.GetMask("item"); }
        }

        /// <summary>
        /// Shared buffer for the overlap. Colliders beyond its 64 slots are not seen.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];

        /// <param name="spacing">
        /// The plot's tile spacing. The probe's radius shrinks with it, up to 0.4 m.
        /// </param>
        public static SpotState Probe(Vector3 pos, float spacing, PlantData plant,
            out Component on, out string what)
        {
            const float footHeight = 0.3f;
            const float headHeight = 1.5f;

            if (Senses.UnderLiquid(pos))
            {
                on = null;
                what = "water";
                return SpotState.Water;
            }

            // Example: a spacing of 0.5 gives a radius of 0.225 m, and any spacing above about
            // 0.89 m caps it at 0.4 m.
            float radius = Mathf.Min(0.4f, spacing * 0.45f);
            // The capsule runs from 0.3 m below the point to 1.5 m above it.
            int n = Physics.OverlapCapsuleNonAlloc(pos - Vector3.up * footHeight,
                pos + Vector3.up * headHeight, radius, Hits, WithItems);

            Plant sapling = null;
            Pickable pickable = null;
            string blocker = null;
            for (int i = 0; i < n; i++)
            {
                Collider c = Hits[i];
                // Colliders belonging to characters or dropped items never affect the result.
                if (c.GetComponentInParent<Character>() != null
                    || c.GetComponentInParent<ItemDrop>() != null)
                {
                    continue;
                }

                Pickable pick = c.GetComponentInParent<Pickable>();
                if (pick != null)
                {
                    // A picked pickable is skipped entirely and doesn't fall through to the
                    // blocker test.
                    if (!pick.GetPicked())
                    {
                        // Only the first unpicked pickable and the first plant are kept, so
                        // overlap order decides between several.
                        pickable = pickable ?? pick;
                    }
                    continue;
                }

                Plant grown = c.GetComponentInParent<Plant>();
                if (grown != null)
                {
                    sapling = sapling ?? grown;
                    continue;
                }

                // Anything else on a solid layer blocks the spot; characters and dropped items don't.
                if ((1 << c.gameObject.layer & Solid) != 0)
                {
                    // A blocker is named through Rocks when it belongs to something breakable,
                    // otherwise by its root object's prefab name.
                    blocker = blocker
                        ?? (Rocks.Breakable(c) is Component breakable ? Rocks.Name(breakable)
                            : Utils.GetPrefabName(c.transform.root.gameObject));
                }
            }

            if (pickable != null)
            {
                on = pickable;
                what = Utils.GetPrefabName(pickable.gameObject);
                // A pickable this plant grows into means planted, another crop means the spot is
                // taken, and anything else is a loose pickable.
                return plant.Grown.Contains(what) ? SpotState.Planted
                    : PlantData.IsCrop(what) ? SpotState.Taken : SpotState.Loose;
            }
            if (sapling != null)
            {
                on = sapling;
                what = Utils.GetPrefabName(sapling.gameObject);
                // A growing plant counts as planted only if its prefab name equals this plant's
                // sapling.
                return what == plant.Sapling ? SpotState.Planted : SpotState.Taken;
            }

            on = null;
            what = blocker;
            if (blocker != null)
            {
                return SpotState.Blocked;
            }

            Heightmap ground = Heightmap.FindHeightmap(pos);
            // Cultivated only when a heightmap is found under the point and reports it cultivated;
            // otherwise the spot is empty.
            return ground != null && ground.IsCultivated(pos) ? SpotState.Cultivated : SpotState.Empty;
        }

        /// <summary>The cultivator in the inventory, whatever the game is currently holding.</summary>
        public static ItemDrop.ItemData FindCultivator()
        {
            foreach (ItemDrop.ItemData item in Senses.Player.GetInventory().GetAllItems())
            {
                // An item counts as a cultivator if its build menu holds a cultivate piece. The
                // null-conditional access skips items without shared data or a menu.
                if (CultivatePiece(item?.m_shared?.m_buildPieces) == null)
                {
                    continue;
                }
                // Items without durability always qualify. Others need durability above zero, so a
                // broken cultivator is passed over for a later one.
                if (!item.m_shared.m_useDurability || item.m_durability > 0f)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>The cultivate piece on a build menu, whichever slot it sits in.</summary>
        public static Piece CultivatePiece(PieceTable table)
        {
            if (table == null)
            {
                return null;
            }
            foreach (GameObject go in table.m_pieces)
            {
                Piece piece = go != null ? go.GetComponent<Piece>() : null;
                TerrainOp op = piece != null ? piece.GetComponent<TerrainOp>() : null;
                // The piece is found by its terrain operation painting Cultivate, not by slot or
                // name.
                if (op != null && op.m_settings.m_paintType == TerrainModifier.PaintType.Cultivate)
                {
                    return piece;
                }
            }
            return null;
        }

        /// <summary>The piece that places this plant, found on whatever tool has it.</summary>
        public static Piece SaplingPiece(PieceTable table, PlantData plant)
        {
            if (table == null)
            {
                return null;
            }
            foreach (GameObject go in table.m_pieces)
            {
                // Matched by object name against the plant's sapling name. A match without a Piece
                // component returns null.
                if (go != null && go.name == plant.Sapling)
                {
                    return go.GetComponent<Piece>();
                }
            }
            return null;
        }
    }
}
