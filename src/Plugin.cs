/*
 * Raises the game's research queue limit through Harmony patches applied on Awake. On save import,
 * a transpiler widens the queue allocation so stored entries fit. A postfix on Import and
 * SetForNewGame then resizes the array to the configured length while keeping occupied slots.
 * MaxTechQueueCount reports the array's real length, so the reported limit follows the resize.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;

namespace ExtendedTechQueue
{
    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModInfo.Version)]
    [BepInProcess("DSPGAME.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the patch methods can read it; it stays null until Awake binds it, which
        /// ResizeTechQueue checks for.
        /// </summary>
        internal static ConfigEntry<int> TechQueueLength;

        private Harmony harmony;

        private void Awake()
        {
            // The acceptable-value range limits the setting to 8 through 1000; the default is 100.
            TechQueueLength = Config.Bind(
                "General",
                "TechQueueLength",
                100,
                new ConfigDescription(
                    "Maximum research queue length. Vanilla is 8. Applied when a save is loaded or a new game is initialized.",
                    new AcceptableValueRange<int>(8, 1000)));

            harmony = new Harmony(ModInfo.HarmonyId);
            // Only the patch methods in TechQueuePatch are applied, under the id from ModInfo.
            harmony.PatchAll(typeof(TechQueuePatch));
            Logger.LogInfo(string.Format("{0} v{1} loaded. Queue length: {2}", ModInfo.Name, ModInfo.Version, TechQueueLength.Value));
        }

        private void OnDestroy()
        {
            // The null-conditional covers a destroy before Awake created the instance.
            harmony?.UnpatchSelf();
            harmony = null;
        }
    }

    [HarmonyPatch]
    internal static class TechQueuePatch
    {
        // Report the runtime queue capacity as the maximum queue count.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameHistoryData), nameof(GameHistoryData.MaxTechQueueCount))]
        private static void AfterMaxTechQueueCount(GameHistoryData __instance, ref int __result)
        {
            // Without a queue array, the original result is left unchanged.
            if (__instance?.techQueue != null)
            {
                __result = __instance.techQueue.Length;
            }
        }

        // Import allocates the queue from a count it reads from the save. Widen that
        // allocation with the stored length so a save holding more queued
        // technologies is not truncated before the postfix below can grow it further.
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(GameHistoryData), nameof(GameHistoryData.Import))]
        private static System.Collections.Generic.IEnumerable<CodeInstruction> PreserveImportedQueue(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            var queueField = AccessTools.Field(typeof(GameHistoryData), nameof(GameHistoryData.techQueue));
            var readInt = AccessTools.Method(typeof(System.IO.BinaryReader), nameof(System.IO.BinaryReader.ReadInt32), Type.EmptyTypes);
            var max = AccessTools.Method(typeof(Math), nameof(Math.Max), new[] { typeof(int), typeof(int) });
            int replaced = 0;

            // Starting at 4 keeps code[i - 4] in range, and i + 1 < Count keeps code[i + 1] in
            // range.
            for (int i = 4; i + 1 < code.Count; i++)
            {
                // Matches an int newarr stored straight into techQueue, with ReadInt32 called four
                // instructions earlier; code[i - 3] is then expected to store that read value.
                if (code[i].opcode != System.Reflection.Emit.OpCodes.Newarr
                    || !Equals(code[i].operand, typeof(int))
                    || !code[i + 1].StoresField(queueField)
                    || !code[i - 4].Calls(readInt))
                {
                    continue;
                }

                // Loading that local pushes the stored length above the allocation size already on
                // the stack.
                var lengthLoad = LoadStoredLocal(code[i - 3]);
                // Moving labels and blocks off the newarr makes branches that targeted it land on
                // the inserted load, so Max runs on every path.
                lengthLoad.labels.AddRange(code[i].labels);
                code[i].labels.Clear();
                lengthLoad.blocks.AddRange(code[i].blocks);
                code[i].blocks.Clear();

                // Turn the allocation size into Max(allocationSize, storedLength).
                code.Insert(i, lengthLoad);
                code.Insert(i + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, max));
                replaced++;
                // Skips the two inserted instructions; the loop increment then steps past the
                // newarr.
                i += 2;
            }

            // Exactly one match is required; zero or several matches throw, so the patch fails
            // instead of editing an unexpected method.
            if (replaced != 1)
            {
                throw new InvalidOperationException("Extended Tech Queue could not locate the saved research queue allocation in GameHistoryData.Import.");
            }

            return code;
        }

        /// <summary>
        /// Maps each stloc form to the matching ldloc with the same operand; any other opcode
        /// throws.
        /// </summary>
        private static CodeInstruction LoadStoredLocal(CodeInstruction store)
        {
            if (store.opcode == System.Reflection.Emit.OpCodes.Stloc_0) return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_0);
            if (store.opcode == System.Reflection.Emit.OpCodes.Stloc_1) return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_1);
            if (store.opcode == System.Reflection.Emit.OpCodes.Stloc_2) return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_2);
            if (store.opcode == System.Reflection.Emit.OpCodes.Stloc_3) return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_3);
            if (store.opcode == System.Reflection.Emit.OpCodes.Stloc_S) return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc_S, store.operand);
            if (store.opcode == System.Reflection.Emit.OpCodes.Stloc) return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc, store.operand);
            throw new InvalidOperationException("Extended Tech Queue could not identify the saved research queue length local.");
        }

        // After Import and SetForNewGame, resize the queue to the configured length.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameHistoryData), nameof(GameHistoryData.SetForNewGame))]
        [HarmonyPatch(typeof(GameHistoryData), nameof(GameHistoryData.Import))]
        private static void ResizeTechQueue(GameHistoryData __instance)
        {
            if (__instance?.techQueue == null || Plugin.TechQueueLength == null)
            {
                return;
            }

            // Keep every occupied slot so a shorter TechQueueLength cannot
            // discard queued research.
            int livePrefix = 0;
            // livePrefix ends as one past the last nonzero entry, so zero gaps before it are kept
            // too.
            for (int i = 0; i < __instance.techQueue.Length; i++)
            {
                if (__instance.techQueue[i] != 0)
                {
                    livePrefix = i + 1;
                }
            }
            // Example: a 12-slot queue whose last nonzero entry is at index 9 gives livePrefix 10;
            // with TechQueueLength 8, newLength is Max(8, Max(8, 10)) = 10.
            int newLength = Math.Max(8, Math.Max(Plugin.TechQueueLength.Value, livePrefix));
            if (__instance.techQueue.Length == newLength)
            {
                return;
            }

            int[] queue = new int[newLength];
            // Copies the shorter of the two lengths; slots beyond the old length stay zero.
            Array.Copy(__instance.techQueue, queue, Math.Min(__instance.techQueue.Length, queue.Length));
            __instance.techQueue = queue;
        }
    }
}
