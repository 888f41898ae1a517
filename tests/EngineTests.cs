/*
 * Tests the engine's Runner, composites, argument parsing and skill registry without the game
 * world. The Runner is built over three delegates: a fake clock in _now, the _log list for its
 * messages and the _reflexes list. A test can therefore move time, read the log and add reflexes
 * after the Runner exists. Small test skills take the place of real ones: After ends with a chosen
 * result after a set number of ticks, Steps runs a scripted list of composite steps, and Once and
 * Hit feed one reflex or guard result that the test sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoVerk.Engine;
using Xunit;

namespace Tests
{
    /// <summary>The engine's rules: the runner, composites, parsed lines and the registry.</summary>
    public class EngineTests
    {
        private double _now;
        private readonly List<string> _log = new List<string>();
        private readonly List<Reflex> _reflexes = new List<Reflex>();

        private Runner NewRunner() => new Runner(() => _now, _log.Add, () => _reflexes);

        /// <summary>
        /// Each tick moves the fake clock 0.1 s before ticking, so ten ticks are one second of run
        /// time.
        /// </summary>
        private void Tick(Runner runner, int times = 1)
        {
            for (var i = 0; i < times; i++)
            {
                _now += 0.1;
                runner.Tick();
            }
        }

        /// <summary>Ends with its result after a number of ticks, counting its starts and interruptions.</summary>
        private sealed class After : Primitive
        {
            private readonly Result _result;
            private readonly int _ticks;
            private int _n;
            public int Starts, Interrupts;
            public After(Result result, int ticks = 1) { _result = result; _ticks = ticks; }
            /// <summary>
            /// Begin resets the count, so a skill begun again after an interruption needs its full
            /// number of ticks anew. Tick pre-increments, so ticks=1 ends on the first Tick.
            /// </summary>
            protected override Result Begin() { Starts++; _n = 0; return Result.Running; }
            protected override void End() => Interrupts++;
            protected override Result Tick() => ++_n >= _ticks ? _result : Result.Running;
        }

        /// <summary>
        /// Exposes Composite's protected Do, Try, Fail and Pause as D, T, F and P, and its Last
        /// result as LastResult, so a script outside the class can yield them. F always adds the
        /// detail "because".
        /// </summary>
        private sealed class Steps : Composite
        {
            private readonly Func<Steps, IEnumerable<Step>> _run;
            public readonly List<string> Seen = new List<string>();
            public Steps(Func<Steps, IEnumerable<Step>> run) { _run = run; }
            protected override IEnumerable<Step> Run() => _run(this);
            public Result LastResult => Last;
            public static Step D(Skill s) => Do(s);
            public static Step T(Skill s) => Try(s);
            public static Step F(string code) => Fail(code, "because");
            public static Step P(string reason) => Pause(reason);
        }

        private sealed class Once : Reflex
        {
            public Skill Next;
            /// <summary>
            /// Hands out Next once and clears it, so the reflex fires on a single check.
            /// </summary>
            public override Skill Check() { var s = Next; Next = null; return s; }
        }

        private sealed class Hit : IGuard
        {
            public GuardHit Next;
            public GuardHit Check() => Next;
        }

        [Fact]
        public void TheRunnerStartsPausesResumesAndStops()
        {
            var runner = NewRunner();
            var first = new After(Result.Success, 5);
            runner.Start(first);
            Tick(runner, 2);
            runner.Pause("why");
            Assert.Equal((RunState.Paused, "why", 1), (runner.State, runner.PauseReason, first.Interrupts));
            Tick(runner, 10);
            Assert.Equal(RunState.Paused, runner.State);
            // Resume begins the root again (Starts becomes 2), and the two ticks before the pause
            // don't carry over, so five more ticks are needed to finish.
            runner.Resume();
            Tick(runner, 5);
            Assert.Equal((RunState.Finished, "ok", 2), (runner.State, runner.Outcome.ToString(), first.Starts));

            var second = new After(Result.Success, 50);
            runner.Start(second);
            Tick(runner);
            // Starting over a live run cancels its root and logs the old run's finish.
            runner.Start(new After(Result.Success));
            Assert.Equal("cancelled", second.Result.Code);
            Assert.Contains("finished: stopped: a new run started", _log);
            runner.Stop("enough");
            Assert.Equal("stopped: enough", runner.Outcome.ToString());
            // A second Stop leaves the first outcome in place.
            runner.Stop("again");
            Assert.Equal("stopped: enough", runner.Outcome.ToString());
        }

        [Fact]
        public void AReflexInterruptsTheRootWhichCarriesOnToItsOwnEnd()
        {
            var runner = NewRunner();
            var reflex = new Once();
            _reflexes.Add(reflex);
            var root = new After(Result.Fail("its_own"), 3);
            runner.Start(root);
            Tick(runner);
            reflex.Next = new After(Result.Fail("reflex_failed"), 2);
            // The reflex takes over: the root is interrupted once, and the run stays Running while
            // the reflex goes on.
            Tick(runner, 2);
            Assert.Equal((RunState.Running, 1), (runner.State, root.Interrupts));
            Tick(runner, 3);
            // The reflex's own failure doesn't end the run. The root is begun again, and its own
            // result becomes the outcome.
            Assert.Equal("its_own", runner.Outcome.Code);
            Assert.Equal(2, root.Starts);
        }

        [Fact]
        public void TheFirstGuardHitWinsAndAnEndHitFinishesTheRun()
        {
            var runner = NewRunner();
            Hit pause = new Hit(), end = new Hit();
            runner.Guards.Add(pause);
            runner.Guards.Add(end);
            var root = new After(Result.Success, 100);
            runner.Start(root);
            pause.Next = GuardHit.Pause("a menu");
            end.Next = GuardHit.End("died", "the character died");
            // Both guards hit on this tick, and the pause guard, added first, wins.
            Tick(runner);
            Assert.Equal((RunState.Paused, "a menu"), (runner.State, runner.PauseReason));
            pause.Next = null;
            runner.Resume();
            // With the pause hit cleared, the end hit finishes the run with its code and text and
            // cancels the root.
            Tick(runner);
            Assert.Equal("died: the character died", runner.Outcome.ToString());
            Assert.Equal("cancelled", root.Result.Code);
        }

        [Fact]
        public void CompositeStepsDoTryFailAndPause()
        {
            var runner = NewRunner();
            var steps = new Steps(s => Script(s));
            IEnumerable<Step> Script(Steps s)
            {
                // A failing Try doesn't stop the script, and its result is readable as Last right
                // after.
                yield return Steps.T(new After(Result.Fail("tried")));
                s.Seen.Add(s.LastResult.Code);
                yield return Steps.P("a breather");
                s.Seen.Add("after pause");
                yield return Steps.D(new After(Result.Success));
                // Fail ends the composite with that code and detail, so nothing after it runs.
                yield return Steps.F("given_up");
                s.Seen.Add("never");
            }
            runner.Start(steps);
            Tick(runner, 4);
            Assert.Equal((RunState.Paused, "a breather"), (runner.State, runner.PauseReason));
            runner.Resume();
            Tick(runner, 5);
            Assert.Equal("given_up: because", runner.Outcome.ToString());
            Assert.Equal(new[] { "tried", "after pause" }, steps.Seen);

            // A failing Do ends the composite with that step's own result, and a result without a
            // detail prints as the bare code.
            runner.Start(new Steps(_ => new[] { Steps.D(new After(Result.Fail("must"))), Steps.D(new After(Result.Success)) }));
            Tick(runner, 4);
            Assert.Equal("must", runner.Outcome.ToString());
        }

        /// <summary>
        /// One required item parameter and three optional ones. Their defaults (3, no, and the
        /// first choice, walk) show in the usage text and fill in missing arguments.
        /// </summary>
        private static SkillInfo Info() => new SkillInfo
        {
            Id = "test_skill",
            Params = { Param.Item("item", "what"), Param.Number("count", "how many", 3), Param.Bool("fast", "hurry"), Param.Choice("way", "how", "walk", "run") },
            Create = a => new After(Result.Success),
        };

        [Fact]
        public void ParseLineSplitsWordsKeepingQuotedSpaces()
        {
            // The first word names the skill. Each other word splits at its first '=', quotes keep
            // spaces, and an empty value is allowed.
            Assert.Equal("gather", Args.ParseLine("gather plants=\"big rock\" a=b=c a2= ", out var values, out _));
            Assert.Equal(new Dictionary<string, string> { ["plants"] = "big rock", ["a"] = "b=c", ["a2"] = "" }, values);
            Assert.Null(Args.ParseLine("gather plants", out _, out var error));
            Assert.Equal("'plants' isn't name=value", error);
            Assert.Null(Args.ParseLine("  ", out _, out error));
            Assert.Equal("no skill given", error);
        }

        [Theory]
        [InlineData("bogus=1", "unknown parameter bogus; usage: test_skill item=<item> [count=3] [fast=no] [way=walk]")]
        [InlineData("count=2", "item is required; usage: test_skill item=<item> [count=3] [fast=no] [way=walk]")]
        [InlineData("item=x count=many", "count must be a number, not 'many'")]
        [InlineData("item=x fast=Yes", "fast must be yes or no, not 'Yes'")]
        [InlineData("item=x way=fly", "way must be one of walk, run")]
        public void ArgsCheckRefusesWhatDoesNotFitTheSignature(string line, string expected)
        {
            Args.ParseLine("test_skill " + line, out var given, out _);
            // Check gives null when a given value breaks a rule of the signature, and puts the
            // reason in error. Fast=Yes is refused because yes and no are matched with case.
            Assert.Null(Args.Check(Info(), given, out var error));
            Assert.Equal(expected, error);
        }

        [Fact]
        public void ArgsCheckFillsDefaultsAndReadsKinds()
        {
            Args.ParseLine("test_skill item=Wood fast=yes", out var given, out _);
            var args = Args.Check(Info(), given, out _);
            Assert.Equal(("Wood", 3f, true, "walk"), (args.Item("item"), args.Number("count"), args.Bool("fast"), args.Text("way")));
        }

        [Fact]
        public void TheRegistryBuildsFromALineAndKeepsDeveloperSkillsOutOfTheListing()
        {
            var info = Info();
            // A developer skill can still be built from a line and is listed in AllSkills, but it
            // is left out of Skills.
            info.ForDevelopers = true;
            Registry.Register(info);
            try
            {
                var skill = Registry.FromLine("test_skill item=Wood", out _);
                Assert.NotNull(skill);
                Assert.Null(Registry.FromLine("no_such_skill", out var error));
                Assert.Equal("no skill 'no_such_skill'; 'autoverk skills' lists them", error);
                Assert.DoesNotContain(info, Registry.Skills);
                Assert.Contains(info, Registry.AllSkills);
                Assert.Throws<ArgumentException>(() => Registry.Register(new SkillInfo { Id = "x" }));
            }
            finally
            {
                // The registry is static and shared, so the test skill is removed even when an
                // assert fails.
                Registry.Unregister("test_skill");
            }
        }
    }
}
