/*
 * These tests open the F7 window in the example world and work it like a player would: choosing a
 * task, setting fields, clicking Preview, Start, Resume and the after-run buttons. They then read
 * its text through Look(). Other tests check the settings switches, the dragged position, the last
 * start kept in autoverk.cfg across Unload/Load, and SkillForm on its own.
 */
using System.IO;
using System.Linq;
using AutoVerk.Engine;
using AutoVerk.Skills.Basic;
using AutoVerk.Ui;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using static Tests.ConsoleTests;

namespace Tests
{
    /// <summary>The F7 window: its form, Preview and Start, the run's looks, the settings and what it keeps.</summary>
    public class WindowTests
    {
        /// <summary>
        /// Splits the window text into lines, trimming any trailing carriage return, so asserts can
        /// match single lines.
        /// </summary>
        private static string[] Look(AutoVerk.Example.Driver game) => game.Look().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        /// <summary>
        /// Single throws unless exactly one window panel exists.
        /// </summary>
        private static RectTransform Panel() =>
            Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Single(t => t.name == "AutoVerkWindow");

        [Fact]
        public void F7OpensTheTasksFormAndF7OrEscapeClosesIt()
        {
            using var game = Game();
            game.Key(KeyCode.F7);
            var look = Look(game);
            Assert.Equal(new[] { "AutoVerk", "[Tasks]   [Settings]", "‹Pick up items ▾›" }, look.Take(3));
            Assert.Equal(new[] { "Pick up items", "Gather plants", "Plant a field" },
                Object.FindObjectsByType<UnityEngine.UI.Dropdown>(FindObjectsSortMode.None).First().options.Select(o => o.text));
            game.Choose("Gather plants");
            look = Look(game);
            Assert.Contains("Radius   [20_]   metres around you", look);
            Assert.Contains("2 × Everything plantable · within 20 m", look);
            // While the form is open, game input is blocked; closing it unblocks input.
            Assert.True(GUIManager.InputBlocked);
            game.Key(KeyCode.F7);
            Assert.Equal("(the window is closed)", game.Look());
            Assert.False(GUIManager.InputBlocked);

            game.Key(KeyCode.F7);
            // Escape closes the window only after a frame passes, unlike F7.
            game.Key(KeyCode.Escape);
            Assert.NotEqual("(the window is closed)", game.Look());
            game.Wait(0.02);
            Assert.Equal("(the window is closed)", game.Look());

            // Without a player, F7 no longer opens the window.
            Object.Destroy(game.Player.gameObject);
            game.Wait(0.02);
            game.Key(KeyCode.F7);
            Assert.Equal("(the window is closed)", game.Look());
        }

        [Fact]
        public void ThePlantFormShowsNewFieldRowsAndItsSummaryFollowsTheValues()
        {
            using var game = Game();
            game.Key(KeyCode.F7);
            game.Choose("Plant a field");
            var look = Look(game);
            Assert.Contains("C R O P", look);
            Assert.Contains("Per row   [10_]   = 2 rows", look);
            game.Set("Spots", "6");
            game.Set("Per row", "3");
            // 6 spots at 3 per row give 6 / 3 = 2 rows in the summary.
            Assert.Contains("6 × Carrot · 2 staggered rows · new field", Look(game));
        }

        [Fact]
        public void PreviewPaintsTheMarkersAndTheSecondClickHidesThem()
        {
            using var game = Game();
            game.Key(KeyCode.F7);
            game.Choose("Gather plants");
            game.Click("Preview");
            // Preview reports how many plants it marked, in colour, and offers Hide in place of
            // Preview.
            Assert.Contains("<color=#4CE64C>2 plants</color>", Look(game));
            Assert.Contains("[Hide]   [Start gathering]", Look(game));
            game.Click("Hide");
            Assert.DoesNotContain(Look(game), l => l.StartsWith("pole "));

            game.Choose("Plant a field");
            // Destroying the network instance makes Preview report that there is no world.
            Object.Destroy(ZNet.instance);
            game.Wait(0.02);
            game.Click("Preview");
            Assert.Contains("not in a world", Look(game));
        }

