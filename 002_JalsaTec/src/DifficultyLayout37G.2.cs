using System.Linq;
using UnityEngine;
namespace JalsaTec {
internal static class DifficultyLayout37G {
 /// <summary>
 /// Sits 24 units right of the active fast-start row, or else the seed input. If it would pass
 /// within 16 units of the canvas edge, it shifts left. Last sibling draws on top.
 /// </summary>
 internal static void Place(UIGalaxySelect window,RectTransform button){var fastRow=window.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t=>t.name=="fast-start-mode"&&t.gameObject.activeInHierarchy);RectTransform anchor=fastRow!=null?fastRow:window.seedInput.transform as RectTransform;if(anchor==null)return;button.SetParent(anchor.parent,false);button.anchorMin=button.anchorMax=anchor.anchorMin;button.pivot=new Vector2(0,.5f);button.sizeDelta=new Vector2(280,44);button.position=anchor.TransformPoint(new Vector3(anchor.rect.xMax+24,anchor.rect.center.y,0));var c=new Vector3[4];button.GetWorldCorners(c);var canvas=button.GetComponentInParent<Canvas>();if(canvas!=null&&canvas.transform is RectTransform root){float right=root.InverseTransformPoint(c[2]).x;float overflow=right-(root.rect.xMax-16);if(overflow>0)button.position-=root.TransformVector(new Vector3(overflow,0,0));}button.SetAsLastSibling();}
}
}
