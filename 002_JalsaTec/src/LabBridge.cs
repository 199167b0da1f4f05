/*
 * Extends the lab matrix catalog past its nine entries and redirects lab code that the
 * ResearchLabPatches methods were already wired into. Install turns two of those methods into
 * delegates, then applies the patch classes. The MatrixCallSites transpiler swaps each call to
 * ResearchLabPatches for MapAny, ColorAny or EffectAny, which wrap or replace the original.
 * ExtendCatalog grows the static matrix arrays, and EnsureBuffers grows each research lab's
 * per-matrix arrays to the same length. CreateUi clones window buttons for the added matrices, and
 * Layout places them whenever the window opens or updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace JalsaTec{internal static class LabBridge{
 /// <summary>
 /// Genesis is the Harmony ID named in HarmonyAfter, so these patches run after that ID's patches.
 /// The two delegates keep the original ResearchLabPatches methods callable after their call sites
 /// are redirected.
 /// </summary>
 const string Genesis="org.LoShin.GenesisBook";static Func<int,int,int> genesisColor;static Action<LabMatrixEffect,TechProto> genesisEffect;
 internal static void Install(Harmony h,bool diagnosticCounters=false){
  // Without this type there is nothing for the transpiler to redirect, so installation stops here.
  var labPatches=AccessTools.TypeByName("ProjectGenesis.Patches.ResearchLabPatches");if(labPatches==null)throw new InvalidOperationException("Faltan parches de laboratorios Genesis3.2.4.");
  // The delegates are bound before any PatchAll, because ColorAny and EffectAny call them as soon
  // as patched code runs; CreateDelegate throws if a signature differs.
  genesisColor=(Func<int,int,int>)Delegate.CreateDelegate(typeof(Func<int,int,int>),AccessTools.Method(labPatches,"FactorySystem_GameTickLabResearchMode_FixTechShaderStates_Method"));
  genesisEffect=(Action<LabMatrixEffect,TechProto>)Delegate.CreateDelegate(typeof(Action<LabMatrixEffect,TechProto>),AccessTools.Method(labPatches,"LabMatrixEffect_Patch_Method"));
  // The two probe classes are patched only when diagnosticCounters is true.
  h.PatchAll(typeof(MatrixCallSites));h.PatchAll(typeof(LabUiCreate));h.PatchAll(typeof(LabUiUpdate));h.PatchAll(typeof(LabUiOpen));LabLayout26.Install(h,labPatches);h.PatchAll(typeof(LabImport));h.PatchAll(typeof(LabFunction));if(diagnosticCounters){h.PatchAll(typeof(LabResearchProbe));h.PatchAll(typeof(LabProductionProbe));}}
 /// <summary>
 /// Turns a catalog id into matrixIds[0] plus its index, and returns ids not in the catalog
 /// unchanged; if matrixIds[0] were 100 and id sat at index 9, the result would be 109.
 /// </summary>
 static int MapAny(int id){int i=Array.IndexOf(LabComponent.matrixIds,id);return i<0?id:LabComponent.matrixIds[0]+i;}
 /// <summary>
 /// Keeps the original shader state and ORs in the native mask of any added matrix that matches
 /// index.
 /// </summary>
 static int ColorAny(int index,int mask){int native=genesisColor(index,mask);ResearchColor(index,ref native);return native;}
 /// <summary>
 /// Effect returns true only for a null tech, so the original method runs only in that case.
 /// </summary>
 static void EffectAny(LabMatrixEffect effect,TechProto tech){if(Effect(effect,tech))genesisEffect(effect,tech);}
 [HarmonyPatch] static class MatrixCallSites{
  [HarmonyTargetMethods] static IEnumerable<MethodBase> Targets(){
   // Throws unless exactly two six-parameter InsertInto overloads whose first parameter is int or
   // uint exist.
   yield return AccessTools.Method(typeof(LabComponent),"InternalUpdateAssemble");yield return AccessTools.Method(typeof(FactorySystem),"GameTickLabResearchMode");yield return AccessTools.Method(typeof(LabMatrixEffect),"Update");var insert=AccessTools.GetDeclaredMethods(typeof(PlanetFactory)).Where(m=>m.Name=="InsertInto"&&m.GetParameters().Length==6&&(m.GetParameters()[0].ParameterType==typeof(int)||m.GetParameters()[0].ParameterType==typeof(uint))).ToArray();if(insert.Length!=2)throw new InvalidOperationException("Se esperaban2 variantes PlanetFactory.InsertInto.");foreach(var m in insert)yield return m;}
  /// <summary>
  /// Runs after the Genesis ID's transpilers at last priority, so their call instructions are
  /// already in the IL being scanned.
  /// </summary>
  [HarmonyTranspiler,HarmonyAfter(Genesis),HarmonyPriority(Priority.Last)]static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions,MethodBase __originalMethod){
   // Only the operand is changed, so the arguments already pushed for the old call are passed to
   // the replacement.
   var list=instructions.ToList();int count=0;foreach(var ins in list){if(!(ins.operand is MethodInfo m)||m.DeclaringType.FullName!="ProjectGenesis.Patches.ResearchLabPatches")continue;string name=m.Name=="ChangeMatrixIds"?"MapAny":m.Name=="FactorySystem_GameTickLabResearchMode_FixTechShaderStates_Method"?"ColorAny":m.Name=="LabMatrixEffect_Patch_Method"?"EffectAny":null;if(name!=null){ins.operand=AccessTools.Method(typeof(LabBridge),name);count++;}}
   // GameTickLabResearchMode must have two redirected calls and every other target one; any other
   // count throws and stops patching that method.
   int expected=__originalMethod.Name=="GameTickLabResearchMode"?2:1;if(count!=expected)throw new InvalidOperationException("JOSE LAB: no coincide parche Genesis en "+__originalMethod.Name+"; cambios="+count+" esperado="+expected);return list;}}
 [HarmonyPatch(typeof(UILabWindow),"_OnCreate")] static class LabUiCreate{[HarmonyPostfix,HarmonyAfter(Genesis),HarmonyPriority(Priority.Last)]static void Postfix(UILabWindow __instance){CreateUi(__instance);}}
 [HarmonyPatch(typeof(UILabWindow),"_OnOpen")] static class LabUiOpen{[HarmonyPostfix,HarmonyAfter(Genesis),HarmonyPriority(Priority.Last)]static void Postfix(UILabWindow __instance){Layout(__instance);}}
 [HarmonyPatch(typeof(UILabWindow),"_OnUpdate")] static class LabUiUpdate{[HarmonyPostfix,HarmonyAfter(Genesis),HarmonyPriority(Priority.Last)]static void Postfix(UILabWindow __instance){Layout(__instance);}}
 /// <summary>
 /// Import and SetFunction are where a lab gets its arrays, so they are resized to the extended
 /// catalog length right afterwards.
 /// </summary>
 [HarmonyPatch(typeof(LabComponent),"Import")] static class LabImport{[HarmonyPostfix]static void Postfix(ref LabComponent __instance){EnsureBuffers(ref __instance);}}
 [HarmonyPatch(typeof(LabComponent),"SetFunction")] static class LabFunction{[HarmonyPostfix]static void Postfix(ref LabComponent __instance){EnsureBuffers(ref __instance);}}
 [HarmonyPatch(typeof(LabComponent),"InternalUpdateResearch")] static class LabResearchProbe{
  /// <summary>
  /// Records the served count for Plugin.Matrix before the research tick; -1 means the postfix does
  /// nothing.
  /// </summary>
  [HarmonyPrefix]static void Prefix(ref LabComponent __instance,out int __state){__state=-1;if(!Plugin.Ready||__instance.techId!=Plugin.Research)return;int i=Array.IndexOf(LabComponent.matrixIds,Plugin.Matrix);__state=i<0||__instance.matrixServed==null||i>=__instance.matrixServed.Length?-1:__instance.matrixServed[i];}
  /// <summary>
  /// The drop in matrixServed during the tick is the amount consumed; Interlocked makes the add
  /// atomic.
  /// </summary>
  [HarmonyPostfix]static void Postfix(ref LabComponent __instance,int __state){if(__state<0)return;int i=Array.IndexOf(LabComponent.matrixIds,Plugin.Matrix);int add=__state-__instance.matrixServed[i];if(add>0)System.Threading.Interlocked.Add(ref Plugin.ResearchPointsConsumed,add);}}
 [HarmonyPatch(typeof(LabComponent),"InternalUpdateAssemble")] static class LabProductionProbe{
  /// <summary>
  /// Records produced[0] only for recipe 9254 and a non-null produced array.
  /// </summary>
  [HarmonyPrefix]static void Prefix(ref LabComponent __instance,out int __state){__state=Plugin.Ready&&__instance.recipeId==9254&&__instance.produced!=null?__instance.produced[0]:-1;}
  [HarmonyPostfix]static void Postfix(ref LabComponent __instance,int __state){if(__state<0)return;int add=__instance.produced[0]-__state;if(add>0)System.Threading.Interlocked.Add(ref Plugin.MatrixProduced,add);}}
 internal static void ExtendCatalog(){
  // Requires exactly nine ids, none of them Plugin.Matrix.
  if(LabComponent.matrixIds.Length!=9||LabComponent.matrixIds.Contains(Plugin.Matrix))throw new InvalidOperationException("Se esperaban las9 matrices originales de Genesis. No se fuerza un registro incompatible.");
  // matrixShaderStates has one more slot than there are ids, and slot i belongs to matrixIds[i-1];
  // with n=11, slots 10 and 11 copy the states of the native matrices that NativeState picks for
  // matrixIds[9] and matrixIds[10].
  LabComponent.matrixIds=LabComponent.matrixIds.Concat(Plugin.ExtendedMatrices).ToArray();Array.Resize(ref LabComponent.matrixPoints,LabComponent.matrixIds.Length);int n=LabComponent.matrixIds.Length;Array.Resize(ref LabComponent.matrixShaderStates,n+1);for(int i=10;i<=n;i++)LabComponent.matrixShaderStates[i]=LabComponent.matrixShaderStates[MatrixVisuals42.NativeState(LabComponent.matrixIds[i-1])];}
 /// <summary>
 /// Changes __result only for ids in ExtendedMatrices that are present in matrixIds.
 /// </summary>
 static void MapId(int __0,ref int __result){if(!Plugin.ExtendedMatrices.Contains(__0))return;int i=Array.IndexOf(LabComponent.matrixIds,__0);if(i>=0)__result=LabComponent.matrixIds[0]+i;}
 /// <summary>
 /// __0 may be an added matrix's array index or its offset from matrixIds[0]; the first match ORs
 /// in that matrix's native mask.
 /// </summary>
 static void ResearchColor(int __0,ref int __result){foreach(int m in Plugin.ExtendedMatrices)if(__0==Array.IndexOf(LabComponent.matrixIds,m)||__0==m-LabComponent.matrixIds[0]){__result|=MatrixVisuals42.NativeMask(m);break;}}
 /// <summary>
 /// Clears techMatUse and marks the index of each catalog matrix the tech consumes; items outside
 /// the catalog or the array are skipped, and null Items counts as empty.
 /// </summary>
 static bool Effect(LabMatrixEffect __0,TechProto __1){if(__1==null)return true;var used=(bool[])AccessTools.Field(typeof(LabMatrixEffect),"techMatUse").GetValue(__0);Array.Clear(used,0,used.Length);foreach(int item in __1.Items??new int[0]){int i=Array.IndexOf(LabComponent.matrixIds,item);if(i>=0&&i<used.Length)used[i]=true;}return false;}
 /// <summary>
 /// Only research-mode labs are touched, and arrays only ever grow; Array.Resize keeps existing
 /// values and creates the array when it is null.
 /// </summary>
 internal static void EnsureBuffers(ref LabComponent lab){if(!lab.researchMode)return;int n=LabComponent.matrixIds.Length;if(lab.matrixServed==null||lab.matrixServed.Length<n)Array.Resize(ref lab.matrixServed,n);if(lab.matrixIncServed==null||lab.matrixIncServed.Length<n)Array.Resize(ref lab.matrixIncServed,n);if(lab.needs==null||lab.needs.Length<n)Array.Resize(ref lab.needs,n);}
 /// <summary>
 /// Reads and writes fields by name on the owner's runtime type through reflection.
 /// </summary>
 static T[] Get<T>(object owner,string name){return (T[])AccessTools.Field(owner.GetType(),name).GetValue(owner);}
 static void Set(object owner,string name,object value){AccessTools.Field(owner.GetType(),name).SetValue(owner,value);}
 /// <summary>
 /// Array.Resize yields a new array, so it is written back to the field; new slots start as null.
 /// </summary>
 static T[] Resize<T>(object w,string name,int n){var s=Get<T>(w,name);Array.Resize(ref s,n);Set(w,name,s);return s;}
 /// <summary>
 /// Exactly nine existing buttons are required; itemIncs holds three images per button.
 /// </summary>
 internal static void CreateUi(UILabWindow w){int n=9+Plugin.ExtendedMatrices.Length;var buttons=Get<UIButton>(w,"itemButtons");int old=buttons.Length;if(old!=9)throw new InvalidOperationException("UILabWindow esperaba9 botones despues de Genesis; recibidos "+old);buttons=Resize<UIButton>(w,"itemButtons",n);Image[] icons=Resize<Image>(w,"itemIcons",n),fg=Resize<Image>(w,"itemPercents",n),locked=Resize<Image>(w,"itemLocks",n);var texts=Resize<Text>(w,"itemCountTexts",n);var inc=Resize<Image>(w,"itemIncs",n*3);
  // Each clone copies button 0 under the same parent, and its parts are found by child name; the
  // three inc images are the first three children of icon.
  for(int i=old;i<n;i++){var go=UnityEngine.Object.Instantiate(buttons[0].gameObject,buttons[0].transform.parent,false);go.name="jose-matrix-"+i;buttons[i]=go.GetComponent<UIButton>();icons[i]=go.transform.Find("icon").GetComponent<Image>();fg[i]=go.transform.Find("fg").GetComponent<Image>();locked[i]=go.transform.Find("locked").GetComponent<Image>();texts[i]=go.transform.Find("cnt-text").GetComponent<Text>();for(int j=0;j<3;j++)inc[i*3+j]=go.transform.Find("icon").GetChild(j).GetComponent<Image>();}}
 /// <summary>
 /// Passes the current, possibly resized, button array to LabLayout26.Arrange.
 /// </summary>
 internal static void Layout(UILabWindow w){LabLayout26.Arrange(w,Get<UIButton>(w,"itemButtons"));}}}
