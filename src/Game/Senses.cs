using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AutoVerk.Game
{
    /// <summary>
    /// Everything the mod can perceive about the game world.
    /// </summary>
    public static class Senses
    {
        /// <summary>
        /// Null when there is no local player. Most members below use it without checking.
        /// </summary>
        public static Player Player => Player.m_localPlayer;

        public static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0;
            b.y = 0;
            return Vector3.Distance(a, b);
        }

        /// <summary>The nearest object of a type within a radius, optionally matching a predicate.</summary>
        public static T Nearest<T>(float radius, Func<T, bool> match = null) where T : Component
        {
            var me = Player;
            if (me == null)
                return null;
            var pos = me.transform.position;

            T best = null;
            // Starting at the radius means only closer candidates are considered. Distance is full
            // 3D here, unlike FlatDistance.
            var bestDist = radius;
            // Scans every loaded object of the type on each call.
            foreach (var candidate in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
            {
                var d = Vector3.Distance(pos, candidate.transform.position);
                // A candidate at exactly the best distance replaces it, so the last one found wins
                // ties. The predicate runs only on candidates that pass this test.
                if (d > bestDist)
                    continue;
                if (match != null && !match(candidate))
                    continue;
                best = candidate;
                bestDist = d;
            }
            return best;
        }

        /// <summary>
        /// Throws when there is no local player.
        /// </summary>
        public static float EyeDistance(Vector3 point) =>
            Vector3.Distance(Player.m_eye.position, point);

        /// <summary>
        /// Everything a target occupies, as one box: the enabled, solid colliders of the target and
        /// its children.
        /// </summary>
        public static Bounds Bounds(Component target)
        {
            // With no solid collider, the result is a zero-size box at the transform's position.
            var bounds = new Bounds(target.transform.position, Vector3.zero);
            var seen = false;
            foreach (var col in target.GetComponentsInChildren<Collider>())
            {
                if (col.isTrigger || !col.enabled)
                    continue;
                // The first collider replaces the starting box rather than growing it, so the
                // transform's position isn't forced inside.
                if (seen)
                    bounds.Encapsulate(col.bounds);
                else
                    bounds = col.bounds;
                seen = true;
            }
            return bounds;
        }

        /// <summary>
        /// Where to aim for a target: the centre of a character, or the middle of its colliders for
        /// anything else.
        /// </summary>
        public static Vector3 Center(Component target) =>
            target is Character character ? character.GetCenterPoint() : Bounds(target).center;

        /// <summary>The closest point on anything the mod can aim at. Cheap, and never blocked by line of sight.</summary>
        public static Vector3 NearestPoint(Component target, Vector3 from) => Bounds(target).ClosestPoint(from);

        /// <summary>What an item is called in the world, for log lines.</summary>
        public static string ItemName(string id)
        {
            // Falls back to the raw id whenever the item, its name or localisation isn't
            // available.
            if (string.IsNullOrEmpty(id) || ObjectDB.instance == null)
                return id;
            var prefab = ObjectDB.instance.GetItemPrefab(id);
            var name = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
            return string.IsNullOrEmpty(name) ? id
                : Localization.instance != null ? Localization.instance.Localize(name) : id;
        }

        /// <summary>The prefab a piece of inventory is named after — the name every skill refers to items by.</summary>
        public static string ItemId(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;

        /// <summary>The first inventory item with a given id, or null.</summary>
        public static ItemDrop.ItemData FindItem(string id) =>
            Player.GetInventory().GetAllItems().FirstOrDefault(i => ItemId(i) == id);

        /// <summary>How many of an item the player is carrying, across every stack.</summary>
        public static int Count(string id) =>
            Player.GetInventory().GetAllItems().Where(i => ItemId(i) == id).Sum(i => i.m_stack);

        /// <summary>The item in the right hand, whatever it is.</summary>
        public static ItemDrop.ItemData InHand() => GameApi.RightItem(Player);

        /// <summary>A weapon the player can swing at something, rather than wear, shoot, or use to build.</summary>
        public static bool IsMeleeWeapon(ItemDrop.ItemData item)
        {
            // False for a null item and for anything without an attack.
            var shared = item?.m_shared;
            if (shared?.m_attack == null)
                return false;
            var meleeType = shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon
                or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            var swings = shared.m_attack.m_attackType is Attack.AttackType.Horizontal
                or Attack.AttackType.Vertical;
            // Items that deal no damage at all are excluded, even if they swing.
            return meleeType && swings && item.GetDamage().GetTotalDamage() > 0;
        }

        /// <summary>The strongest non-broken melee weapon carried.</summary>
        public static ItemDrop.ItemData BestWeapon() =>
            Player.GetInventory().GetAllItems()
                .Where(i => IsMeleeWeapon(i) && (!i.m_shared.m_useDurability || i.m_durability > 0))
                .OrderByDescending(i => i.GetDamage().GetTotalDamage())
                .FirstOrDefault();

        /// <summary>A melee item that deals pickaxe damage.</summary>
        public static bool IsPickaxe(ItemDrop.ItemData item) =>
            IsMeleeWeapon(item) && item.m_shared.m_damages.m_pickaxe > 0;

        /// <summary>The best unbroken pickaxe on hand, at or above a minimum tier.</summary>
        public static ItemDrop.ItemData Pickaxe(int tier = 0) =>
            Player.GetInventory().GetAllItems()
                .Where(i => IsPickaxe(i) && i.m_shared.m_toolTier >= tier
                    && (!i.m_shared.m_useDurability || i.m_durability > 0))
                .OrderByDescending(i => i.GetDamage().m_pickaxe)
                .FirstOrDefault();

        /// <summary>The hammer's build table, null when the right hand holds anything else.</summary>
        public static PieceTable BuildPieces() => InHand()?.m_shared?.m_buildPieces;

        /// <summary>Whether the ground at a point is under liquid.</summary>
        public static bool UnderLiquid(Vector3 ground) =>
            Floating.GetLiquidLevel(ground, 1f, LiquidType.All) > ground.y;

        /// <summary>Whether a character is alive and an enemy of the player.</summary>
        public static bool IsEnemy(Character c) =>
            c != null && !c.IsDead() && BaseAI.IsEnemy(c, Player);

        /// <summary>Everything of a type within a radius, unsorted.</summary>
        public static List<T> Around<T>(float radius) where T : Component
        {
            var results = new List<T>();
            // An empty list, not null, when there is no player.
            if (Player == null)
                return results;
            var pos = Player.transform.position;
            // The radius is inclusive.
            foreach (var c in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
                if (Vector3.Distance(pos, c.transform.position) <= radius)
                    results.Add(c);
            return results;
        }

        /// <summary>A reason the player can't safely start acting, or null when they can.</summary>
        public static string Busy(Player p)
        {
            // Only the first matching state is reported, so the ship check comes before the
            // general attached one.
            if (p.IsDead()) return "dead";
            if (p.InCutscene()) return "in a cutscene";
            if (p.IsTeleporting()) return "teleporting";
            if (p.InBed()) return "in bed";
            if (p.IsRiding()) return "riding";
            if (p.IsAttachedToShip()) return "on a ship";
            if (p.IsAttached()) return "attached to something";
            if (p.IsSitting()) return "sitting";
            return null;
        }

        /// <summary>Which menu or dialog has the game's attention instead of the player, or null.</summary>
        public static string OpenMenu()
        {
            // The first open menu in this order is the one reported.
            if (Menu.IsVisible()) return "game menu";
            if (InventoryGui.IsVisible()) return "inventory";
            if (Minimap.IsOpen()) return "map";
            if (Console.IsVisible()) return "console";
            // Chat and TextViewer may not exist yet, so they are null-checked before use.
            if (Chat.instance != null && Chat.instance.HasFocus()) return "chat";
            if (StoreGui.IsVisible()) return "trader";
            if (Hud.IsPieceSelectionVisible()) return "build menu";
            if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return "text";
            // Text input counts as open only while its panel is active.
            if (TextInput.instance != null && TextInput.instance.m_panel != null
                && TextInput.instance.m_panel.activeSelf) return "text input";
            return null;
        }
    }
}
