/*
 * Moves selected recipes to preset catalog grid positions. Apply() gathers the current tab ids,
 * and the overload walks the Positions table, turns each entry's page code into a real page
 * through Resolve, and passes the resulting grid index to LayoutEditor.Move.
 */
using HarmonyLib; using System; using System.Collections.Generic; using UnityEngine; using System.Reflection.Emit; using System.Linq;
namespace JalsaTec {
internal static class DefaultLayout36H {
    /// <summary>
    /// Semicolon-separated recipeId=code pairs: code/1000 is a page code for Resolve, and code%1000
    /// is the slot kept on the chosen page.
    /// </summary>
    internal const string Positions="28=1706;29=1806;31=1703;32=1803;33=1704;35=1804;36=1511;37=1702;51=1709;52=1510;60=1701;61=1801;62=1802;68=1707;69=1807;70=1712;71=2815;72=2814;74=1710;78=1711;79=1811;80=1714;81=1713;82=2816;83=3301;97=1401;98=1403;99=1708;100=1808;101=1412;103=1404;104=1411;112=2115;113=2112;115=1410;132=5211;338=3307;372=3507;373=3611;375=2616;401=1111;519=1809;541=1810;547=1617;709=1805;714=1705;754=1305;795=1512;9264=7401;9290=1901;9291=1902;9292=1903;9293=1904;9294=1905;9295=1906;9296=1907;9297=1908;9298=1909;9299=1910;9301=1812;9306=8307;9308=8309;9317=4106;9330=1813;9333=8301;9334=8306;9340=3407;9343=3401;9344=7106;9345=7107;9360=7205;9362=7301;9363=7204;9366=1402;9367=1601;9368=7501;9370=1308;9371=1205;9372=7410;9373=7310;9374=7411;9375=7311;9400=7110;9401=7115;9402=7111;9403=7212;9405=4403;9406=4404;9407=7215;9408=8305;9409=7113;9417=2506;9432=1814;9440=7213;9441=7307;9442=7112;9443=7315";
    /// <summary>
    /// Codes 1 and 2 stay as pages 1 and 2, codes 3 to 8 pick one of the supplied tab ids, and any
    /// other code gives 0.
    /// </summary>
    internal static int Resolve(int source,int astral,int chemical,int matrices,int mega,int defense,int fuel) {
        switch(source){case 1:return 1;case 2:return 2;case 3:return mega;case 4:return chemical;case 5:return defense;case 6:return fuel;case 7:return astral;case 8:return matrices;default:return 0;}
    }
    internal static void Apply() {
        Plugin p=Plugin.Instance;if(p==null)return;
        int chem=CommonAPI.Systems.TabSystem.GetTabId("org.LoShin.GenesisBook:org.LoShin.GenesisBookTab2");
        int def=CommonAPI.Systems.TabSystem.GetTabId("org.LoShin.GenesisBook:org.LoShin.GenesisBookTab3");
        var coil=LDB.recipes.dataArray.FirstOrDefault(r=>r.ID<9000 && r.Results.Contains(9488) && Plugin.CatalogGrid21a(r.GridIndex));
        // If no recipe matches, the mega page is 0, so every code-3 entry is skipped.
        Apply(p.AstralTab29,chem,p.matrixTab,coil==null?0:coil.GridIndex/1000,def,p.FuelTab29);
    }
    internal static void Apply(int astral,int chemical,int matrices,int mega,int defense,int fuel) {
        foreach(var pair in Positions.Split(';')) {
            var p=pair.Split('=');int id=int.Parse(p[0]),pos=int.Parse(p[1]);
            RecipeProto r=LDB.recipes.Select(id);
            if(r==null || !Plugin.CatalogGrid21a(r.GridIndex) || Plugin.RetiredRecipes.Contains(id))continue;
            // A page of 0 or less, whether from an unknown code or an unresolved tab id, skips the
            // entry. Example: 9264=7401 with astral tab 5 resolves code 7 to page 5 and moves
            // recipe 9264 to 5401.
            int page=Resolve(pos/1000,astral,chemical,matrices,mega,defense,fuel);if(page<=0)continue;
            LayoutEditor.Move(id,page*1000+pos%1000);
        }
    }
}
}
