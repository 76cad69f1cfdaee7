/*
 * Checks how the plug-in changes GameHistoryData by driving new games and in-memory saves while it
 * is loaded or unloaded. The class constructor and Dispose bracket every test with the plug-in's
 * private Awake and OnDestroy, reached through reflection. Tests that reconfigure or unload call
 * OnDestroy first, so Dispose then calls it a second time. The last test calls the transpiler
 * directly on a hand-built instruction list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Xunit;

namespace ExtendedTechQueue.Tests
{
    // Each test loads the plug-in as the loader does and unloads it at the end, so no patch
    // leaks into the next; one class, so they run in turn.
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Has to equal the path that BaseUnityPlugin's constructor builds from the plug-in's GUID,
        /// or Awake finds no file and keeps the defaults.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine("BepInEx", "config", "com.quavavex.extendedtechqueue.cfg");

        private readonly Plugin plugin = new Plugin();

        public PluginTests()
        {
            Call("Awake");
        }

        public void Dispose()
        {
            Call("OnDestroy");
        }

        private void Call(string name)
        {
            typeof(Plugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        }

        private static GameHistoryData NewGame()
        {
            var game = new GameHistoryData();
            game.SetForNewGame();
            return game;
        }

        /// <summary>
        /// Writes the layout that Import reads, a count and then that many ints, and rewinds the
        /// stream so the reader starts at the count.
        /// </summary>
        private static int[] LoadSave(IEnumerable<int> ids)
        {
            var save = new MemoryStream();
            var writer = new BinaryWriter(save);
            writer.Write(ids.Count());
            foreach (int id in ids) writer.Write(id);
            save.Position = 0;
            var game = new GameHistoryData();
            game.Import(new BinaryReader(save));
            return game.techQueue;
        }

        /// <summary>
        /// Harmony passes the patched method's return value in by the name __result; the -1 marks
        /// this postfix in MaxTechQueueCount.
        /// </summary>
        private static void OtherPostfix(ref int __result)
        {
            __result = -1;
        }

        [Fact]
        public void NewGameTakesTheConfiguredLength()
        {
            // Unloads first so that the next Awake binds the setting again. The file is deleted as
            // soon as Awake returns, so the 300 has to be taken during Awake.
            Call("OnDestroy");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[General]\nTechQueueLength = 300\n");
            try
            {
                Call("Awake");
            }
            finally
            {
                File.Delete(ConfigPath);
            }
            var game = NewGame();
            Assert.Equal(300, game.techQueue.Length);
            Assert.Equal(300, game.MaxTechQueueCount());
        }

        [Fact]
        public void LoadedSaveKeepsEveryQueuedTechnology()
        {
            Assert.Equal(Enumerable.Range(1, 120), LoadSave(Enumerable.Range(1, 120)));
            // A 3-id save comes back as 100 slots, 5, 0, 7 and then 97 zeros, while the 120-id
            // save keeps all 120.
            Assert.Equal(new[] { 5, 0, 7 }.Concat(new int[97]), LoadSave(new[] { 5, 0, 7 }));
        }

        [Fact]
        public void CapacityWithoutQueueIsTheGamesOwn()
        {
            // With neither SetForNewGame nor Import called, techQueue stays null, and the expected
            // capacity is then the game's own 8.
            Assert.Equal(8, new GameHistoryData().MaxTechQueueCount());
        }

        [Fact]
        public void UnloadRemovesOnlyThisPluginsPatches()
        {
            var other = new Harmony("other");
            other.Patch(AccessTools.Method(typeof(GameHistoryData), nameof(GameHistoryData.MaxTechQueueCount)),
                postfix: new HarmonyMethod(typeof(PluginTests), nameof(OtherPostfix)));
            // Unloads while the other instance's postfix is still in place. The 8-slot queue and
            // the cut of 10 ids to 8 must come back, while the -1 from the other patch must stay.
            Call("OnDestroy");
            try
            {
                Assert.Equal(8, NewGame().techQueue.Length);
                Assert.Equal(Enumerable.Range(1, 8), LoadSave(Enumerable.Range(1, 10)));
                Assert.Equal(-1, new GameHistoryData().MaxTechQueueCount());
            }
            finally
            {
                // Removes only the "other" id's patch, so the tests that follow see
                // MaxTechQueueCount without the -1.
                other.UnpatchAll("other");
            }
        }

        [Fact]
        public void ImportOfAnotherShapeThrows()
        {
            var transpiler = AccessTools.Method(typeof(Plugin).Assembly.GetType("ExtendedTechQueue.TechQueuePatch"), "PreserveImportedQueue");
            var body = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Callvirt, AccessTools.Method(typeof(BinaryReader), nameof(BinaryReader.ReadInt32))),
                new CodeInstruction(OpCodes.Stloc_0),
                new CodeInstruction(OpCodes.Ret),
            };
            // Invoke wraps whatever the transpiler throws in a TargetInvocationException, so the
            // expected InvalidOperationException is checked as its inner exception.
            var thrown = Assert.Throws<TargetInvocationException>(() => transpiler.Invoke(null, new object[] { body }));
            Assert.IsType<InvalidOperationException>(thrown.InnerException);
        }
    }
}
