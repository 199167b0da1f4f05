using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace JalsaTec {
/// <summary>The game rewrites version text, so the persistent label belongs at its final write.</summary>
internal static class VersionLabel38 {
 static readonly System.Reflection.FieldInfo TextField=AccessTools.Field(typeof(UIVersionText),"textComp");
 /// <summary>
 /// Drops earlier "Astral " lines and trailing blanks so repeated refreshes never stack labels.
 /// "X\nAstral · 0.38\n" becomes "X\r\nAstral · 0.39.0".
 /// </summary>
 internal static string Append(string text){var lines=(text??"").Replace("\r\n","\n").Split('\n').Where(s=>!s.Trim().StartsWith("Astral ",System.StringComparison.Ordinal)).ToList();while(lines.Count>0&&lines[lines.Count-1]=="")lines.RemoveAt(lines.Count-1);lines.Add("Astral · 0.39.0");return string.Join("\r\n",lines);}
 internal static void Install(Harmony harmony){harmony.Patch(AccessTools.Method(typeof(UIVersionText),nameof(UIVersionText.Refresh)),null,new HarmonyMethod(typeof(VersionLabel38),nameof(After)){priority=Priority.Last});}
 /// <summary>
 /// Overflow keeps the added line from being clipped.
 /// </summary>
 static void After(UIVersionText __instance){var text=TextField.GetValue(__instance) as Text;if(text==null)return;text.text=Append(text.text);text.verticalOverflow=VerticalWrapMode.Overflow;}
}
}
