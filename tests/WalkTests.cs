/*
 * These tests type the basic skills into the console of the example world and check where the
 * player ends up, the outcome strings, stamina, and inventory counts. Run and Report come from
 * ConsoleTests. Some tests add a wall or spawn an item first to force a stuck, skipped or
 * timed-out result.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Tests.ConsoleTests;

namespace Tests
{
    /// <summary>Walking, equipping, resting and picking up, typed in the console of the example world.</summary>
    public class WalkTests
    {
        [Fact]
        public void MoveToWalksAheadAndRunningGetsThereSooner()
        {
            using var game = Game();
            Assert.Equal("ok", Run(game, "move_to ahead=5", 2));
            // Arrival may land a little short of 5 m ahead, so a range is checked.
            Assert.InRange(game.Player.transform.position.z, 4.4f, 5.1f);
            // Running must finish the same 5 m within 1.1 s, about half the time allowed for
            // walking.
            Assert.Equal("ok", Run(game, "move_to ahead=5 run=yes", 1.1));
        }

        [Fact]
        public void MoveToEndsStuckAfterItsJumpsAndTimesOutOnAFarPoint()
        {
            using var game = Game();
            // A wall 20 wide and 6 high across the path cannot be passed. The loop polls for up to
            // 8 s while recording the highest y, to show the player jumped before giving up.
            var wall = Wall(new Vector3(0, 0, 3), new Vector3(20, 6, 1));
            var highest = 0f;
            game.Type("autoverk run move_to ahead=8");
            for (var i = 0; i < 400 && game.Mod.Runner.Outcome == null; i++)
            {
                game.Wait(0.02);
                highest = Mathf.Max(highest, game.Player.transform.position.y);
            }
            Assert.StartsWith("stuck: no closer for 1.5 s", game.Mod.Runner.Outcome.ToString());
            Assert.True(highest > 0.5f);

            Object.Destroy(wall);
            // 200 m cannot be covered within the 30 s limit, so the 32 s wait ends in a timeout.
            Assert.StartsWith("timeout: not there after 30 s", Run(game, "move_to ahead=200", 32));
        }

        [Fact]
        public void EquipPutsTheItemInHandOrSaysWhyNot()
        {
            using var game = Game();
            Assert.Equal("ok", Run(game, "equip item=Club", 0.5));
            Assert.True(game.Player.IsItemEquiped(AutoVerk.Game.Senses.FindItem("Club")));
            Assert.Equal("not_found: no Nothing in the inventory", Run(game, "equip item=Nothing", 0.5));
            Assert.Equal("refused: Wood can't be equipped", Run(game, "equip item=Wood", 0.5));
        }

        [Fact]
        public void RestWaitsUntilStaminaIsFull()
        {
            using var game = Game();
            // After 80 stamina is used, the rest is still going at 3 s and done by 11 s.
            game.Player.UseStamina(80);
            game.Type("autoverk run rest");
            game.Wait(3);
            Assert.Null(game.Mod.Runner.Outcome);
            game.Wait(8);
            Assert.Equal("ok", game.Mod.Runner.Outcome.ToString());
            Assert.True(game.Player.GetStamina() >= 99.5f);
        }

        [Fact]
        public void CollectPicksUpWhatLiesAroundAndCountsWhatItCouldNotReach()
        {
            using var game = Game();
            // A stone spawned 7 m up cannot be reached, so collect counts it as skipped while the
            // reachable wood raises the count to 11.
            World.Spawn("Stone", new Vector3(-1, 7, -3));
            Assert.Equal("ok", Run(game, "collect", 15));
            Assert.Equal("1 item(s) picked up, 1 skipped", Report(game));
            Assert.Equal(11, Count(game, "Wood"));
        }
    }
}
