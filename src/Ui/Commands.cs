/*
 * Gives the game's console one command, "autoverk", whose second word picks an action. Starts and
 * resumes go through Plugin's StartWhenFree and ResumeWhenFree, so they wait for the player to be
 * free and for any open menu to close, while pause and stop act on the Runner at once. Describe
 * turns the runner's state into one line, and Plugin uses it too when there is nothing to resume.
 * Plugin registers the command in Awake and takes it back off in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using AutoVerk.Engine;
using AutoVerk.Game;

namespace AutoVerk.Ui
{
    /// <summary>
    /// The console command, for what the window does and the developer skills it doesn't show:
    ///
    ///   autoverk skills [all]          — what can be started (all adds the developer skills)
    ///   autoverk run &lt;skill&gt; [key=value …]
    ///   autoverk preview &lt;skill&gt; [key=value …]
    ///   autoverk pause | resume | stop | status
    /// </summary>
    internal static class Commands
    {
        private const string Name = "autoverk";
        private const string Usage =
            "autoverk skills [all] | run <skill> [name=value …] | preview <skill> [name=value …] | preview hide | pause | resume | stop | status";

        public static void Register(Plugin plugin)
        {
            // The command object isn't kept, so Unregister finds it again by Name in Terminal's
            // static dictionary.
            new Terminal.ConsoleCommand(Name, Usage, args => Run(plugin, args), optionsFetcher: () => new List<string>
            {
                "skills", "run", "preview", "pause", "resume", "stop", "status",
            });
        }

        /// <summary>Takes this command back off the game's terminal.</summary>
        public static void Unregister()
        {
            // That dictionary is private to Terminal, so it is reached through a Harmony field
            // reference.
            var commands = AccessTools.StaticFieldRefAccess<Terminal, Dictionary<string, Terminal.ConsoleCommand>>("commands");
            commands.Remove(Name);
        }

        private static void Run(Plugin plugin, Terminal.ConsoleEventArgs args)
        {
            var write = new Action<string>(args.Context.AddString);
            // Args[0] is the command's own name, so a bare "autoverk" falls through to status.
            var verb = args.Args.Length > 1 ? args.Args[1] : "status";
            var runner = plugin.Runner;

            switch (verb)
            {
                case "skills":
                    var all = args.Args.Length > 2 && args.Args[2] == "all";
                    foreach (var info in all ? Registry.AllSkills : Registry.Skills)
                        write(info.Usage + "  · " + (info.ForDevelopers ? "(dev) " : "") + info.Description);
                    if (!all)
                        write("'autoverk skills all' lists the developer skills too");
                    break;

                case "run":
                    // Everything after the verb becomes one console line: "autoverk run chop
                    // tree=oak" gives "chop tree=oak".
                    var skill = Registry.FromLine(string.Join(" ", args.Args.Skip(2)), out var error);
                    write(skill != null ? plugin.StartWhenFree(skill) : error);
                    break;

                case "preview":
                    var line = string.Join(" ", args.Args.Skip(2));
                    // A bare "preview" hides the preview as well, so it never reaches the parser
                    // as an empty line.
                    if (line == "" || line == "hide")
                        { Markers.Hide(); write("preview hidden"); }
                    else
                        write(Registry.PreviewLine(line));
                    break;

                case "pause":
                    // A pause takes hold at once, but a resume goes through the plugin so that it
                    // waits for menus to close.
                    runner.Pause("paused from the console");
                    write(Describe(runner));
                    break;
                case "resume":
                    write(plugin.ResumeWhenFree());
                    break;
                case "stop":
                    runner.Stop("stopped from the console");
                    write(Describe(runner));
                    break;
                case "status":
                    write(Describe(runner));
                    break;
                default:
                    write(Usage);
                    break;
            }
        }

        public static string Describe(Runner runner)
        {
            switch (runner.State)
            {
                case RunState.Running:  return "running: " + runner.Path + (runner.Status != null ? " · " + runner.Status : "");
                case RunState.Paused:   return "paused (" + runner.PauseReason + "): " + runner.Path;
                // Root is only read here once the run has finished.
                case RunState.Finished: return $"finished: {runner.Root} → {runner.Outcome}" + (runner.Root.Report != null ? " · " + runner.Root.Report : "");
                default:    return "idle";
            }
        }
    }
}
