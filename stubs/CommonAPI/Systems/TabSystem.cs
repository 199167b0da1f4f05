// Stand-in for the CommonAPI library's tab system (not the real thing): extra tabs of the
// replicator and the item/recipe pickers, registered by string key. Tabs 1 and 2 are the game's
// own, so the first registered tab gets index 3.
using System;
using System.Collections.Generic;

namespace CommonAPI.Systems
{
    public class TabData
    {
        public int tabIndex;
        public readonly string tabName;
        public readonly string tabIconPath;

        public TabData(string tabName, string tabIconPath)
        {
            this.tabName = tabName;
            this.tabIconPath = tabIconPath;
        }
    }

    public static class TabSystem
    {
        // Indexed by tab index; 0, 1 and 2 hold no registered tab.
        private static readonly List<TabData> tabs = new List<TabData> { null, null, null };
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int RegisterTab(string key, TabData tab)
        {
            tab.tabIndex = tabs.Count;
            tabs.Add(tab);
            ids[key] = tab.tabIndex;
            return tab.tabIndex;
        }

        public static int GetTabId(string key)
        {
            if (!ids.TryGetValue(key, out int id))
                throw new ArgumentException("No tab registered with key " + key);
            return id;
        }

        /// <summary>Every tab by its index; the entries of the game's own tabs are null.</summary>
        public static TabData[] GetAllTabs()
        {
            return tabs.ToArray();
        }
    }
}
