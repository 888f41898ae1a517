/*
 * Console helpers for the example game, which GatherTests and PlantTests pull in with using
 * static, plus one test of a console run. A test makes a Driver with Game, types a run line with
 * Run, lets game time pass, and then reads the runner's outcome, its root's report or an inventory
 * count.
 */
using System.IO;
using System.Linq;
using AutoVerk.Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ConsoleTests
    {
        /// <summary>
        /// Each Driver gets its own new temporary directory, so one test's files can't reach
        /// another.
        /// </summary>
        internal static Driver Game() => new Driver(Directory.CreateTempSubdirectory().FullName);

        /// <summary>Types "autoverk run …", lets the game run, and gives the run's outcome.</summary>
        internal static string Run(Driver game, string line, double seconds)
        {
            game.Type("autoverk run " + line);
            game.Wait(seconds);
            // Outcome stays null until the run ends, and Run then gives null.
            return game.Mod.Runner.Outcome?.ToString();
        }

        internal static string Report(Driver game) => game.Mod.Runner.Root.Report;

        internal static int Count(Driver game, string item) => AutoVerk.Game.Senses.Count(item);

        /// <summary>A tall solid box, for a way that can't be walked or swung through.</summary>
        internal static GameObject Wall(Vector3 at, Vector3 size)
        {
            var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("static_solid") };
            wall.transform.position = at;
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        [Fact]
        public void ARunTypedInTheConsoleFinishesWithItsOutcomeAndTheCentreMessage()
        {
            using var game = Game();
            game.Type("autoverk run wait seconds=1");
            Assert.Contains("wait 1 s starts when you close the console", game.Shown);
            game.Wait(1.5);
            game.Type("autoverk status");
            Assert.Contains("[message] AutoVerk: ok", game.Shown);
            Assert.Equal("finished: wait 1 s → ok", game.Shown[^1]);
        }
    }
}
