/*
 * Replaces what the build menu shows in its child slots with pages of buildings, so a category
 * holding more buildings than there are usable slots can be cycled with an added button. Harmony
 * patches hook the menu's static load, its creation and its category switch. Configure fills Pages
 * from the item table, and ApplyPages writes each category's selected page into the menu's static
 * protos grid. ApplyPages runs again whenever the slots, the page or the category changes. Created
 * measures which child slots the live menu has and attaches one page button per menu;
 * AfterCategory refreshes that button's caption and position.
 */
using HarmonyLib;
using MellatiaLocalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace JalsaTec{internal static partial class BuildMenu40{
    /// <summary>
    /// Static grid on UIBuildMenu indexed by category, then slot; it is read with a null target
    /// because the field is static.
    /// </summary>
    private static readonly FieldInfo Protos=AccessTools.Field(typeof(UIBuildMenu),"protos");
    private static readonly FieldInfo Category=AccessTools.Field(typeof(UIBuildMenu),"currentCategory");
    private static readonly MethodInfo Select=AccessTools.Method(typeof(UIBuildMenu),"SetCurrentCategory");
    /// <summary>
    /// Full ordered building list for each category; only Configure fills it.
    /// </summary>
    private static readonly Dictionary<int,List<ItemProto>> Pages=new Dictionary<int,List<ItemProto>>();
    /// <summary>
    /// Current zero-based page for each category; a missing key reads as page 0 through
    /// TryGetValue.
    /// </summary>
    private static readonly Dictionary<int,int> Selected=new Dictionary<int,int>();
    /// <summary>
    /// Child slot indices that receive buildings, in order, so the page size is Slots.Length. It
    /// starts as 1 to 9 and ConfigureSlots replaces it with the slots the live menu actually has.
    /// </summary>
    private static int[] Slots=Enumerable.Range(1,9).ToArray();
    private sealed class View{public Button Button;public Text Label;}
    /// <summary>
    /// Page button for each menu instance; the weak table lets an entry go with a destroyed menu.
    /// </summary>
    private static readonly ConditionalWeakTable<UIBuildMenu,View> Views=new ConditionalWeakTable<UIBuildMenu,View>();
    internal static void Install(Harmony h){
        // Last priority makes these postfixes run after other postfixes on the same methods.
        h.Patch(AccessTools.Method(typeof(UIBuildMenu),"StaticLoad"),postfix:new HarmonyMethod(typeof(BuildMenu40),nameof(Loaded)){priority=Priority.Last});
        h.Patch(AccessTools.Method(typeof(UIBuildMenu),"_OnCreate"),postfix:new HarmonyMethod(typeof(BuildMenu40),nameof(Created)){priority=Priority.Last});
        // The prefix sees the category being left before the switch, and the postfix sees the new
        // one to update the button.
        h.Patch(Select,prefix:new HarmonyMethod(typeof(BuildMenu40),nameof(BeforeCategory)),postfix:new HarmonyMethod(typeof(BuildMenu40),nameof(AfterCategory)){priority=Priority.Last});
    }
    internal static void Configure(){
        Pages.Clear();
        Selected.Clear();
        // Both tables are cleared first, so a repeated call replaces the pages and puts every
        // category back on page 0.
        foreach(KeyValuePair<int,List<ItemProto>> page in Arrange(LDB.items.dataArray))Pages[page.Key]=page.Value;
        ApplyPages();
    }
    /// <summary>
    /// Every building with a build slot, grouped by its category (BuildIndex / 100) in the order
    /// of BuildIndex, then ID, so 1201 comes before 1205. Retired items are left out. Buildings
    /// that share a slot or pass the end of the row are all kept; the pages show them.
    /// </summary>
    internal static Dictionary<int,List<ItemProto>> Arrange(ItemProto[] items){
        return items.Where(i=>i!=null&&i.BuildIndex>0&&!Plugin.RetiredItems.Contains(i.ID)).OrderBy(i=>i.BuildIndex).ThenBy(i=>i.ID)
            .GroupBy(i=>i.BuildIndex/100).ToDictionary(g=>g.Key,g=>g.ToList());
    }
    /// <summary>
    /// Writes the pages into the grid again after StaticLoad, but does nothing until Configure has
    /// filled Pages.
    /// </summary>
    private static void Loaded(){if(Pages.Count>0)ApplyPages();}
    /// <summary>
    /// Negative pages clamp to 0, and a page past the end gives an empty array. With 9 slots and 20
    /// items, page 2 holds items 18 and 19.
    /// </summary>
    internal static ItemProto[] Page(IList<ItemProto> items,int page){return items.Skip(Math.Max(0,page)*Slots.Length).Take(Slots.Length).ToArray();}
    private static void ApplyPages(){
        ItemProto[,] protos=Protos.GetValue(null)as ItemProto[,];
        if(protos==null)return;
        foreach(KeyValuePair<int,List<ItemProto>> entry in Pages){
            // Categories beyond the grid's first dimension are ignored.
            int category=entry.Key;if(category>=protos.GetLength(0))continue;
            int page;Selected.TryGetValue(category,out page);
            ItemProto[] visible=Page(entry.Value,page);
            // The whole row is cleared, not only the paged slots, so a building from another page
            // never lingers in a slot.
            for(int i=0;i<protos.GetLength(1);i++)protos[category,i]=null;
            // Item i of the page goes to slot Slots[i]; a slot beyond the grid's width is skipped,
            // and its item stays unseen on this page.
            for(int i=0;i<visible.Length;i++)if(Slots[i]<protos.GetLength(1))protos[category,Slots[i]]=visible[i];
        }
    }
    private static void BeforeCategory(UIBuildMenu __instance,int __0){
        // Switching to the same category keeps the page. Otherwise the category left and the one
        // entered both return to page 0 before the original method reads the grid.
        int previous=(int)Category.GetValue(__instance);if(previous==__0)return;
        Selected[previous]=0;Selected[__0]=0;ApplyPages();
    }
    private static void AfterCategory(UIBuildMenu __instance){
        // Nothing happens for a menu with no built button, such as when Created found no child
        // group or font.
        View view;if(!Views.TryGetValue(__instance,out view)||view.Button==null)return;
        int category=(int)Category.GetValue(__instance);
        // The button shows only when a category holds more buildings than there are slots.
        List<ItemProto> all;bool paginated=Pages.TryGetValue(category,out all)&&all.Count>Slots.Length;
        view.Button.gameObject.SetActive(paginated);
        if(paginated){
            PlacePages(__instance,view.Button.GetComponent<RectTransform>());
            int page;Selected.TryGetValue(category,out page);
            // The page count rounds up, so 20 buildings in 9 slots give 3 pages and the first page
            // reads 1 / 3.
            view.Label.text=L10n.Text("More buildings  "+(page+1)+" / "+((all.Count+Slots.Length-1)/Slots.Length)+"  ›");
        }
    }
    /// <summary>
    /// An index from 1 to 12 counts as usable only if every array has a present entry there. A null
    /// or too-short array rules out all indices, and index 0 is never offered.
    /// </summary>
    internal static int[] AvailableSlots(bool[][] present){
        return Enumerable.Range(1,12).Where(i=>present.All(a=>a!=null&&i<a.Length&&a[i])).ToArray();
    }
    private static void ConfigureSlots(UIBuildMenu menu){
        // The five per-slot arrays that make a slot complete.
        string[] names={"childButtons","childBgs","childIcons","childNumTexts","childTips"};
        bool[][] present=names.Select(n=>{
            Array items=(Array)AccessTools.Field(typeof(UIBuildMenu),n).GetValue(menu);
            return items==null?null:Enumerable.Range(0,items.Length).Select(i=>{
                UnityEngine.Object value=items.GetValue(i)as UnityEngine.Object;
                if(value==null)return false;
                UIButton button=value as UIButton;
                // Any other existing object counts as present, but a UIButton also needs its inner
                // button.
                return button==null||button.button!=null;
            }).ToArray();
        }).ToArray();
        int[] complete=AvailableSlots(present);
        // With no complete slot the page count would divide by zero, so creation stops here.
        if(complete.Length==0)throw new InvalidOperationException("Astral: build menu has no complete physical child slots");
        // Slots is shared by every menu, so the most recently created menu sets the page size, and
        // the pages are rewritten at once to match it.
        Slots=complete;ApplyPages();
        UnityEngine.Debug.Log("ASTRAL403 BUILD MENU | usable child slots="+string.Join(",",Slots));
    }
    private static void PlacePages(UIBuildMenu menu,RectTransform rect){
        var parent=rect.parent as RectTransform;if(parent==null)return;
        UIButton[] buttons=AccessTools.Field(typeof(UIBuildMenu),"childButtons").GetValue(menu)as UIButton[];if(buttons==null)return;
        // Bounding box of the slot buttons in the parent's local space.
        float left=float.PositiveInfinity,right=float.NegativeInfinity,top=float.NegativeInfinity;
        var corners=new Vector3[4];
        foreach(int slot in Slots){
            if(slot>=buttons.Length||buttons[slot]==null)continue;
            var target=buttons[slot].transform as RectTransform;if(target==null)continue;
            target.GetWorldCorners(corners);
            foreach(Vector3 corner in corners){
                var local=parent.InverseTransformPoint(corner);
                left=Math.Min(left,local.x);right=Math.Max(right,local.x);top=Math.Max(top,local.y);
            }
        }
        // If top is still negative infinity, no slot button was measured and the button keeps its
        // current position.
        if(float.IsNegativeInfinity(top))return;
        rect.anchorMin=rect.anchorMax=new Vector2(.5f,0);
        // With the anchor at the parent's bottom centre and the pivot at the button's bottom, this
        // centres the button over the slots and puts its lower edge 5 units above their top.
        rect.anchoredPosition=new Vector2((left+right)*.5f-parent.rect.center.x,top-parent.rect.yMin+5);
    }
    private static void Created(UIBuildMenu __instance){
        // Slots are measured on every creation, even for a menu that already has its button.
        ConfigureSlots(__instance);
        View existing;if(Views.TryGetValue(__instance,out existing)&&existing.Button!=null)return;
        GameObject group=AccessTools.Field(typeof(UIBuildMenu),"childGroup").GetValue(__instance)as GameObject;
        Text[] labels=AccessTools.Field(typeof(UIBuildMenu),"childTips").GetValue(__instance)as Text[];
        // The font comes from the first non-null tip label. Without such a font, or without the
        // child group, no button is made.
        Font font=labels?.FirstOrDefault(t=>t!=null)?.font;
        if(group==null||font==null)return;
        var root=new GameObject("astral-build-pages",typeof(RectTransform),typeof(Image),typeof(Button));
        root.transform.SetParent(group.transform,false);
        var rect=root.GetComponent<RectTransform>();rect.anchorMin=rect.anchorMax=new Vector2(.5f,0);rect.pivot=new Vector2(.5f,0);
        rect.anchoredPosition=new Vector2(0,8);rect.sizeDelta=new Vector2(210,26);
        root.GetComponent<Image>().color=new Color(.08f,.26f,.33f,.97f);
        var textObject=new GameObject("caption",typeof(RectTransform),typeof(Text));
        textObject.transform.SetParent(root.transform,false);
        var label=textObject.GetComponent<Text>();label.font=font;label.fontSize=14;label.alignment=TextAnchor.MiddleCenter;
        label.color=Color.white;label.raycastTarget=false;label.rectTransform.anchorMin=Vector2.zero;label.rectTransform.anchorMax=Vector2.one;
        label.rectTransform.offsetMin=label.rectTransform.offsetMax=Vector2.zero;
        PlacePages(__instance,rect);
        var view=new View{Button=root.GetComponent<Button>(),Label=label};
        // ConditionalWeakTable.Add throws on an existing key, such as one left holding a destroyed
        // button, so the old entry is removed first.
        Views.Remove(__instance);Views.Add(__instance,view);
        view.Button.onClick.AddListener(()=>{
            int category=(int)Category.GetValue(__instance);List<ItemProto> all;
            if(!Pages.TryGetValue(category,out all)||all.Count<=Slots.Length)return;
            // Advances the page and wraps around, so with 3 pages, page 2 goes back to 0.
            int page;Selected.TryGetValue(category,out page);Selected[category]=(page+1)%((all.Count+Slots.Length-1)/Slots.Length);
            // Selecting the same category again makes the menu redraw from the updated grid, and
            // BeforeCategory sees no change, so the new page is kept.
            ApplyPages();Select.Invoke(__instance,new object[]{category});
        });
        // Stays hidden until AfterCategory finds a category that needs pages.
        root.SetActive(false);
    }
}}
