/*
 * Runs the gather skill in the example world through the console helpers. It checks the run's
 * facts, headlines and repeat line, the preview markers and the form summary. The counts asserted
 * here come from what the example world holds: ripe carrots, wild raspberries and loose stones and
 * branches.
 */
using System.Linq;
using AutoVerk.Engine;
using UnityEngine;
using Xunit;
using static Tests.ConsoleTests;

namespace Tests
{
    /// <summary>Gathering, its preview and its form summary, in the example world.</summary>
    public class GatherTests
    {
        /// <summary>
        /// First throws if the root has no fact under that label.
        /// </summary>
        private static string Fact(Skill root, string label) => root.Facts.First(f => f.Key == label).Value;

        [Fact]
        public void GatherPicksTheRipeCropsAndSaysSoInStatus()
        {
            using var game = Game();
            Assert.Equal("ok", Run(game, "gather", 20));
            var root = game.Mod.Runner.Root;
            Assert.Equal("2: Carrot 2", Fact(root, "Gathered"));
            // The repeat line spells out every default: no plants filter, radius 20 and loose=no.
            Assert.Equal("gather plants=\"\" radius=20 loose=no", root.AgainLine);
            game.Type("autoverk status");
            Assert.Equal("finished: gather → ok · Gathered: 2: Carrot 2", game.Shown[^1]);
        }

        [Fact]
        public void GatherWildPicksTheBerries()
        {
            using var game = Game();
            Assert.Equal("ok", Run(game, "gather plants=@wild", 30));
            Assert.Equal("3: Raspberries 3", Fact(game.Mod.Runner.Root, "Gathered"));
        }

        [Fact]
        public void GatherOneKindWithLooseThingsPicksUpStonesAndWoodAfterTheBerries()
        {
            using var game = Game();
            Assert.Equal("ok", Run(game, "gather plants=Raspberry loose=yes", 60));
            // Seven in all, with the stones and branches picked up after the three berries. None
            // of those pickables remain in the scene afterwards.
            Assert.Equal("7: Stone 2, Wood 2, Raspberries 3", Fact(game.Mod.Runner.Root, "Gathered"));
            Assert.DoesNotContain(Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None), p => p.name.StartsWith("Pickable_Stone") || p.name.StartsWith("Pickable_Branch"));
        }

        [Fact]
        public void GatherWithNothingRipeOrAFullPackSaysSo()
        {
            using var game = Game();
            // Finding nothing still ends ok; only the headline tells why.
            Assert.Equal("ok", Run(game, "gather radius=1", 0.5));
            Assert.Equal("Nothing ripe here", game.Mod.Runner.Root.Headline);

            // A large heap of Stone fills the pack, so the run stops at once, still with ok.
            World.Give(game.Player, "Stone", 25 * 50);
            Assert.Equal("ok", Run(game, "gather", 1));
            Assert.Equal("Stopped: your pack is full", game.Mod.Runner.Root.Headline);
        }

        [Fact]
        public void PreviewMarksThePlantsAndHideTakesThemDown()
        {
            using var game = Game();
            game.Type("autoverk preview gather plants=@wild");
            Assert.Equal("<color=#4CE64C>3 plants</color>", game.Shown[^1]);
            Assert.Equal(3, Poles().Length);
            game.Type("autoverk preview hide");
            Assert.Equal("preview hidden", game.Shown[^1]);
            Assert.Empty(Poles());
        }

        /// <summary>
        /// Counts every MeshRenderer in the scene, so it relies on the preview markers being the
        /// only ones.
        /// </summary>
        private static MeshRenderer[] Poles() => Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);

        [Fact]
        public void TheFormSummaryCountsWhatIsInTheRadiusAndWarns()
        {
            using var game = Game();
            var summary = Registry.Find("gather").Summary;
            // Form fields come from a lambda by name, and any other name is empty.
            var form = new FormValues(n => n == "radius" ? "20" : n == "loose" ? "yes" : "");
            Assert.Equal("2 × Everything plantable · 3 stones and branches · within 20 m", summary(form).Text);
            Assert.Null(summary(form).Warning);
            Assert.Equal("Nothing ripe to gather here", summary(new FormValues(n => n == "radius" ? "1" : "")).Warning);
            World.Give(game.Player, "Stone", 25 * 50);
            Assert.Equal("Your pack is full", summary(form).Warning);
        }
    }
}
