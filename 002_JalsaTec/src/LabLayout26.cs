/*
 * Replaces the layout of the game's laboratory window, when it has exactly 16 matrix buttons, with
 * a wider window holding a matrix grid panel and an activity panel. Install disables another
 * Harmony postfix's layout for those windows. On its first call for a window, Arrange builds extra
 * controls and caches them per window; on every call it updates button visibility, positions and
 * mode texts. The extra buttons act by invoking the window's own private click handlers through
 * reflection, guarded by Context.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using HarmonyLib;
using MellatiaLocalization;
using UnityEngine;
using UnityEngine.UI;
namespace JalsaTec {
internal static class LabLayout26 {
    internal const float WindowWidth=860f;
    internal const float WindowHeight=620f;
    private static readonly FieldInfo SystemField=AccessTools.Field(typeof(UILabWindow),"factorySystem");
    private static readonly FieldInfo PlayerField=AccessTools.Field(typeof(UILabWindow),"player");
    private static readonly FieldInfo HistoryField=AccessTools.Field(typeof(UILabWindow),"history");
    private static readonly FieldInfo RecipesField=AccessTools.Field(typeof(UILabWindow),"matrixRecipes");
    private static readonly FieldInfo ButtonsField=AccessTools.Field(typeof(UILabWindow),"itemButtons");
    private static readonly MethodInfo Back=AccessTools.Method(typeof(UILabWindow),"OnBackButtonClick");
    private static readonly MethodInfo Product=AccessTools.Method(typeof(UILabWindow),"OnProductButtonClick");
    private static readonly MethodInfo Select=AccessTools.Method(typeof(UILabWindow),"OnItemButtonClick");
    /// <summary>
    /// Keyed weakly by window, so cached controls go away with the window and Build runs once per
    /// window.
    /// </summary>
    private static readonly ConditionalWeakTable<UILabWindow,Extra> Extras=new ConditionalWeakTable<UILabWindow,Extra>();
    /// <summary>
    /// mask starts at -1, which no computed 16-bit mask equals, so the first Arrange always lays
    /// out the buttons.
    /// </summary>
    private sealed class Extra { internal RectTransform grid,activity; internal Button research,cancel,white; internal Text mode,empty,tip,whiteText; internal bool production; internal int mask=-1; }

    internal const float Spacing=96f, SlotSize=86f;
    internal static Vector2 MatrixPosition(int i,int count) {
        // Up to three buttons sit in one row centred on x=209: for count 3, i=0, 1 and 2 give x of
        // 113, 209 and 305.
        if(count<=3) return new Vector2(209f+((i-(count-1)*0.5f)*Spacing),-210f);
        // Otherwise the buttons form a four-column grid starting at (65,-82): i=5 lands in column
        // 1, row 1, at (161,-178).
        return new Vector2(65f+(i%4)*Spacing,-82f-(i/4)*Spacing);
    }
    internal static Vector2 ResearchPosition(bool choosing){ return new Vector2(180f,-222f); }
    internal static Vector2 WhitePosition(){ return new Vector2(672f,-574f); }

    internal static void Install(Harmony h,Type genesisType) {
        var method=AccessTools.Method(genesisType,"UILabWindow_OnUpdate_Postfix");
        if(method==null) throw new InvalidOperationException("Astral37D: Genesis laboratory layout hook is missing.");
        h.Patch(method, prefix:new HarmonyMethod(typeof(LabLayout26),"KeepGenesisLayout"));
    }
    /// <summary>
    /// Returning false skips the other postfix for windows with exactly 16 buttons; a null array or
    /// any other count lets it run.
    /// </summary>
    private static bool KeepGenesisLayout(UILabWindow __0) {
        var b=ButtonsField.GetValue(__0) as UIButton[];
        return b==null || b.Length!=16;
    }
    private static RectTransform Root(UILabWindow w){return w.GetComponent<RectTransform>();}
    private static void Mount(Transform child,RectTransform parent,Vector2 position,Vector2? size=null) {
        if(child==null) return;
        var r=child as RectTransform;
        if(r==null) return;
        // Anchors the child at the parent's top-left corner with a centred pivot, so position is
        // the child's centre measured right and down (negative y) from that corner; size is kept
        // unless one is given.
        r.SetParent(parent,false);r.anchorMin=r.anchorMax=new Vector2(0f,1f);r.pivot=new Vector2(.5f,.5f);
        r.localScale=Vector3.one;r.localRotation=Quaternion.identity;r.anchoredPosition3D=new Vector3(position.x,position.y,0f);
        if(size!=null)r.sizeDelta=size.Value;
    }
    private static RectTransform Panel(RectTransform root,string name,Vector2 position,Vector2 size){
        var go=new GameObject(name,typeof(RectTransform),typeof(Image));var rt=go.GetComponent<RectTransform>();
        Mount(rt,root,position+new Vector2(size.x*.5f,-size.y*.5f),size);go.GetComponent<Image>().color=new Color(.035f,.095f,.13f,.72f);
        // After mounting, the pivot moves to the top-left and the position is reapplied, so
        // position is the panel's top-left corner; with raycastTarget off, the panel does not
        // intercept clicks.
        go.GetComponent<Image>().raycastTarget=false;rt.pivot=new Vector2(0f,1f);rt.anchoredPosition=position;
        return rt;
    }
    private static Text Label(UILabWindow w,RectTransform parent,string name,string caption,Vector2 position,Vector2 size,int fontSize=16){
        var go=new GameObject(name,typeof(RectTransform),typeof(Text));Mount(go.transform,parent,position,size);var t=go.GetComponent<Text>();
        t.font=w.titleText.font;t.fontSize=fontSize;t.alignment=TextAnchor.MiddleCenter;t.color=Color.white;
        t.raycastTarget=false;t.supportRichText=true;t.horizontalOverflow=HorizontalWrapMode.Wrap;t.verticalOverflow=VerticalWrapMode.Truncate;
        t.text=L10n.Text(caption);return t;
    }
    private static Button Action(UILabWindow w,RectTransform parent,string name,string caption,Vector2 position,Vector2 size,Action callback,out Text text){
        var go=new GameObject(name,typeof(RectTransform),typeof(Image),typeof(Button));Mount(go.transform,parent,position,size);
        go.GetComponent<Image>().color=new Color(.1f,.36f,.47f,.97f);Button b=go.GetComponent<Button>();b.targetGraphic=go.GetComponent<Image>();
        // The caption is centred in the button, 12 units narrower and 2 shorter, and is handed
        // back through text.
        text=Label(w,go.GetComponent<RectTransform>(),"caption",caption,new Vector2(size.x*.5f,-size.y*.5f),size-new Vector2(12f,2f));
        b.onClick.AddListener(()=>callback());return b;
    }
    private static bool Context(UILabWindow w,out FactorySystem system,out Player player,out GameHistoryData history){
        system=(FactorySystem)SystemField.GetValue(w);player=(Player)PlayerField.GetValue(w);history=(GameHistoryData)HistoryField.GetValue(w);
        // True only when the plugin is ready, all three private fields are set, and labId indexes
        // a pool entry whose id equals labId; every button handler returns early otherwise.
        return Plugin.Ready && system!=null&&player!=null&&history!=null&&w.labId>0&&w.labId<system.labPool.Length&&system.labPool[w.labId].id==w.labId;
    }
    private static void Research(UILabWindow w){
        FactorySystem system;Player player;GameHistoryData history;
        if(!Context(w,out system,out player,out history))return;
        if(player.inhandItemId>0){UIRealtimeTip.Popup(L10n.Text("Empty your hand before changing modes."),true,0);return;}
        // Matrix production mode is left through the window's back handler first; the product
        // handler is invoked only when research mode is not already on.
        if(system.labPool[w.labId].matrixMode)Back.Invoke(w,null);
        if(!system.labPool[w.labId].researchMode)Product.Invoke(w,null);
    }
    private static void Cancel(UILabWindow w){
        FactorySystem system;Player player;GameHistoryData history;
        if(Context(w,out system,out player,out history))Back.Invoke(w,null);
    }
    private static void ChooseWhite(UILabWindow w){
        FactorySystem system;Player player;GameHistoryData history;
        if(!Context(w,out system,out player,out history))return;
        if(!history.RecipeUnlocked(9308)){UIRealtimeTip.Popup(L10n.Text("Research Universal Synthesis — Pro to use this recipe."),true,0);return;}
        if(player.inhandItemId>0){UIRealtimeTip.Popup(L10n.Text("Empty your hand before selecting a recipe."),true,0);return;}
        // The slot is where item 6006 sits in LabComponent.matrixIds; a missing item or a
        // too-short recipe array ends the call.
        RecipeProto[] recipes=(RecipeProto[])RecipesField.GetValue(w);int slot=Array.IndexOf(LabComponent.matrixIds,6006);
        if(slot<0||recipes==null||slot>=recipes.Length)return;
        if(system.labPool[w.labId].researchMode||system.labPool[w.labId].matrixMode)Back.Invoke(w,null);
        RecipeProto old=recipes[slot];
        // Recipe 9308 occupies that slot only for the item-button handler call, and finally
        // restores the old recipe even if the handler throws.
        try{recipes[slot]=LDB.recipes.Select(9308);Select.Invoke(w,new object[]{slot});}
        finally{recipes[slot]=old;}
    }
    private static Extra Build(UILabWindow w,UIButton[] buttons) {
        var root=Root(w);
        // Images are collected before the new panels exist, so only the window's own parts are
        // candidates for stretching.
        Image[] images=w.GetComponentsInChildren<Image>(true);root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,WindowWidth);root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,WindowHeight);
        if(w.windowTrans!=null && w.windowTrans!=root){w.windowTrans.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,WindowWidth);w.windowTrans.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,WindowHeight);}
        foreach(var image in images) {
            // Any image at least 500×300, other than the root and window transform, is treated as
            // background: it is centred at (430,-310), the middle of 860×620, resized to fill, and
            // sent behind its siblings.
            var part=image.rectTransform;if(part==root||part==w.windowTrans||part.rect.width<500f||part.rect.height<300f)continue;
            Mount(part,root,new Vector2(430f,-310f),new Vector2(WindowWidth,WindowHeight));part.SetAsFirstSibling();
        }
        var e=new Extra();
        e.grid=Panel(root,"astral-matrix-panel",new Vector2(24f,-110f),new Vector2(430f,420f));
        e.activity=Panel(root,"astral-activity-panel",new Vector2(476f,-110f),new Vector2(360f,420f));
        Label(w,e.grid,"matrix-title","MATRICES",new Vector2(215f,-19f),new Vector2(400f,24f),15);
        e.research=Action(w,e.activity,"astral-research","Research",new Vector2(180f,-49f),new Vector2(312f,34f),()=>Research(w),out e.empty);
        e.cancel=Action(w,e.activity,"astral-cancel","Cancel / change product",new Vector2(180f,-92f),new Vector2(312f,34f),()=>Cancel(w),out e.empty);
        e.mode=Label(w,e.activity,"astral-lab-mode","Choose a mode",new Vector2(180f,-136f),new Vector2(320f,26f),17);
        e.empty=Label(w,e.activity,"astral-empty-research","No active matrix research",ResearchPosition(false),new Vector2(160f,76f),14);
        e.tip=Label(w,root,"astral-lab-tip","",new Vector2(262f,-574f),new Vector2(476f,58f),14);e.tip.alignment=TextAnchor.MiddleLeft;
        e.white=Action(w,root,"astral-white-pro","Universe Matrix — Pro",WhitePosition(),new Vector2(280f,34f),()=>ChooseWhite(w),out e.whiteText);
        foreach(var button in buttons) {
            Mount(button.transform,e.grid,Vector2.zero);
            // Buttons mount at zero and get their positions from Arrange. The scale makes the
            // larger side 86 units, and Max(1) avoids dividing by zero on an empty rect.
            RectTransform buttonRect=button.transform as RectTransform;button.transform.localScale=Vector3.one*(SlotSize/Mathf.Max(1f,Mathf.Max(buttonRect.rect.width,buttonRect.rect.height)));
        }
        Mount(w.productButton.transform,e.activity,ResearchPosition(false));
        Mount(w.speedGroup,e.activity,new Vector2(180f,-326f));
        Mount(w.incInfoGroup,e.activity,new Vector2(180f,-370f));
        Mount(w.labShareText.transform,e.activity,new Vector2(180f,-402f),new Vector2(328f,28f));w.labShareText.fontSize=13;w.labShareText.alignment=TextAnchor.MiddleCenter;
        Mount(w.lackOfItemTip.transform,e.activity,new Vector2(180f,-294f),new Vector2(320f,20f));
        Mount(w.titleText.transform,root,new Vector2(250f,-28f),new Vector2(450f,36f));w.titleText.alignment=TextAnchor.MiddleLeft;
        Mount(w.powerIcon.transform,root,new Vector2(672f,-76f));Mount(w.powerText.transform,root,new Vector2(756f,-76f),new Vector2(150f,26f));
        Mount(w.stateText.transform,root,new Vector2(650f,-99f),new Vector2(360f,23f));w.stateText.fontSize=14;w.stateText.alignment=TextAnchor.MiddleRight;
        if(w.alarmSwitchRect!=null){
            Mount(w.alarmSwitchRect,root,new Vector2(748f,-49f));
        }
        foreach(GameObject go in new[]{w.menuButtonGroupGo,w.closeButtonGroupGo}) if(go!=null) {
            RectTransform rt=go.transform as RectTransform;if(rt!=null) {
                // The menu and close groups are pinned to the top-right corner, 16 units in and 10
                // down.
                rt.anchorMin=rt.anchorMax=new Vector2(1f,1f);rt.pivot=new Vector2(1f,1f);rt.anchoredPosition=new Vector2(-16f,-10f);
            }
        }
        if(w.tipsGroup!=null)w.tipsGroup.gameObject.SetActive(false);
        // Add throws on an existing key, which Arrange prevents by building only after TryGetValue
        // fails.
        Extras.Add(w,e);return e;
    }
    internal static void Arrange(UILabWindow w,UIButton[] buttons) {
        if(buttons==null || buttons.Length!=16)return;
        Extra e;if(!Extras.TryGetValue(w,out e))e=Build(w,buttons);
        FactorySystem system=(FactorySystem)SystemField.GetValue(w);bool production=false,researching=false;
        // Both modes stay false unless labId names a valid pool entry, so an invalid lab shows the
        // choose-mode state.
        if(system!=null&&w.labId>0&&w.labId<system.labPool.Length&&system.labPool[w.labId].id==w.labId) {
            production=system.labPool[w.labId].matrixMode;researching=system.labPool[w.labId].researchMode;
        }
        int mask=0,count=0;
        for(int i=0;i<buttons.Length;i++){
            // Outside production every button is offered; in production only those whose icon is
            // enabled are offered.
            bool available=!production || w.itemIcons[i].enabled;
            buttons[i].gameObject.SetActive(available);
            // Example: if buttons 0, 1 and 5 are available, mask is 35 and count is 3, so they use
            // the single-row layout.
            if(available){mask|=1<<i;count++;}
        }
        // Positions are recomputed only when the set of visible buttons or the production flag
        // changes.
        if(e.mask!=mask || e.production!=production) {
            int[] order=new[]{6001,6002,8267,6278,8268,6003,8252,6004,8370,8298,6279,6005,8299,6280,8282,6006};
            int shown=0;
            // Buttons are ordered by their matrix id's place in order; an id missing from the list
            // gets -1 and sorts first. shown counts only active buttons, so hidden ones leave no
            // gaps.
            foreach(var button in buttons.OrderBy(b=>Array.IndexOf(order,LabComponent.matrixIds[Array.IndexOf(buttons,b)])))
                if(button.gameObject.activeSelf) {
                    RectTransform part=button.transform as RectTransform;part.anchoredPosition=MatrixPosition(shown++,count);
                }
            e.mask=mask;e.production=production;
        }
        bool empty=!production && !researching;
        e.mode.text=L10n.Text(production ? "Matrix production" : researching ? "Matrix research" : "Choose a mode");
        e.research.interactable=!researching;e.cancel.interactable=!empty;
        // The placeholder text shows only while researching with the default or no technology
        // icon.
        e.empty.gameObject.SetActive(researching&&(w.productIcon.sprite==w.defaultTechIcon||w.productIcon.sprite==null));
        // These game elements are switched off on each call rather than once in Build.
        if(w.noTechTips!=null)foreach(var text in w.noTechTips)if(text!=null)text.gameObject.SetActive(false);
        if(w.tipsGroup!=null)w.tipsGroup.gameObject.SetActive(false);
        w.backButton.gameObject.SetActive(false);
        // The Pro button and the selection tip appear only when the lab is in neither mode.
        e.white.gameObject.SetActive(empty);
        e.tip.text=L10n.Text(empty
        ? "Select a matrix to produce, or choose Research.\nAll laboratories share the technology-tree research queue."
        : researching
            ? "Research is selected in the Technology Tree.\nSupply the matrices required by the current technology."
            : "Supply the ingredients shown on the left.\nCancel / change product returns to matrix selection.");
    }
}
}
