using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace JalsaTec
{
    internal static class DifficultyLayout37G
    {
        /// <summary>
        /// Puts the button 24 units right of the anchor and 56 up, then pulls it back so its right
        /// edge stays 16 units inside the canvas.
        /// </summary>
        internal static void Place(UIGalaxySelect window, RectTransform button)
        {
            // The weak checkbox is optional; use its immutable right-hand edge when DSP exposes it,
            // otherwise the weak seed field defines the same local layout coordinates.
            RectTransform weak = window.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t => t.name == "fast-start-mode" && t.gameObject.activeInHierarchy);
            // With no anchor, the button keeps whatever placement the caller gave it.
            RectTransform anchor = weak ?? window.seedInput.transform as RectTransform; if (anchor == null) return;
            // Do not preserve DSP's later first-sibling stacking: the checkbox would draw over our tactile caption.
            button.SetParent(anchor.parent, false); button.anchorMin = button.anchorMax = anchor.anchorMin; button.pivot = new Vector2(0f,.5f);
            button.sizeDelta = new Vector2(280f,44f);
            // With pivot x at 0, an anchor rect xMax of 100 puts the button's left edge at
            // anchor-local x 124.
            button.position = anchor.TransformPoint(new Vector3(anchor.rect.xMax + 24f, anchor.rect.center.y + 56f, 0f));
            var corners = new Vector3[4]; button.GetWorldCorners(corners);
            Canvas canvas = button.GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                var parent = canvas.transform as RectTransform;
                if (parent != null)
                {
                    // For example, with canvas xMax 1000 the limit is 984; a right edge of 1010
                    // shifts 26 left, and 980 does not shift.
                    float right = parent.InverseTransformPoint(corners[2]).x, overflow = right - (parent.rect.xMax - 16f);
                    if (overflow > 0f) button.position -= parent.TransformVector(new Vector3(overflow, 0f, 0f));
                }
            }
            button.SetAsLastSibling();
        }
    }
}
