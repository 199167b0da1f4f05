// Stand-in for the CommonAPI library's tab button (not the real thing): the button of one
// registered tab in the replicator window or an item/recipe picker.
using UnityEngine;
using UnityEngine.UI;

namespace CommonAPI.Systems
{
    public class UITabButton : MonoBehaviour
    {
        public Image icon;
        private int tabIndex;
        private string tabName;

        /// <summary>Takes the tab's index and name; the icon image is given by the creator.</summary>
        public void Init(TabData tab)
        {
            tabIndex = tab.tabIndex;
            tabName = tab.tabName;
        }
    }
}
