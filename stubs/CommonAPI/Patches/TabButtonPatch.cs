// Stand-in for the CommonAPI library's window patches (not the real thing): when the replicator
// window or an item/recipe picker initialises, a tab button (UITabButton, with an icon image) is
// added under it for each registered tab. CommonAPIPlugin installs the patch at its Awake.
using System.Reflection;
using CommonAPI.Systems;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CommonAPI.Patches
{
    public static class TabButtonPatch
    {
        public static void Install(Harmony harmony)
        {
            var postfix = new HarmonyMethod(typeof(TabButtonPatch).GetMethod(nameof(AddTabButtons), BindingFlags.Static | BindingFlags.NonPublic));
            harmony.Patch(AccessTools.Method(typeof(UIReplicatorWindow), "_OnInit"), postfix: postfix);
            harmony.Patch(AccessTools.Method(typeof(UIRecipePicker), "_OnInit"), postfix: postfix);
            harmony.Patch(AccessTools.Method(typeof(UIItemPicker), "_OnInit"), postfix: postfix);
        }

        private static void AddTabButtons(Component __instance)
        {
            foreach (TabData tab in TabSystem.GetAllTabs())
            {
                if (tab == null)
                    continue;
                var buttonObject = new GameObject("tab-button-" + tab.tabIndex, typeof(RectTransform));
                buttonObject.transform.SetParent(__instance.transform, false);
                var iconObject = new GameObject("icon", typeof(RectTransform), typeof(Image));
                iconObject.transform.SetParent(buttonObject.transform, false);
                UITabButton button = buttonObject.AddComponent<UITabButton>();
                button.icon = iconObject.GetComponent<Image>();
                button.Init(tab);
            }
        }
    }
}
