/*
 * These tests drive a simulated game built by Game() through typed console commands, key presses,
 * clicks and simulated waits. They then check the runner's State, PauseReason and Outcome, the
 * window text from Look(), and the lines collected in Shown. Some tests set static visibility
 * flags such as Console.Visible or InventoryGui.Visible directly to make the guards see an open
 * menu. The last two tests call Commands.Describe, Senses.Busy and Senses.OpenMenu on their own to
 * pin the exact wording and the order of the checks.
 */
using System.Linq;
using AutoVerk.Engine;
using AutoVerk.Game;
using AutoVerk.Ui;
using UnityEngine;
using Xunit;
using static Tests.ConsoleTests;

namespace Tests
{
    /// <summary>Pause, resume, stop and status; the guards; starts that wait for a menu; the finishing message.</summary>
    public class RunControlTests
    {
        /// <summary>
        /// Reads the runner's current state, so the asserts can compare it with RunState values.
        /// </summary>
        private static RunState State(AutoVerk.Example.Driver game) => game.Mod.Runner.State;

        [Fact]
        public void TheConsolePausesTheRunAndResumeStopAndStatusAnswerThere()
        {
            using var game = Game();
            game.Type("autoverk status");
            Assert.Equal("idle", game.Shown[^1]);
            game.Type("autoverk run gather");
            // The run is started from the console, so after ticking it is expected to be paused
            // with the reason "console open" rather than running.
            game.Wait(0.3);
            game.Type("autoverk status");
            Assert.StartsWith("paused (console open): gather › ", game.Shown[^1]);
            // Resume sets the state to Running at once but answers that the run goes on only once
            // the console closes.
            game.Type("autoverk resume");
            Assert.Contains("resumes when you close the console", game.Shown);
            Assert.Equal(RunState.Running, State(game));
            game.Type("autoverk pause");
            Assert.Equal(RunState.Paused, State(game));
            game.Type("autoverk stop");
            // Stop ends the run, and its outcome names the console as the reason.
            Assert.Contains("finished: gather → stopped: stopped from the console", game.Shown);
        }

        [Fact]
        public void AStartTypedInTheOpenConsoleWaitsForItToCloseAndTheLastOneWins()
        {
            using var game = Game();
            // The console is opened by setting the flag, and commands go straight through
            // TryRunCommand rather than Type. The short wait lets the game see the console as open
            // before the first command.
            global::Console.Visible = true;
            game.Wait(0.02);
            global::Console.instance.TryRunCommand("autoverk run wait seconds=5");
            Assert.Equal("wait 5 s starts when you close the console", game.Shown[^1]);
            // The second start replaces the first one; nothing runs yet, because the console is
            // still open.
            global::Console.instance.TryRunCommand("autoverk run rest");
            game.Wait(0.5);
            Assert.Equal(RunState.Idle, State(game));
            // Once the console closes and one frame passes, the run that was typed last (rest) is
            // the root.
            global::Console.Visible = false;
            game.Wait(0.02);
            Assert.Equal("rest", game.Mod.Runner.Root.ToString());
        }

        [Fact]
        public void AKeyOrAClickPausesTheRunButTheWindowKeyDoesNot()
        {
            using var game = Game();
            game.Type("autoverk run move_to ahead=50");
            // F7 toggles the window, and this shows it does not count as player input that pauses
            // the run.
            game.Key(KeyCode.F7);
            Assert.Equal(RunState.Running, State(game));
            game.Key(KeyCode.W);
            Assert.Equal("you pressed W", game.Mod.Runner.PauseReason);
            game.Type("autoverk resume");
            // The click comes after resuming, so it sets a new pause reason.
            game.Click("somewhere");
            Assert.Equal("you clicked", game.Mod.Runner.PauseReason);
            // The first pause was also shown as an in-game message.
            Assert.Contains("[message] AutoVerk paused: you pressed W", game.Shown);
        }

        [Fact]
        public void AStartIsRefusedOutsideAWorldOrWhileTheCharacterIsBusy()
        {
            using var game = Game();
            // A sitting character makes the busy check refuse the start with the reason shown.
            game.Player.m_sitting = true;
            game.Type("autoverk run rest");
            Assert.Equal("can't start: the character is sitting", game.Shown[^1]);
            // With the player object destroyed, the world check refuses the start instead.
            Object.Destroy(game.Player.gameObject);
            game.Type("autoverk run rest");
            Assert.Equal("not in a world", game.Shown[^1]);
        }

