/*
 * Makes GalacticScale.VeinAlgorithms.AddSpecialVeins read GSStar.BinaryCompanion through a
 * null-tolerant helper, by transpiling each direct field read into a call to CompanionName.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Reflection.Emit; using HarmonyLib;
namespace JalsaTec {
internal static class GSCompatibility391 {
    private static FieldInfo Companion;
    internal static void Install(Harmony harmony) {
        Type veins=AccessTools.TypeByName("GalacticScale.VeinAlgorithms");
        // If that type is absent, nothing is patched; if it exists but the field or method has
        // another shape, installation throws.
        if(veins==null)return;
        Companion=AccessTools.Field(AccessTools.TypeByName("GalacticScale.GSStar"),"BinaryCompanion");
        var method=AccessTools.Method(veins,"AddSpecialVeins");
        if(Companion==null || Companion.FieldType!=typeof(string) || method==null) throw new InvalidOperationException("Astral 0.39.1: unsupported Galactic Scale special-vein API");
        // Priority.Last orders this transpiler after the others on the same method.
        harmony.Patch(method,transpiler:new HarmonyMethod(typeof(GSCompatibility391),"SafeCompanionReads"){priority=Priority.Last});
    }
    internal static string CompanionName(object star){return star==null?null:(string)Companion.GetValue(star);}
    internal static IEnumerable<CodeInstruction> SafeCompanionReads(IEnumerable<CodeInstruction> source){
        var code=source.ToList();int count=0;var safe=AccessTools.Method(typeof(GSCompatibility391),"CompanionName");
        // The star reference already on the stack becomes the static call's argument, so a null
        // star yields null instead of throwing.
        foreach(var item in code)if(item.opcode==OpCodes.Ldfld && item.operand is FieldInfo f && f.Name=="BinaryCompanion" && f.DeclaringType.FullName=="GalacticScale.GSStar"){item.opcode=OpCodes.Call;item.operand=safe;count++;}
        // Any count other than two aborts the patch.
        if(count!=2)throw new InvalidOperationException("Astral 0.39.1: expected two GS binary-companion reads, found "+count);
        return code;
    }
}
}
