// Stand-in for the two HarmonyX members that src/Plugin.cs calls and Lib.Harmony lacks;
// both hand on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyX
    {
        /// <summary>
        /// Patches every target that a method of the type names with [HarmonyPatch(type, name)],
        /// as a postfix or transpiler by its [HarmonyPostfix] or [HarmonyTranspiler].
        /// </summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            foreach (var method in AccessTools.GetDeclaredMethods(type))
            {
                foreach (HarmonyPatch target in method.GetCustomAttributes(typeof(HarmonyPatch), false))
                {
                    var original = AccessTools.Method(target.info.declaringType, target.info.methodName);
                    if (method.IsDefined(typeof(HarmonyPostfix), false)) harmony.Patch(original, postfix: new HarmonyMethod(method));
                    if (method.IsDefined(typeof(HarmonyTranspiler), false)) harmony.Patch(original, transpiler: new HarmonyMethod(method));
                }
            }
        }

        /// <summary>
        /// Removes the patches made under this instance's own id and no other's.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
