using HarmonyLib;using UnityEngine;
namespace JalsaTec {
internal static partial class TreeConnections38A {
 internal static bool Astral(TechProto t)=>t!=null&&t.ID<2000&&(t.ID==1202||t.ID==1901||(t.ID>=1964&&t.ID<=1999));
 /// <summary>
 /// The edge from 1900 to 1964 is always shown. Astral edges appear only when both ends sit on the
 /// same side of the gate, 10 past the entrance's y (or -53 without it).
 /// </summary>
 internal static bool VisibleEdge(TechProto from,TechProto to){if(from==null||to==null)return false;if(from.ID==1900&&to.ID==1964)return true;if(Plugin.HiddenNodes32.Contains(from.ID)||Plugin.HiddenNodes32.Contains(to.ID))return false;var entrance=LDB.techs.Select(1964);float gate=(entrance==null?-63:entrance.Position.y)+10;return(!Astral(from)&&!Astral(to))||(from.Position.y<gate==to.Position.y<gate);}
 /// <summary>
 /// Priority 800 runs this before most prefixes, so positions are set before the tree builds.
 /// </summary>
 internal static void Install(Harmony h){h.Patch(AccessTools.Method(typeof(UITechTree),"_OnInit"),new HarmonyMethod(typeof(TreeConnections38A),nameof(BeforeInit)){priority=800},null,null,null,null);}
 static void BeforeInit(){if(Plugin.Ready)Normalize();}
}
}
