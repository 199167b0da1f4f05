/*
 * Lets the game and the GalacticScale planet and star detail screens treat vein types 27 and 28 as
 * crude oil (7). Install looks up each listed "Type:Method" in the game assembly, plus the
 * OnPlanetDataSet/OnStarDataSet methods of two GalacticScale classes when that mod is loaded, and
 * silently skips any that do not resolve. Each found method is rewritten by OilChecks. Before
 * every literal 7 that is immediately compared (ceq, beq, bne.un), OilChecks inserts a call to
 * OilComparable. That call maps the value already on the stack, so 27 becomes 7 and the comparison
 * succeeds. Labels move onto the inserted call so that branches aimed at the constant load still
 * run the mapping first.
 */
using HarmonyLib; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Reflection.Emit; namespace JalsaTec { internal static class FluidDeposits29G {
 // Vein types 27 and 28 are compared as crude oil (7).
 internal static int OilComparable(int type){return (type==27||type==28)?7:type;}
 internal static void Install(Harmony h){
  string[] vanilla={"PlayerAction_Inspect:GameTick","PlayerAction_Mine:GameTick","BuildTool_BlueprintPaste:CheckBuildConditions","BuildTool_Click:CheckBuildConditions","AstroResourceStatPlan:AddPlanetDetailedResources","UIVeinDetailNode:Refresh","UIVeinDetailNode:_OnUpdate","UIVeinDetail:_OnUpdate","UIPlanetDetail:OnPlanetDataSet","UIPlanetDetail:_OnUpdate","UIPlanetDetail:RefreshDynamicProperties","UIStarDetail:OnStarDataSet","UIStarDetail:_OnUpdate","UIStarDetail:RefreshDynamicProperties"};
  foreach(string entry in vanilla){var parts=entry.Split(':');var type=typeof(PlanetData).Assembly.GetType(parts[0]);var m=type==null?null:AccessTools.Method(type,parts[1]); if(m!=null)h.Patch(m,transpiler:new HarmonyMethod(typeof(FluidDeposits29G),nameof(OilChecks)) {priority=Priority.Last});}
  foreach(string typeName in new[]{"GalacticScale.PatchOnUIPlanetDetail","GalacticScale.PatchOnUIStarDetail"}){var type=AccessTools.TypeByName(typeName); if(type==null)continue;foreach(var m in AccessTools.GetDeclaredMethods(type).Where(m=>m.Name.StartsWith("OnPlanetDataSet")||m.Name.StartsWith("OnStarDataSet")))if(m.ReturnType==typeof(bool)||m.ReturnType==typeof(void))h.Patch(m,transpiler:new HarmonyMethod(typeof(FluidDeposits29G),nameof(OilChecks)) {priority=Priority.Last});}
 }
 internal static IEnumerable<CodeInstruction> OilChecks(IEnumerable<CodeInstruction> source){var code=source.ToList();var normalize=AccessTools.Method(typeof(FluidDeposits29G),nameof(OilComparable));for(int i=0;i<code.Count;i++){var c=code[i];if(c.LoadsConstant(7L)&&i+1<code.Count&&(code[i+1].opcode==OpCodes.Ceq||code[i+1].opcode==OpCodes.Beq||code[i+1].opcode==OpCodes.Beq_S||code[i+1].opcode==OpCodes.Bne_Un||code[i+1].opcode==OpCodes.Bne_Un_S)){var call=new CodeInstruction(OpCodes.Call,normalize);call.labels.AddRange(c.labels);c.labels.Clear();yield return call;}yield return c;}}
}}
