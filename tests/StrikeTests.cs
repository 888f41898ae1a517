/*
 * These tests cover the swinging skills (strike, mine and BreakRock) run against the example
 * world, plus the fight-back reflex during a gather. They also cover the helpers those skills rely
 * on: Rocks.Find/Breakable and the weapon and pickaxe checks in Senses. Most tests walk the player
 * toward a known object, equip a tool with Run, and compare the outcome string. Some tests reach
 * the results in other ways: Find on the world's objects, the Report text, or the log lines in
 * Shown. Configuration changes are made by rewriting the config file between Unload and Load.
 */
using System.IO;
using System.Linq;
using AutoVerk.Example;
using AutoVerk.Game;
using AutoVerk.Skills;
using UnityEngine;
using Xunit;
using static Tests.ConsoleTests;

namespace Tests
{
    /// <summary>Swinging: strike, mine, the fight-back reflex, and the rules they rest on.</summary>
    public class StrikeTests
    {
        /// <summary>
        /// Returns the first component whose name starts with the given prefix, or null. The search
        /// is unsorted, so when several objects match, which one is returned is not fixed.
        /// </summary>
        private static T Find<T>(string name) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(c => c.name.StartsWith(name));

        /// <summary>
        /// Looks the item up in the player's inventory through Senses.FindItem.
        /// </summary>
        private static ItemDrop.ItemData Item(Driver game, string id) => Senses.FindItem(id);

        [Fact]
        public void StrikeSwingsTheClubUntilTheMonsterIsDead()
        {
            using var game = Game();
            Run(game, "equip item=Club", 0.5);
            // Walking 15 ahead brings the Greyling within the strike radius of 4.
            Run(game, "move_to ahead=15", 5);
            var monster = Find<Character>("Greyling");
            Assert.Equal("ok", Run(game, "strike radius=4", 3));
            Assert.Equal("2 swing(s)", Report(game));
            // Uses == rather than Assert.Null, because Unity's overloaded equality makes a
            // destroyed object compare equal to null while the reference itself stays non-null.
            Assert.True(monster == null);
        }

        [Fact]
        public void StrikeSaysWhyItCannotSwing()
        {
            using var game = Game();
            // Before moving, nothing is near enough to strike.
            Assert.Equal("not_found: nothing to strike", Run(game, "strike", 0.5));
            Run(game, "move_to ahead=15", 5);
            Run(game, "equip item=Hammer", 0.5);
            Assert.Equal("no_tool: no melee weapon in hand", Run(game, "strike", 0.5));
            Run(game, "equip item=Club", 0.5);
            // Using 95 stamina leaves 5, below the 8 one swing costs, so strike refuses within 0.1
            // s.
            game.Player.UseStamina(95);
            Assert.Equal("no_stamina: stamina 5, a swing needs 8", Run(game, "strike", 0.1));
        }

        [Fact]
        public void StrikeATreeWithTheAxeFellsIt()
        {
            using var game = Game();
            Run(game, "equip item=AxeStone", 0.5);
            Run(game, "move_to ahead=10", 4);
            Assert.Equal("ok", Run(game, "strike target=tree", 4));
            Assert.Null(Find<TreeBase>("Beech1"));
        }

        [Fact]
        public void MineBreaksTheRockInReachWithThePickaxe()
        {
            using var game = Game();
            Run(game, "move_to ahead=5", 3);
            Assert.Equal("no_tool: no pickaxe in hand", Run(game, "mine", 0.5));
            Run(game, "equip item=PickaxeAntler", 0.5);
            // Raising the rock's minimum tier to 2 makes the antler pickaxe too weak. The tier is
            // reset to 0 before the real mine.
            Find<MineRock>("rock1").m_minToolTier = 2;
            Assert.Equal("no_tool: the PickaxeAntler can't break Rock, it needs tier 2", Run(game, "mine", 0.5));
            Find<MineRock>("rock1").m_minToolTier = 0;
            Assert.Equal("ok", Run(game, "mine", 6));
            // The log line records the target's name, the outcome and the swing count.
            Assert.Contains("[Info   :AutoVerk] mine Rock → ok · 4 swing(s)", game.Shown);
            Assert.Null(Find<MineRock>("rock1"));
        }

