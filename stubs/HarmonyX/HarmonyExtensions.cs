// Stand-in for the HarmonyX-only members of Harmony (not the real HarmonyX): the calls the plugin
// makes that Lib.Harmony 2.4.3 does not have, as extension methods that hand on to Lib.Harmony.
// Lib.Harmony has no instance method that these calls could bind to instead: its PatchAll takes
// no argument or an Assembly, its Patch takes at most five arguments, it has no UnpatchSelf, and
// its CodeMatcher has MatchStartForward/MatchEndForward but no MatchForward.
using System.Collections.Generic;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Patches the Harmony-annotated methods of the one given type.</summary>
        public static List<MethodInfo> PatchAll(this Harmony harmony, System.Type type)
        {
            return harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>The six-argument Patch: the first five go to Lib.Harmony; an IL manipulator is
        /// never given by the plugin (always null).</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }

        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>Moves forward to the next match of the sequence, onto its first instruction
        /// (useEnd false) or its last (useEnd true); the matcher is invalid when none is found.</summary>
        public static CodeMatcher MatchForward(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches)
        {
            return useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);
        }
    }
}
