/*
 * Tests the place and plant skills through console runs in the example world. It also tests the
 * types behind planting directly: Field layout and text lines, FieldBook naming, the per-world
 * fields file, plant data, spot probing and skip reasons. Runs start from the NewField line, a
 * six-spot field of carrot seeds with three to a line. The asserts lean on the example pack
 * holding ten Wood, ten carrot seeds, a Cultivator and an antler pickaxe.
 */
using System.IO;
using System.Linq;
using AutoVerk.Engine;
using AutoVerk.Example;
using AutoVerk.Game;
using AutoVerk.Skills.Farm;
using BepInEx;
using UnityEngine;
using Xunit;
using static Tests.ConsoleTests;

namespace Tests
{
    /// <summary>Building and planting: place, plant a field, its file, preview and form, and their rules.</summary>
    public class PlantTests
    {
        private const string NewField = "plant seed=CarrotSeeds count=6 line=3";

        /// <summary>
        /// Matches on the "(Clone)" name, so only spawned copies count, not the prefab.
        /// </summary>
        private static GameObject[] All(string prefab) =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject)
                .Where(g => g.name == prefab + "(Clone)").ToArray();

        private static string Fact(Driver game, string label) => game.Mod.Runner.Root.Facts.FirstOrDefault(f => f.Key == label).Value;

        private static string FieldsFile => Path.Combine(Paths.ConfigPath, "AutoVerk", "Meadows.fields.txt");

        [Fact]
        public void PlacePutsAFloorAheadAndSpendsItsWood()
        {
            using var game = Game();
            // The Hammer is equipped first so that place can use it.
            Run(game, "equip item=Hammer", 0.5);
            Assert.Equal("ok", Run(game, "place piece=wood_floor ahead=2", 2));
            var floor = Assert.Single(All("wood_floor"));
            Assert.InRange(floor.transform.position.z, 1.9f, 2.1f);
            // The pack starts with ten Wood and a floor costs one, so nine remain.
            Assert.Equal(9, Count(game, "Wood"));
        }

        [Fact]
        public void PlaceSaysWhyTheGameWouldNotPlaceIt()
        {
            using var game = Game();
            Run(game, "equip item=Hammer", 0.5);
            Assert.Equal("no_tool: the Hammer can't place cultivate", Run(game, "place piece=cultivate", 0.5));
            // too_far reports the measured distance to the spot and the reach.
            Assert.Equal("too_far: the spot is 8.2 m away, reach 5.0 m", Run(game, "place piece=wood_floor ahead=8", 0.5));
            game.Player.GetInventory().RemoveItem("$item_wood", 10);
            // With all ten Wood removed, the floor lacks its one Wood.
            Assert.Equal("no_materials: missing 1 Wood", Run(game, "place piece=wood_floor", 0.5));
        }

        [Fact]
        public void PlantLaysOutANewFieldSavesItAndSowsEverySpot()
        {
            using var game = Game();
            Assert.Equal("ok", Run(game, NewField, 40));
            Assert.Equal("Field planted", game.Mod.Runner.Root.Headline);
            Assert.Equal("6 of 6 spots", Fact(game, "Planted"));
            // Six of the ten seeds are sown, and the stone lying on one spot is picked up into the
            // pack.
            Assert.Equal(4, Count(game, "CarrotSeeds"));
            Assert.Equal(1, Count(game, "Stone"));
            Assert.Equal(6, All("sapling_carrot").Length);
            // The new field is named from its crop, lowercased with an s and a number, and written
            // to the world's fields file.
            Assert.StartsWith("field name=carrots-1 seed=CarrotSeeds", File.ReadAllText(FieldsFile));
        }

