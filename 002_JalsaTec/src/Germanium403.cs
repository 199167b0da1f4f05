/*
 * Decides, repeatably for a given galaxy, whether a planet is a target. In the birth star's system
 * only the rocky planet nearest the birth planet along the orbit hierarchy qualifies. Elsewhere a
 * planet needs silicon or titanium, read from its theme or from its generated veins, and a seeded
 * coin flip must succeed. The birth planet and gas giants never qualify.
 */
using System.Collections.Generic;
using System.Linq;
namespace JalsaTec{
internal static class Germanium403{
    /// <summary>
    /// Sums orbit radii from each planet up to their first shared ancestor. If b's chain never
    /// meets a's, the difference of the two chains' totals is returned. Example: a moon at radius 2
    /// around a planet at radius 10 totals 12, so against a planet orbiting the star at 15 the
    /// result is 3.
    /// </summary>
    internal static double OrbitalDistance(PlanetData a,PlanetData b){
        var atA=new Dictionary<int,double>();
        double length=0;
        var seenA=new System.Collections.Generic.HashSet<int>();
        // The seen sets stop a walk whose chain loops.
        for(PlanetData p=a;p!=null&&seenA.Add(p.id);p=p.orbitAroundPlanet){atA[p.id]=length;length+=System.Math.Abs(p.orbitRadius);}
        atA[0]=length;
        length=0;var seenB=new System.Collections.Generic.HashSet<int>();
        for(PlanetData p=b;p!=null&&seenB.Add(p.id);p=p.orbitAroundPlanet){
            double alongA;
            if(atA.TryGetValue(p.id,out alongA))return alongA+length;
            length+=System.Math.Abs(p.orbitRadius);
        }
        return System.Math.Abs(atA[0]-length);
    }
    internal static int StartingPlanet(PlanetData birth){
        // Equal distances go to the lower id; the result is 0 when there is no candidate or no
        // birth planet.
        return birth?.star?.planets?.Where(p=>p!=null&&p.id!=birth.id&&p.type!=EPlanetType.Gas).OrderBy(p=>OrbitalDistance(birth,p)).ThenBy(p=>p.id).Select(p=>p.id).FirstOrDefault()??0;
    }
    /// <summary>
    /// Mixes the seeds and id into a hash and takes its lowest bit, giving the same yes or no for
    /// the same inputs.
    /// </summary>
    internal static bool Chance(int galaxySeed,int planetSeed,int planetId){
        uint h=(uint)galaxySeed*747796405u^(uint)planetSeed*2891336453u^(uint)(planetId*277803737)^1195725389u;
        h^=h>>16;h*=2246822519u;h^=h>>13;h*=3266489917u;h^=h>>16;
        return (h&1u)==0;
    }
    internal static bool IsTarget(PlanetData p,bool siliconOrTitanium){
        if(p?.galaxy==null||p.type==EPlanetType.Gas||p.id==p.galaxy.birthPlanetId)return false;
        PlanetData birth=p.galaxy.PlanetById(p.galaxy.birthPlanetId);if(birth?.star==null)return false;
        if(p.star==birth.star)return p.id==StartingPlanet(birth);
        return siliconOrTitanium&&Chance(p.galaxy.seed,p.seed,p.id);
    }
    internal static bool FromTheme(PlanetData p){
        int[] spots=p==null?null:LDB.themes.Select(p.theme)?.VeinSpot;
        // The flag is set when the theme has a positive VeinSpot count at index 2 or 3.
        return IsTarget(p,spots!=null&&((spots.Length>2&&spots[2]>0)||(spots.Length>3&&spots[3]>0)));
    }
    internal static bool FromNodes(PlanetData p){
        return IsTarget(p,WorldResources29B.Active(p?.data?.veinPool,p?.data?.veinCursor??0).Any(v=>v.type==EVeinType.Silicium||v.type==EVeinType.Titanium));
    }
}}
