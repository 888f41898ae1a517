/*
 * Adds the Plugin to a fresh world and checks that it registers its console command, all ten
 * skills in id order, the fight_back reflex and its Harmony patch. It then destroys the plugin and
 * checks that the command and the patches are gone. The assembly attribute runs the tests one at a
 * time, since they share static game, registry and Harmony state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AutoVerk;
using AutoVerk.Engine;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void TheLoaderStartsThePluginAndDestroyingItTakesItAllBack()
        {
            World.Create();
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            var commands = AccessTools.StaticFieldRefAccess<Terminal, Dictionary<string, Terminal.ConsoleCommand>>("commands");
            var rayTest = AccessTools.Method(typeof(Player), "PieceRayTest");

            var mod = new GameObject("AutoVerk").AddComponent<Plugin>();

            Assert.Empty(Host.Errors);
            Assert.True(commands.ContainsKey("autoverk"));
            Assert.Equal(new[] { "collect", "equip", "gather", "mine", "move_to", "place", "plant", "rest", "strike", "wait" },
                Registry.AllSkills.Select(s => s.Id));
            Assert.Contains(Registry.Reflexes, r => r.Id == "fight_back");
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(rayTest).Owners);

            Object.Destroy(mod.gameObject);
            // Unity defers Destroy, so the host is flushed before the teardown is checked.
            Host.Flush();

            Assert.False(commands.ContainsKey("autoverk"));
            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        }
    }
}