        [Fact]
        public void PlantWithoutStonesSkipsTheStonySpotMarksItAndOffersTheRest()
        {
            using var game = Game();
            Assert.Equal("ok", Run(game, NewField + " stones=no", 40));
            var root = game.Mod.Runner.Root;
            Assert.Equal("5 of 6 spots", Fact(game, "Planted"));
            // With stones=no, the spot holding a stone is skipped rather than cleared, and its
            // reason names what lies there.
            Assert.Equal("1 spot, Pickable_Stone on it", Fact(game, "Skipped"));
            Assert.Equal("Skipped spots are marked in the world.", root.Advice);
            // The repeat line points at the saved field and keeps the stone and rock settings.
            Assert.Equal("plant field=\"carrots-1\" stones=no rocks=no", root.AgainLine);
            var pole = Assert.Single(Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None));
            // The one marker left in the world belongs to the skipped spot.
            Assert.Equal("spot 2", pole.name);
        }

        [Fact]
        public void PlantBreaksARockOnTheFieldFirstAndSkipsSpotsInTheWater()
        {
            using var game = Game();
            // Extra ground and a water level of 0.5 put three spots in the water.
            World.Ground(new Vector3(-1.7f, 0.5f, 0), new Vector3(4, 1, 10));
            Floating.WaterLevel = 0.5f;
            var rock = World.Spawn("rock1", new Vector3(-1.1f, 1, 2.6f));
            Assert.Equal("ok", Run(game, NewField + " rocks=yes", 60));
            // Unity's == is true for a destroyed object, so this checks that the rock was broken.
            Assert.True(rock == null);
            Assert.Equal("Broke 1 piece", Fact(game, "Rocks"));
            Assert.Equal("3 of 6 spots", Fact(game, "Planted"));
            Assert.Equal("3 spots, in the water", Fact(game, "Skipped"));
        }

        [Fact]
        public void PlantASavedFieldRefillsItsEmptySpotsUntilTheSeedsRunOut()
        {
            using var game = Game();
            Run(game, NewField, 40);
            // Three saplings are gone and two of the four leftover seeds are removed, so the
            // refill sows two spots, reaching five of six, and then stops.
            foreach (var sapling in All("sapling_carrot").Take(3)) Object.Destroy(sapling);
            game.Player.GetInventory().RemoveItem("$item_carrotseeds", 2);
            Assert.Equal("ok", Run(game, "plant field=carrots-1", 30));
            // Running out of seeds still ends ok; the headline says why.
            Assert.Equal("Stopped: out of carrot seeds", game.Mod.Runner.Root.Headline);
            Assert.Equal("5 of 6 spots, 2 just now", Fact(game, "Planted"));
        }

        [Fact]
        public void PlantSaysWhatIsMissing()
        {
            using var game = Game();
            Assert.Equal("not_found: no field nope in this world", Run(game, "plant field=nope", 0.5));
            game.Player.GetInventory().RemoveItem("$item_carrotseeds", 10);
            Assert.Equal("no_materials: no CarrotSeeds in the inventory", Run(game, NewField, 0.5));
            game.Player.GetInventory().RemoveItem("$item_cultivator", 1);
            // With the seeds and the Cultivator both missing the result is no_tool, so the tool is
            // checked before the seeds.
            Assert.Equal("no_tool: no Cultivator in the inventory", Run(game, NewField, 0.5));
        }

        [Fact]
        public void PreviewMarksEverySpotInItsColour()
        {
            using var game = Game();
            game.Type("autoverk preview " + NewField);
            // Five spots are ready and the stony one needs clearing first, and every spot gets one
            // marker.
            Assert.Equal("<color=#4CE64C>5 ready</color> · <color=#FFD933>1 to clear first</color>", game.Shown[^1]);
            Assert.Equal(6, Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Length);
            game.Type("autoverk preview hide");
            Assert.Empty(Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None));
        }

        /// <summary>
        /// Form values for the plant form, with layout fixed at staggered and unknown names empty.
        /// </summary>
        private static FormValues Form(string field = "", string count = "6", string line = "3", string rocks = "no", string seed = "CarrotSeeds") =>
            new FormValues(n => n switch
            {
                "seed" => seed, "field" => field, "count" => count, "line" => line, "layout" => "staggered", "rocks" => rocks, _ => "",
            });

        [Fact]
        public void TheFormSummaryDescribesTheFieldAndWarnsOfWhatIsShort()
        {
            using var game = Game();
            // Six spots at three to a line make two rows.
            Assert.Equal("6 × Carrot · 2 staggered rows · new field", PlantField.Summary(Form()).Text);
            Assert.Null(PlantField.Summary(Form()).Warning);
            // Twenty spots with ten seeds leave ten empty.
            Assert.Equal("Only 10 seeds: 10 spots stay empty", PlantField.Summary(Form(count: "20")).Warning);
            Assert.Equal("No seeds in your pack", PlantField.Summary(Form(seed: "")).Warning);
            game.Player.GetInventory().RemoveItem("$item_pickaxe_antler", 1);
            // Without a pickaxe, rocks=yes draws a warning.
            Assert.Equal("No pickaxe: it stops at the first rock", PlantField.Summary(Form(rocks: "yes")).Warning);
            game.Player.GetInventory().RemoveItem("$item_carrotseeds", 10);
            Assert.Equal("No carrot seeds in your pack", PlantField.Summary(Form()).Warning);
            game.Player.GetInventory().RemoveItem("$item_cultivator", 1);
            // With both the seeds and the Cultivator gone, the Cultivator warning is the one
            // shown.
            Assert.Equal("No Cultivator in your pack", PlantField.Summary(Form()).Warning);
            // Rows rounds up: 25 spots at ten to a line need three rows. An empty count gives
            // null.
            Assert.Equal(3, PlantField.Rows(Form(count: "25", line: "10")));
            Assert.Null(PlantField.Rows(Form(count: "")));
        }

        [Fact]
        public void ASavedFieldIsListedSummedUpAndDeletedByItsButton()
        {
            using var game = Game();
            Run(game, NewField, 40);
            Assert.Equal(new[] { "carrots-1" }, Fields.Names());
            Assert.Equal("Fill up carrots-1 · 6 × Carrot", PlantField.Summary(Form(field: "carrots-1")).Text);
            var button = Registry.Find("plant").Params.First(p => p.Name == "field").Button;
            // The field's button deletes only the saved field; the saplings stay.
            Assert.Equal("Deleted the field carrots-1; its plants stay.", button.Press(Form(field: "carrots-1")));
            Assert.Empty(Fields.Names());
            Assert.Equal(6, All("sapling_carrot").Length);
            Assert.Equal("There's no such field in this world", PlantField.Summary(Form(field: "carrots-1")).Warning);
        }

        [Fact]
        public void AFieldLaysOutStaggeredLinesAndRoundTripsAsALine()
        {
            var field = new Field { Name = "beans-1", Seed = "BeanSeeds", ForwardZ = 1, Count = 5, LineLength = 2, Spacing = 1, Staggered = true };
            Assert.Null(field.Validate());
            var spots = field.Spots();
            // Spots run along forward for LineLength, and the next line sits 0.866 to the side
            // (spacing times √3/2 when staggered). That line is shifted half a spacing and runs
            // back the other way, 2.5 then 1.5. The fifth spot starts a third line at 1.0.
            Assert.Equal(new[] { (0.0, 1.0), (0.0, 2.0), (0.866, 2.5), (0.866, 1.5), (1.732, 1.0) },
                spots.Select(s => (System.Math.Round(s.X, 3), s.Z)));
            // The first spot of the line that runs back has PathZ -1.
            Assert.Equal(-1, spots[2].PathZ);
            var back = Field.FromLine(field.ToLine());
            Assert.Equal(field.ToLine(), back.ToLine());
            // FromLine gives null for a line with forward 1,1 and for a line that doesn't start
            // with field.
            Assert.Null(Field.FromLine("field name=x seed=y origin=0,0,0 forward=1,1 count=5 line=2 spacing=1 layout=grid"));
            Assert.Null(Field.FromLine("plant name=x"));
            field.Spacing = 10;
            Assert.Equal("spacing must be 0.2..10 m", field.Validate());
            field.Count = 0;
            // With both spacing and count out of range, the count message is the one given.
            Assert.Equal("count must be 1..999", field.Validate());
        }

        [Fact]
        public void TheFieldBookNamesFindsAndReadsBackItsFields()
        {
            // The nonsense line is skipped, leaving two fields.
            var book = FieldBook.FromText("field name=Beans-1 seed=B origin=0,0,0 forward=0,1 count=3 line=3 spacing=1 layout=grid\nnonsense\n" +
                                          "field name=beans-3 seed=B origin=0,0,0 forward=0,1 count=3 line=3 spacing=1 layout=grid");
            Assert.Equal(2, book.Fields.Count);
            // NextName takes one past the highest number among names for that crop, matched
            // without case, so Beans-1 and beans-3 give beans-4. No crop gives fields-1.
            Assert.Equal("beans-4", book.NextName("Bean"));
            Assert.Equal("fields-1", book.NextName(null));
            // Find matches the name without case.
            Assert.Same(book.Fields[0], book.Find("BEANS-1"));
            Assert.Equal(2, FieldBook.FromText(book.ToText()).Fields.Count);
        }

        [Fact]
        public void FieldsLiveInTheWorldsFile()
        {
            using var game = Game();
            // A world without a fields file loads as an empty book.
            Assert.Empty(Fields.Load(out _).Fields);
            var book = new FieldBook();
            book.Fields.Add(new Field { Name = "carrots-1", Seed = "CarrotSeeds", ForwardZ = 1, Count = 3, LineLength = 3, Spacing = 0.7 });
            Fields.Save(book);
            Assert.Equal("carrots-1", Fields.Load(out _).Fields.Single().Name);
            Assert.Equal("no field x in this world", Fields.Delete("x"));
            Object.Destroy(ZNet.instance);
            Host.Flush();
            // Without ZNet.instance there is no world, so Load gives null with a reason.
            Assert.Null(Fields.Load(out var error));
            Assert.Equal("not in a world", error);
        }

        [Fact]
        public void PlantDataReadsTheCatalog()
        {
            using var game = Game();
            // ForSeed matches without case and gives null for an item that isn't a seed.
            var carrot = PlantData.ForSeed("carrotseeds");
            Assert.Equal(("CarrotSeeds", "sapling_carrot", "Carrot", 0.65f), (carrot.Seed, carrot.Sapling, carrot.Crop, carrot.MinSpacing));
            Assert.Null(PlantData.ForSeed("Wood"));
            Assert.True(PlantData.IsCrop("Pickable_Carrot"));
            Assert.False(PlantData.IsCrop("RaspberryBush"));
            var bush = World.Spawn("RaspberryBush", new Vector3(30, 0, 30)).GetComponent<Pickable>();
            var stone = World.Spawn("Pickable_Stone", new Vector3(30, 0, 30)).GetComponent<Pickable>();
            var crop = World.Spawn("Pickable_Carrot", new Vector3(30, 0, 30)).GetComponent<Pickable>();
            // Only the bush counts as wild; the stone counts as loose and the bush doesn't.
            Assert.Equal((true, false, false), (PlantData.IsWild(bush), PlantData.IsWild(stone), PlantData.IsWild(crop)));
            Assert.Equal((false, true), (PlantData.IsLoose(bush), PlantData.IsLoose(stone)));
        }

        [Fact]
        public void SpotProbeTellsWhatIsOnASpot()
        {
            using var game = Game();
            var plant = PlantData.ForSeed("CarrotSeeds");
            // Probes with the carrot's 0.65 m minimum spacing as the radius.
            SpotState Probe(Vector3 at) => SpotProbe.Probe(at, 0.65f, plant, out _, out _);
            Assert.Equal(SpotState.Empty, Probe(new Vector3(3, 0, 8)));
            Assert.Equal(SpotState.Loose, Probe(new Vector3(0, 0, 1.65f)));
            Assert.Equal(SpotState.Blocked, Probe(new Vector3(1.6f, 0, 6)));
            Assert.Equal(SpotState.Planted, Probe(new Vector3(4, 0, 2)));
            World.Spawn("sapling_carrot", new Vector3(3, 0, 9));
            Assert.Equal(SpotState.Planted, Probe(new Vector3(3, 0, 9)));
            World.Spawn("RaspberryBush", new Vector3(3, 0, 10));
            // A bush on a spot counts as loose, not blocked.
            Assert.Equal(SpotState.Loose, Probe(new Vector3(3, 0, 10)));
            Floating.WaterLevel = 1;
            // Raising the water above the ground turns the spot that was empty into water.
            Assert.Equal(SpotState.Water, Probe(new Vector3(3, 0, 8)));
        }

        [Theory]
        [InlineData("stuck", null, "can't reach")]
        [InlineData("no_space", "x", "no room to grow")]
        [InlineData("not_cultivated", null, "won't stay cultivated")]
        [InlineData("missed", null, "can't hit it from there")]
        [InlineData("refused", "the game didn't place it", "the game didn't place it")]
        [InlineData("odd", null, "odd")]
        public void SkipsExplainWhyASpotWasLeft(string code, string detail, string reason) =>
            Assert.Equal(reason, Skips.Reason(Result.Fail(code, detail)));
    }
}