        [Fact]
        public void MineBreaksOnePartOfABigRockAtATime()
        {
            using var game = Game();
            // Places the player beside the large rock so that mine finds it without walking.
            game.Player.transform.position = new Vector3(5, 0, -6.4f);
            Run(game, "equip item=PickaxeAntler", 0.5);
            var rock = Find<MineRock5>("___rock_large");
            Assert.Equal("ok", Run(game, "mine", 6));
            Assert.Contains(game.Shown, l => l.StartsWith("[Info   :AutoVerk] mine Large rock → ok"));
            // The first mine removes one part's collider, leaving part1 and part3. The second mine
            // removes one more, so one mine breaks one part.
            Assert.Equal(new[] { "part1", "part3" }, rock.GetComponentsInChildren<Collider>().Select(c => c.name));
            Assert.Equal("ok", Run(game, "mine", 6));
            Assert.Single(rock.GetComponentsInChildren<Collider>());
        }

        [Fact]
        public void MineWithSomethingInTheWayEndsMissed()
        {
            using var game = Game();
            Run(game, "move_to ahead=5", 3);
            Run(game, "equip item=PickaxeAntler", 0.5);
            // A thin wall between the player and the rock blocks every swing, and the outcome
            // names the blocker.
            Wall(new Vector3(0.6f, 0, 5), new Vector3(3, 6, 0.2f));
            Assert.Equal("missed: no swing from here reaches Rock, Wall is in the way", Run(game, "mine", 3));
        }

        [Fact]
        public void FightBackStepsInWhenTheMonsterComesAndPutsBackWhatWasInHand()
        {
            using var game = Game();
            Run(game, "equip item=Hammer", 0.5);
            game.Type("autoverk run gather plants=@wild");
            var fought = false;
            // Polls for up to 1500 × 0.02 = 30 s, stopping early once the run has an outcome. The
            // fight step is transient, so the path is sampled on every tick and the result is kept
            // in fought.
            for (var i = 0; i < 1500 && game.Mod.Runner.Outcome == null; i++)
            {
                game.Wait(0.02);
                fought |= game.Mod.Runner.Path.Contains("fight Greyling");
            }
            Assert.True(fought);
            Assert.Equal("ok", game.Mod.Runner.Outcome.ToString());
            // Success means the gather still completed with 3 raspberries, no monster is left
            // alerted, and the hammer was put back in hand after the fight.
            Assert.Equal(3, Count(game, "Raspberry"));
            Assert.DoesNotContain(BaseAI.GetAllInstances(), ai => ((MonsterAI)ai).IsAlerted());
            Assert.True(game.Player.IsItemEquiped(Item(game, "Hammer")));
        }

        [Fact]
        public void FightBackSwitchedOffInTheConfigDoesNotStepIn()
        {
            using var game = Game();
            // The config is rewritten between Unload and Load, so the reflex is read as switched
            // off when the mod starts.
            game.Unload();
            var config = Path.Combine(BepInEx.Paths.ConfigPath, "autoverk.cfg");
            File.WriteAllText(config, File.ReadAllText(config).Replace("fight_back = true", "fight_back = false"));
            game.Load();
            Assert.Equal("ok", Run(game, "gather plants=@wild", 30));
            Assert.DoesNotContain(game.Shown, l => l.Contains("fight Greyling"));
            // Without fighting back, the gather still succeeds, but at least one monster stays
            // alerted.
            Assert.Contains(BaseAI.GetAllInstances(), ai => ((MonsterAI)ai).IsAlerted());
        }