        [Fact]
        public void DyingOrLeavingTheWorldEndsTheRun()
        {
            using var game = Game();
            game.Type("autoverk run move_to ahead=50");
            // Zero health ends the running move within a tick, with a died outcome.
            game.Player.m_health = 0;
            game.Wait(0.1);
            Assert.Equal("died: the character died", game.Mod.Runner.Outcome.ToString());
            // Health is restored first; otherwise Senses.Busy would report "dead" and the second
            // start would be refused.
            game.Player.m_health = 100;
            game.Type("autoverk run move_to ahead=50");
            Object.Destroy(game.Player.gameObject);
            game.Wait(0.1);
            Assert.Equal("left_world: the character left the world", game.Mod.Runner.Outcome.ToString());
        }

        [Fact]
        public void AFinishIsAnnouncedOnceAndOpensTheWindowUnlessAMenuIsOpen()
        {
            using var game = Game();
            game.Type("autoverk run wait seconds=0.5");
            game.Wait(2);
            // Over two seconds of ticks, the finishing message must appear exactly once.
            Assert.Single(game.Shown, "[message] AutoVerk: ok");
            // Carriage returns are dropped so the window text compares the same on any line
            // ending.
            Assert.StartsWith("AutoVerk\nDone", game.Look().Replace("\r", ""));
            game.Key(KeyCode.Escape);
            game.Wait(0.1);
            Assert.Equal("(the window is closed)", game.Look());

            // The second run is still going when the inventory opens. The open menu pauses it
            // once, with that reason, and the window stays closed.
            game.Type("autoverk run wait seconds=5");
            InventoryGui.Visible = true;
            game.Wait(0.5);
            Assert.Single(game.Shown, "[message] AutoVerk paused: inventory open");
            Assert.Equal("(the window is closed)", game.Look());
        }

        [Fact]
        public void DescribeTellsEachState()
        {
            // A runner built without the game, with a constant-zero delegate, a null argument and
            // no reflexes, so Describe can be checked in isolation.
            var runner = new Runner(() => 0, null, () => Enumerable.Empty<Reflex>());
            Assert.Equal("idle", Commands.Describe(runner));
            runner.Start(new Wait(5));
            // One Tick lets the wait step report its current detail, which Describe appends after
            // the separator.
            runner.Tick();
            Assert.Equal("running: wait 5 s · waiting 5 s", Commands.Describe(runner));
            runner.Pause("a menu");
            Assert.Equal("paused (a menu): wait 5 s", Commands.Describe(runner));
            runner.Stop("enough");
            Assert.Equal("finished: wait 5 s → stopped: enough", Commands.Describe(runner));
        }

        [Fact]
        public void TheGuardsAreAskedInOrderAndTheFirstHitWins()
        {
            using var game = Game();
            game.Type("autoverk run move_to ahead=50");
            // Both the inventory and a key press would pause the run; the key's reason wins, so
            // the input guard is asked before the menu guard.
            InventoryGui.Visible = true;
            game.Key(KeyCode.W);
            Assert.Equal("you pressed W", game.Mod.Runner.PauseReason);
            InventoryGui.Visible = false;
            game.Type("autoverk resume");
            // With the inventory open and the character dead, the run ends as died rather than
            // pausing, so death is checked ahead of open menus.
            InventoryGui.Visible = true;
            game.Player.m_health = 0;
            game.Wait(0.1);
            Assert.Equal("died: the character died", game.Mod.Runner.Outcome.ToString());
        }

        [Fact]
        public void BusyAndOpenMenuReportTheFirstThatApplies()
        {
            using var game = Game();
            var p = game.Player;
            // Sitting and on a ship are both set, and the ship wins. Adding bed and then death
            // shows the priority: dead, then in bed, then on a ship, then sitting.
            p.m_sitting = p.m_attachedToShip = true;
            Assert.Equal("on a ship", Senses.Busy(p));
            p.m_inBed = true;
            Assert.Equal("in bed", Senses.Busy(p));
            p.m_health = 0;
            Assert.Equal("dead", Senses.Busy(p));

            Assert.Null(Senses.OpenMenu());
            // Piece selection and the console are both open, and the console is reported. The map
            // then outranks the console, and the game menu outranks the map and the inventory.
            Hud.PieceSelectionVisible = global::Console.Visible = true;
            Assert.Equal("console", Senses.OpenMenu());
            Minimap.Visible = true;
            Assert.Equal("map", Senses.OpenMenu());
            Menu.Visible = InventoryGui.Visible = true;
            Assert.Equal("game menu", Senses.OpenMenu());
        }
    }
}
