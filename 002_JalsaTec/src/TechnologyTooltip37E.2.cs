using System.Linq;
using System.Reflection; using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine.UI;
namespace JalsaTec {
internal static class TechnologyTooltip37E {
 /// <summary>
 /// Matches a backslash, a "jose-" tag, then "-;". The tag group keeps the "jose-" prefix.
 /// </summary>
 static readonly Regex Tag=new Regex("\\\\(?<tag>jose-[A-Za-z0-9_-]+)-;",RegexOptions.CultureInvariant);
 static readonly FieldInfo PreTechText=AccessTools.Field(typeof(UIItemTip),"preTechText");
 /// <summary>
 /// The ordinal check skips the regex for most text. A tag with no matching tech is left as it was.
 /// </summary>
 internal static string Readable(string text){if(string.IsNullOrEmpty(text)||text.IndexOf("\\jose-",System.StringComparison.Ordinal)<0)return text;return Tag.Replace(text,m=>{string tag=m.Groups["tag"].Value;var tech=LDB.techs?.dataArray?.FirstOrDefault(t=>t!=null&&t.IconTag==tag);return tech==null?m.Value:Localization.Translate(tech.Name??"");});}
 /// <summary>
 /// Priority.Last runs this after other postfixes have written the tooltip.
 /// </summary>
 internal static void Install(Harmony h){h.Patch(AccessTools.Method(typeof(UIItemTip),nameof(UIItemTip.SetTip),null),null,new HarmonyMethod(typeof(TechnologyTooltip37E),nameof(AfterTip)){priority=Priority.Last},null,null,null);}
 static void AfterTip(UIItemTip __instance){if(!Plugin.Ready||PreTechText==null)return;var text=PreTechText.GetValue(__instance) as Text;if(text==null)return;string value=text.text;string converted=Readable(value);if(value!=converted)text.text=converted;}
}
}
