/*
 * Hides tech tree nodes listed in Plugin.HiddenNodes32, with their connection groups, as a
 * last-priority postfix on four UITechTree methods, so nodes those methods show again are hidden
 * once more.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace JalsaTec{internal static class TreeView32{internal static void Install(Harmony h){foreach(var m in new[]{"_OnInit","OnPageChanged","_OnOpen","OnTechUnlocked"})h.Patch(AccessTools.Method(typeof(UITechTree),m),postfix:new HarmonyMethod(typeof(TreeView32),nameof(HideRetired)){priority=Priority.Last});}
 static void HideRetired(Dictionary<int,UITechNode> ___nodes){if(___nodes==null)return;foreach(int id in Plugin.HiddenNodes32){if(___nodes.TryGetValue(id,out var n)&&n!=null){n.gameObject.SetActive(false);if(n.connGroup!=null)n.connGroup.gameObject.SetActive(false);}}}}}