        [Fact]
        public void StartRunsTheFormShowsTheRunPausedAndFinishedAndAgainRunsItsLine()
        {
            using var game = Game();
            game.Key(KeyCode.F7);
            game.Choose("Gather plants");
            // A radius that is not a number stops the start and shows the error in the form.
            game.Set("Radius", "abc");
            game.Click("Start gathering");
            Assert.Contains("radius must be a number, not 'abc'", Look(game));
            game.Set("Radius", "20");
            game.Click("Start gathering");
            game.Wait(0.3);
            var running = Look(game);
            // While running, the window shows a status line and a Now line, has no buttons, and
            // leaves input unblocked.
            Assert.Equal("Gathering…", running[1]);
            Assert.Contains(running, l => l.StartsWith("Now   "));
            Assert.DoesNotContain(running, l => l.StartsWith("["));
            Assert.False(GUIManager.InputBlocked);

            // Pressing W pauses the run, and the window offers Resume and Stop.
            game.Key(KeyCode.W);
            game.Wait(0.3);
            Assert.Contains("[Resume]   [Stop]", Look(game));
            Assert.Equal("Paused", Look(game)[1]);
            game.Click("Resume");
            game.Wait(10);
            var finished = Look(game);
            Assert.Contains("Gathered   2: Carrot 2", finished);
            Assert.Contains("[Gather again]   [Close]", finished);
            var first = game.Mod.Runner.Root;
            // AgainLine quotes the empty plants value, while the config's LastStart stores it as
            // plants= without quotes.
            Assert.Equal("gather plants=\"\" radius=20 loose=no", first.AgainLine);
            // Gather again starts a fresh root rather than reusing the finished one.
            game.Click("Gather again");
            Assert.NotSame(first, game.Mod.Runner.Root);
            Assert.Equal(RunState.Running, game.Mod.Runner.State);
            Assert.Contains("LastStart = gather plants= radius=20 loose=no", File.ReadAllText(Path.Combine(Paths.ConfigPath, "autoverk.cfg")));
        }

        [Fact]
        public void PickUpItemsHasNoPreviewAndPicksUpTheKindSet()
        {
            using var game = Game();
            game.Key(KeyCode.F7);
            game.Choose("Pick up items");
            game.Set("Item", "Wood");
            // With no preview, the only button is the start button.
            Assert.Equal("[Start picking up]", Look(game)[^1]);
            game.Click("Start picking up");
            game.Wait(5);
            Assert.Contains("[Info   :AutoVerk]   interact Wood → ok", game.Shown);
            Assert.Contains("Picked up   1", Look(game));
        }

        [Fact]
        public void ThePlantsDropDownNamesWhatIsRipeAndGathersItById()
        {
            using var game = Game();
            game.Key(KeyCode.F7);
            game.Choose("Gather plants");
            // The dropdown is set by its shown name, and the result lists the gathered plant under
            // that name.
            game.Set("Plants", "Raspberries");
            game.Click("Start gathering");
            game.Wait(15);
            Assert.Contains("Gathered   3: Raspberries 3", Look(game));
        }

        [Fact]
        public void ASavedFieldsDeleteButtonAsksTwiceThenEmptiesThePicker()
        {
            using var game = Game();
            // Planting six carrots creates the saved field carrots-1 used below.
            Run(game, "plant seed=CarrotSeeds count=6 line=3", 40);
            game.Click("Close");
            game.Key(KeyCode.F7);
            game.Choose("Plant a field");
            game.Set("Field", "carrots-1");
            // The first click only turns the button into a confirmation; the second one deletes
            // the field.
            game.Click("Delete");
            Assert.Contains("Field   ‹carrots-1 ▾›   [Really delete?]", Look(game));
            game.Click("Really delete?");
            var look = Look(game);
            Assert.Contains("Field   ‹New field ▾›   or pick a saved one", look);
            Assert.Contains("Deleted the field carrots-1; its plants stay.", look);
        }

