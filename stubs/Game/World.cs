// Stand-in for the game Valheim's content and a world to play in, so the mod runs here: a small
// catalog of prefabs (seeds and their sapling, the crop, berries, stones, wood, a rock, a big rock of
// three parts, a tree, a monster, the tools and weapons) and the scene around the player that the
// example and the tests use.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class World
{
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        ["item_stone"] = "Stone", ["item_wood"] = "Wood", ["item_raspberries"] = "Raspberries", ["item_carrot"] = "Carrot",
        ["item_carrotseeds"] = "Carrot seeds", ["item_club"] = "Club", ["item_axe_stone"] = "Stone axe",
        ["item_pickaxe_antler"] = "Antler pickaxe", ["item_hammer"] = "Hammer", ["item_cultivator"] = "Cultivator",
        ["rock"] = "Rock", ["enemy_greyling"] = "Greyling",
    };

    /// <summary>
    /// A new scene: the managers, the catalog, flat ground, the local player at the origin facing +z
    /// with its pack, and (when <paramref name="layout"/>) the things around it.
    /// </summary>
    public static Player Create(string worldName = "Meadows", bool layout = true)
    {
        Host.Reset();
        Menu.Visible = InventoryGui.Visible = Minimap.Visible = StoreGui.Visible = Hud.PieceSelectionVisible = Console.Visible = false;
        Floating.WaterLevel = -1000f;
        var managers = new GameObject("_GameMain");
        managers.AddComponent<ZNet>().m_worldName = worldName;
        var scene = managers.AddComponent<ZNetScene>();
        var db = managers.AddComponent<ObjectDB>();
        managers.AddComponent<ZoneSystem>();
        managers.AddComponent<MessageHud>();
        managers.AddComponent<Console>();
        Localization.instance = new Localization();
        foreach (var w in Words) Localization.instance.m_words[w.Key] = w.Value;
        Catalog(scene, db);

        Ground(new Vector3(0, -0.5f, 0), new Vector3(200, 1, 200));
        var player = MakePlayer(db);
        if (layout) Layout();
        return player;
    }

    public static GameObject Prefab(string name) => ZNetScene.instance.m_prefabs.First(p => p.name == name);

    /// <summary>A copy of a catalog prefab standing at a point.</summary>
    public static GameObject Spawn(string prefab, Vector3 at) => Object.Instantiate(Prefab(prefab), at, Quaternion.identity);

    /// <summary>A piece of terrain, top face at center.y + size.y / 2.</summary>
    public static GameObject Ground(Vector3 center, Vector3 size)
    {
        var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        ground.transform.position = center;
        ground.AddComponent<BoxCollider>().size = size;
        ground.AddComponent<Heightmap>();
        return ground;
    }

    /// <summary>
    /// Straight ahead: the rock, the tree and the calm monster, each a step to the side of the line;
    /// off to the left the raspberry bushes with the alerted monster beside them; to the right the
    /// ripe carrots and loose stone and wood; one stone where a small field from the start puts a spot;
    /// behind on the right the big rock.
    /// </summary>
    private static void Layout()
    {
        Spawn("rock1", new Vector3(1.6f, 0, 6));
        Spawn("Beech1", new Vector3(-1.6f, 0, 11));
        Spawn("Greyling", new Vector3(1.6f, 0, 16));
        foreach (var at in new[] { new Vector3(-8, 0, 3), new Vector3(-9, 0, 4.5f), new Vector3(-8, 0, 6) })
            Spawn("RaspberryBush", at);
        Spawn("Greyling", new Vector3(-10, 0, 4.5f)).GetComponent<MonsterAI>().m_alerted = true;
        Spawn("Pickable_Carrot", new Vector3(4, 0, 2));
        Spawn("Pickable_Carrot", new Vector3(4.8f, 0, 2.8f));
        Spawn("Pickable_Stone", new Vector3(0, 0, 1.65f));
        Spawn("Pickable_Stone", new Vector3(5, 0, -3));
        Spawn("Pickable_Branch", new Vector3(3, 0, -4));
        Spawn("Wood", new Vector3(-3, 0, -3));
        Spawn("___rock_large", new Vector3(5, 0, -8));
    }

    private static Player MakePlayer(ObjectDB db)
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.AddComponent<PlayerController>();
        var player = go.AddComponent<Player>();
        player.m_name = "Player";
        player.m_faction = Character.Faction.Players;
        player.m_health = 100f;
        var body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0, 0.9f, 0);
        body.radius = 0.3f;
        body.height = 1.8f;
        player.m_eye = new GameObject("Eye").transform;
        player.m_eye.SetParent(go.transform, false);
        player.m_eye.localPosition = new Vector3(0, 1.6f, 0);
        player.m_visual = new GameObject("Visual");
        player.m_visual.transform.SetParent(go.transform, false);
        foreach (var (item, count) in new[] { ("Cultivator", 1), ("Hammer", 1), ("PickaxeAntler", 1), ("AxeStone", 1), ("Club", 1), ("CarrotSeeds", 10), ("Wood", 10) })
            Give(player, item, count);
        return player;
    }

    /// <summary>Puts items of a catalog id into the player's pack.</summary>
    public static void Give(Player player, string item, int count)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(item);
        var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_stack = count;
        player.GetInventory().AddItem(data);
    }

    // ---- the catalog ---------------------------------------------------------------------------

    private static void Catalog(ZNetScene scene, ObjectDB db)
    {
        GameObject Item(string name, string word, ItemDrop.ItemData.ItemType type, int stack, float weight)
        {
            var go = Thing(name, "item", new Vector3(0.3f, 0.3f, 0.3f));
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$" + word, m_itemType = type, m_maxStackSize = stack, m_weight = weight };
            db.m_items.Add(go);
            return go;
        }

        ItemDrop.ItemData.SharedData Weapon(GameObject item, Attack.AttackType swing, float stamina, HitData.DamageTypes damage, int tier = 0)
        {
            var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_damages = damage;
            shared.m_toolTier = tier;
            shared.m_attack = new Attack { m_attackType = swing, m_attackStamina = stamina, m_attackRange = 2.2f, m_attackAngle = swing == Attack.AttackType.Vertical ? 30 : 90, m_attackRayWidth = 0.3f };
            return shared;
        }

        var stone = Item("Stone", "item_stone", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        var wood = Item("Wood", "item_wood", ItemDrop.ItemData.ItemType.Material, 50, 2f);
        var raspberry = Item("Raspberry", "item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f);
        var carrot = Item("Carrot", "item_carrot", ItemDrop.ItemData.ItemType.Consumable, 50, 0.3f);
        var seeds = Item("CarrotSeeds", "item_carrotseeds", ItemDrop.ItemData.ItemType.Material, 100, 0.1f);
        Weapon(Item("Club", "item_club", 0, 1, 2f), Attack.AttackType.Horizontal, 8, new HitData.DamageTypes { m_blunt = 20 });
        Weapon(Item("AxeStone", "item_axe_stone", 0, 1, 2f), Attack.AttackType.Horizontal, 8, new HitData.DamageTypes { m_slash = 5, m_chop = 10 });
        Weapon(Item("PickaxeAntler", "item_pickaxe_antler", 0, 1, 2f), Attack.AttackType.Vertical, 10, new HitData.DamageTypes { m_pierce = 3, m_pickaxe = 10 });

        var sapling = Thing("sapling_carrot", "piece_nonsolid", radius: 0.1f);
        var crop = Thing("Pickable_Carrot", "Default_small", radius: 0.15f);
        Pickable(crop, carrot, 0);
        var piece = sapling.AddComponent<Piece>();
        piece.m_name = "$item_carrot";
        piece.m_cultivatedGroundOnly = true;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = seeds.GetComponent<ItemDrop>(), m_amount = 1 } };
        var plant = sapling.AddComponent<Plant>();
        plant.m_growRadius = 0.5f;
        plant.m_grownPrefabs = new[] { crop };

        var cultivate = Thing("cultivate", null, Vector3.zero);
        cultivate.AddComponent<Piece>().m_name = "$piece_cultivate";
        cultivate.AddComponent<TerrainOp>().m_settings.m_paintType = TerrainModifier.PaintType.Cultivate;
        var floor = Thing("wood_floor", "piece", new Vector3(2, 0.2f, 2), new Vector3(0, 0.1f, 0));
        floor.AddComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 1 } };

        foreach (var (tool, word, pieces) in new[] { ("Cultivator", "item_cultivator", new[] { cultivate, sapling }), ("Hammer", "item_hammer", new[] { floor }) })
        {
            var shared = Item(tool, word, ItemDrop.ItemData.ItemType.Tool, 1, 2f).GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_buildPieces = new PieceTable { m_pieces = pieces.ToList() };
            shared.m_attack = new Attack { m_attackType = Attack.AttackType.None, m_attackStamina = 5 };
        }

        Pickable(Thing("RaspberryBush", "Default_small", radius: 0.5f, center: new Vector3(0, 0.5f, 0)), raspberry, 300);
        Pickable(Thing("Pickable_Stone", "Default_small", radius: 0.15f), stone, 0);
        Pickable(Thing("Pickable_Branch", "Default_small", new Vector3(1, 0.1f, 0.1f)), wood, 0);

        var rock = Thing("rock1", "static_solid", new Vector3(1.4f, 1.2f, 1.4f), new Vector3(0, 0.6f, 0)).AddComponent<MineRock>();
        rock.m_name = "$rock";
        Thing("Beech1", "Default", new Vector3(0.6f, 4, 0.6f), new Vector3(0, 2, 0)).AddComponent<TreeBase>();
        var bigRock = Thing("___rock_large", "static_solid").AddComponent<MineRock5>();
        for (var i = -1; i <= 1; i++)
        {
            var part = new GameObject("part" + (i + 2)) { layer = bigRock.gameObject.layer };
            part.transform.SetParent(bigRock.transform, false);
            part.transform.localPosition = new Vector3(i * 1.3f, 0, 0);
            var box = part.AddComponent<BoxCollider>();
            box.size = new Vector3(1.2f, 1.6f, 1.2f);
            box.center = new Vector3(0, 0.8f, 0);
        }

        var monster = Thing("Greyling", "character", Vector3.zero);
        var body = monster.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0, 0.9f, 0);
        body.height = 1.8f;
        var greyling = monster.AddComponent<Character>();
        greyling.m_name = "$enemy_greyling";
        greyling.m_health = 40f;
        monster.AddComponent<MonsterAI>();

        scene.m_prefabs.AddRange(db.m_items.Concat(new[] { sapling, crop, cultivate, floor }));
        scene.m_prefabs.AddRange(new[] { "RaspberryBush", "Pickable_Stone", "Pickable_Branch", "rock1", "___rock_large", "Beech1", "Greyling" }
            .Select(n => Assets[n]));
    }

    private static readonly Dictionary<string, GameObject> Assets = new Dictionary<string, GameObject>();

    /// <summary>A catalog prefab on a layer, with a box (size) or a sphere (radius) collider.</summary>
    private static GameObject Thing(string name, string layer, Vector3 size = default, Vector3 center = default, float radius = 0)
    {
        var go = GameObject.Asset(name);
        Assets[name] = go;
        if (layer != null) go.layer = LayerMask.NameToLayer(layer);
        if (radius > 0)
        {
            var sphere = go.AddComponent<SphereCollider>();
            sphere.radius = radius;
            sphere.center = center == default ? new Vector3(0, radius, 0) : center;
        }
        else if (size != Vector3.zero)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center == default ? new Vector3(0, size.y / 2, 0) : center;
        }
        return go;
    }

    private static void Pickable(GameObject go, GameObject item, float respawnMinutes)
    {
        var p = go.AddComponent<Pickable>();
        p.m_itemPrefab = item;
        p.m_respawnTimeMinutes = respawnMinutes;
    }
}
