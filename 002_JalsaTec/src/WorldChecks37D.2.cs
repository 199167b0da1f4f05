using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
namespace JalsaTec {
internal static class WorldChecks37D {
  /// <summary>
  /// Holds the last galaxy generated or shown in the selector. A start is checked only when its
  /// seed matches this one.
  /// </summary>
  static volatile GalaxyData preview;
  /// <summary>
  /// The seed the player confirmed with "Start anyway". int.MinValue means none.
  /// </summary>
  static int acceptedSeed=int.MinValue;
  /// <summary>
  /// Returns "" when nothing is missing or there are no stars. Otherwise the missing types are
  /// joined with " and ".
  /// </summary>
  internal static string Missing(GalaxyData galaxy){if(galaxy?.stars==null)return"";var problems=new List<string>();if(!galaxy.stars.Any(s=>s!=null&&s.type==EStarType.BlackHole))problems.Add("a black hole (Horizonite)");if(!galaxy.stars.Any(s=>s!=null&&s.type==EStarType.NeutronStar))problems.Add("a neutron star (Neutronite)");return string.Join(" and ",problems);}
  /// <summary>
  /// The hash gives a raw value of 4 to 20, scaled by oilSpeedMultiplier. Raw 10 with a multiplier
  /// of 2 gives 5. The conversion throws instead of wrapping.
  /// </summary>
  internal static int FluidAmount(int seed,int type,int vein){unchecked{uint value=(uint)(seed*747796405+type*-1403630843+vein*277803737);value^=value>>16;value*=0x85ebca77u;value^=value>>13;int raw=4+(int)(value%17U);return checked((int)Math.Round((double)raw/VeinData.oilSpeedMultiplier));}}
  internal static void Install(Harmony h){h.Patch(AccessTools.Method(typeof(UniverseGen),nameof(UniverseGen.CreateGalaxy),new[]{typeof(GameDesc)}),null,new HarmonyMethod(typeof(WorldChecks37D),nameof(Generated)),null,null,null);h.Patch(AccessTools.Method(typeof(UIGalaxySelect),"UpdateUIDisplay",new[]{typeof(GalaxyData)}),null,new HarmonyMethod(typeof(WorldChecks37D),nameof(Preview)),null,null,null);foreach(string name in new[]{nameof(DSPGame.StartGame),"StartGameSkipPrologue"})h.Patch(AccessTools.Method(typeof(DSPGame),name,new[]{typeof(GameDesc)}),new HarmonyMethod(typeof(WorldChecks37D),nameof(BeforeStart)),null,null,null,null);}
  static void Generated(GalaxyData __result){if(__result!=null)preview=__result;}
  static void Preview(GalaxyData __0){preview=__0;}
  /// <summary>
  /// Returning false cancels this start. "Start anyway" records the seed and calls the original
  /// method again, and the matching acceptedSeed then lets that call through.
  /// </summary>
  static bool BeforeStart(GameDesc __0,MethodBase __originalMethod){if(preview==null||preview.seed!=__0.galaxySeed)return true;string missing=Missing(preview);if(missing.Length==0||acceptedSeed==__0.galaxySeed)return true;bool galacticScale=Chainloader.PluginInfos.ContainsKey("dsp.galactic-scale.2");string text="WARNING: THIS GALAXY IS MISSING "+missing.ToUpperInvariant()+".\n\nYOU CANNOT COMPLETE ASTRAL WITHOUT THESE STARS.\n\nTheir exclusive minerals, Horizonite and Neutronite, are required for Astral's final production chains.";if(!galacticScale){UIMessageBox.Show("Astral: galaxy resource check",text+"\nChoose another seed before starting. No stars or planets were changed.","Back",1);return false;}UIMessageBox.Show("Astral: Galactic Scale configuration",text+"\n\nContinue only if this absence is intentional. Your progression will be blocked without another way to obtain these minerals.","Back","Start anyway",1,null,()=>{acceptedSeed=__0.galaxySeed;__originalMethod.Invoke(null,new object[]{__0});});return false;}
}
}