        [Fact]
        public void BreakRockNeedsAPickaxeOfTheRocksTier()
        {
            using var game = Game();
            var rock = Find<MineRock>("rock1");
            rock.m_minToolTier = 2;
            // BreakRock run directly words its refusal differently from mine, naming the tier it
            // needs.
            Assert.Equal("no_tool: needs a tier 2 pickaxe", RunSkill(game, new BreakRock(rock), 0.5));
            // Removing the only pickaxe changes the refusal to its absence.
            game.Player.GetInventory().RemoveItem("$item_pickaxe_antler", 1);
            Assert.Equal("no_tool: no pickaxe in the inventory", RunSkill(game, new BreakRock(rock), 0.5));
        }

        [Fact]
        public void BreakRockBlamesTheWalkOverTooFarAndCountsAGoneRockAsDone()
        {
            using var game = Game();
            var rock = Find<MineRock>("rock1");
            // A wall across the way makes the walk toward the rock fail, and BreakRock passes on
            // that stuck outcome.
            var wall = Wall(new Vector3(0, 0, 2.5f), new Vector3(8, 6, 0.2f));
            Assert.StartsWith("stuck:", RunSkill(game, new BreakRock(rock), 8));

            Object.Destroy(wall);
            game.Mod.Runner.Start(new BreakRock(rock));
            game.Wait(0.3);
            // The rock is destroyed while the skill is underway, and the run still ends ok.
            Object.Destroy(rock.gameObject);
            game.Wait(3);
            Assert.Equal("ok", game.Mod.Runner.Outcome.ToString());
        }

        /// <summary>
        /// Starts a skill on the runner directly, without the console, and returns its outcome
        /// after the wait, or null if the skill has not finished.
        /// </summary>
        private static string RunSkill(Driver game, AutoVerk.Engine.Skill skill, double seconds)
        {
            game.Mod.Runner.Start(skill);
            game.Wait(seconds);
            return game.Mod.Runner.Outcome?.ToString();
        }

        [Fact]
        public void RocksFindsOnlyBreakableRocks()
        {
            using var game = Game();
            var rock = Find<MineRock>("rock1");
            // Searching 4 m around the point finds rock1 and returns its own collider as the part.
            Assert.Equal(rock, Rocks.Find(new Vector3(0, 0, 5), 4, out var part));
            Assert.Equal(rock.GetComponent<Collider>(), part);
            // Each pass spawns a fresh rock1 copy with one extra component; any of these makes
            // Breakable reject the collider.
            foreach (var other in new[] { typeof(Piece), typeof(Plant), typeof(Pickable), typeof(Character) })
            {
                var thing = World.Spawn("rock1", new Vector3(20, 0, 20));
                thing.AddComponent(other);
                Assert.Null(Rocks.Breakable(thing.GetComponent<Collider>()));
            }
            // A rock immune to pickaxe damage is no longer found.
            rock.m_damageModifiers.m_pickaxe = HitData.DamageModifier.Immune;
            Assert.Null(Rocks.Find(new Vector3(0, 0, 5), 4, out _));
        }

        [Fact]
        public void SensesTellWeaponsAndPickaxesApart()
        {
            using var game = Game();
            Assert.True(Senses.IsMeleeWeapon(Item(game, "Club")));
            Assert.False(Senses.IsMeleeWeapon(Item(game, "Hammer")));
            Assert.False(Senses.IsMeleeWeapon(null));
            Assert.Same(Item(game, "Club"), Senses.BestWeapon());
            Assert.Same(Item(game, "PickaxeAntler"), Senses.Pickaxe());
            // Pickaxe(1) finds nothing, even though Pickaxe() returns the antler pickaxe.
            Assert.Null(Senses.Pickaxe(1));
            Assert.False(Senses.IsPickaxe(Item(game, "AxeStone")));

            var club = Item(game, "Club");
            // A club that uses durability and has none left is skipped, and the stone axe becomes
            // the best weapon.
            club.m_shared.m_useDurability = true;
            club.m_durability = 0;
            Assert.Same(Item(game, "AxeStone"), Senses.BestWeapon());
        }
    }
}