        [Fact]
        public void TheSettingsSwitchesTakeHoldAtOnceAndSurviveARestartWithTheLastStartAndThePlace()
        {
            using var game = Game();
            game.Key(KeyCode.F7);
            game.Click("Settings");
            Assert.Contains("Fight back when a monster comes at you   [x]", Look(game));
            // Each switch takes effect at once: the one reflex is disabled and jumping when stuck
            // is turned off.
            game.Set("Fight back when a monster comes at you", "no");
            game.Set("Jump when stuck on the way", "no");
            Assert.False(Registry.Reflexes.Single().Enabled);
            Assert.False(MoveTo.JumpWhenStuck);
            game.Click("Tasks");
            game.Choose("Plant a field");
            game.Set("Spots", "4");
            game.Click("Start planting");
            game.Wait(30);
            game.Click("Close");
            game.Key(KeyCode.F7);
            // The panel's checked point starts at (-20, -100), the default below. Dragging by
            // (-100, -50) moves it to (-120, -150).
            game.Drag(-100, -50);
            game.Wait(1);
            game.Choose("Gather plants");
            var moved = Panel();
            // anchoredPosition plus half of sizeDelta is the value compared against the configured
            // Position.
            Assert.Equal(new Vector2(-120, -150), moved.anchoredPosition + moved.sizeDelta / 2);
            game.Key(KeyCode.F7);

            game.Unload();
            // JumpWhenStuck is forced back to true before loading, so a false value afterwards can
            // only come from the config.
            MoveTo.JumpWhenStuck = true;
            game.Load();
            Assert.False(MoveTo.JumpWhenStuck);
            game.Key(KeyCode.F7);
            var panel = Panel();
            Assert.Equal(new Vector2(-120, -150), panel.anchoredPosition + panel.sizeDelta / 2);
            // The plant form's spots value of 4 comes back from the last start kept in the config.
            Assert.Contains("Spots   [4_]   plants in total", Look(game));
            game.Click("Settings");
            Assert.Contains("Fight back when a monster comes at you   [ ]", Look(game));
        }

        [Fact]
        public void APositionTheConfigCannotReadOpensTheWindowAtTheDefaultCorner()
        {
            using var game = Game();
            game.Unload();
            var config = Path.Combine(Paths.ConfigPath, "autoverk.cfg");
            // The position is replaced with a value containing an extra comma, which cannot be
            // read as two numbers, so the window falls back to (-20, -100).
            File.WriteAllText(config, File.ReadAllText(config).Replace("Position = -20, -100", "Position = 12,5, -40"));
            game.Load();
            game.Key(KeyCode.F7);
            var panel = Panel();
            Assert.Equal(new Vector2(-20, -100), panel.anchoredPosition + panel.sizeDelta / 2);
        }

        [Fact]
        public void TheSkillFormKeepsEachSkillsValuesAndBuildsFromTheFilledOnes()
        {
            using var game = Game();
            // A form built on its own lists collect at index 0, gather at 1 and plant at 2.
            var form = new SkillForm();
            form.Refresh();
            Assert.Equal("collect", form.Skill.Id);
            form.Select(1);
            var radius = form.Skill.Params.Single(p => p.Name == "radius");
            Assert.Equal("20", form.Value(radius));
            form.Set(radius, "");
            // An emptied radius still appears in the line as radius= and still builds a skill;
            // only a value that is not a number fails.
            Assert.Equal("gather plants= radius= loose=no", form.Line);
            Assert.NotNull(form.Create(out _));
            form.Set(radius, "x");
            Assert.Null(form.Create(out var error));
            Assert.Equal("radius must be a number, not 'x'", error);

            // Switching to plant and back keeps the gather form's "x", since values are kept per
            // skill.
            form.Select(2);
            Assert.Equal("plant", form.Skill.Id);
            form.Select(1);
            Assert.Equal("x", form.Value(radius));

            // move_to is not one of the form's skills, so restoring its line leaves gather
            // selected. For plant, the unknown nonsense parameter is dropped while count is
            // restored.
            form.Restore("move_to ahead=3");
            Assert.Equal("gather", form.Skill.Id);
            form.Restore("plant count=7 nonsense=1");
            Assert.Equal("plant", form.Skill.Id);
            Assert.Equal("7", form.Value(form.Skill.Params.Single(p => p.Name == "count")));
        }
    }
}
