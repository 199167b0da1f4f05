using System.Linq;using UnityEngine;
namespace JalsaTec {
internal static class TreeEntrance38B {
 /// <summary>
 /// Moves the low techs so the entrance is 4 right of 1900. It makes 1900 an explicit prerequisite,
 /// and Distinct keeps repeated calls from adding it twice.
 /// </summary>
 internal static void AlignAndConnect(){var victory=LDB.techs.Select(1900);var entrance=LDB.techs.Select(1964);if(victory==null||entrance==null)return;float shift=victory.Position.x+4-entrance.Position.x;float gate=entrance.Position.y+10;if(System.Math.Abs(shift)>0.001f)foreach(var t in LDB.techs.dataArray)if(t.ID<2000&&t.Position.y<gate)t.Position=new Vector2(t.Position.x+shift,t.Position.y);entrance.PreTechs=(entrance.PreTechs??new int[0]).Concat(new[]{1900}).Distinct().ToArray();entrance.PreTechsImplicit=(entrance.PreTechsImplicit??new int[0]).Where(id=>id!=1900).ToArray();}
}
}
