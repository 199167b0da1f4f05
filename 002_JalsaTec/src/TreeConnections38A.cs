using System.Linq;
namespace JalsaTec {
internal static partial class TreeConnections38A {
 /// <summary>
 /// Every prerequisite whose edge VisibleEdge hides moves from PreTechs to PreTechsImplicit, so it is
 /// still required but draws no line. OR-gated techs keep their lists, because an implicit
 /// prerequisite would become mandatory. A second run finds nothing left to move.
 /// </summary>
 internal static void Normalize(){bool changed=false;foreach(var t in LDB.techs.dataArray){if(t.PreTechsMax)continue;var hidden=(t.PreTechs??new int[0]).Where(id=>{var from=LDB.techs.Select(id);return from!=null&&!VisibleEdge(from,t);}).ToArray();if(hidden.Length==0)continue;t.PreTechs=t.PreTechs.Where(id=>!hidden.Contains(id)).ToArray();t.PreTechsImplicit=(t.PreTechsImplicit??new int[0]).Concat(hidden).Distinct().ToArray();changed=true;}
  // postTechArray was built from the old PreTechs, so it is dropped.
  if(changed)foreach(var t in LDB.techs.dataArray)t.postTechArray=null;}
}
}
