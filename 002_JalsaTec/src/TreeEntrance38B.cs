/*
 * Shifts the low-ID tech tree sideways so tech 1964 sits four units right of tech 1900, then makes
 * 1900 a drawn prerequisite of 1964.
 */
using System;
using System.Linq;
using BepInEx;
using UnityEngine;
using crecheng.DSPModSave;
using NebulaAPI.Interfaces;

namespace JalsaTec
{
    public sealed partial class Plugin : BaseUnityPlugin, IModCanSave, IMultiplayerModWithSettings, IMultiplayerMod
    {
    }

    static class TreeEntrance38B
    {
        internal static void AlignAndConnect()
        {
            TechProto anchor = LDB.techs.Select(1900), entrance = LDB.techs.Select(1964);
            if (anchor == null || entrance == null) return;
            // With anchor x 10 and entrance x 12, dx is 2, so the entrance moves to 14.
            float dx = anchor.Position.x + 4.0F - entrance.Position.x, botY = entrance.Position.y + 10.0F;
            // Only techs below ID 2000 and above botY move.
            if (Math.Abs(dx) > 0.001F)
                foreach (TechProto t in LDB.techs.dataArray)
                    if (t.ID < 2000 && t.Position.y < botY) t.Position = new Vector2(t.Position.x + dx, t.Position.y);
            entrance.PreTechs = (entrance.PreTechs ?? new int[0]).Concat(new[] { 1900 }).Distinct().ToArray();
            // Removing it here keeps 1900 listed only once.
            entrance.PreTechsImplicit = (entrance.PreTechsImplicit ?? new int[0]).Where(id => id != 1900).ToArray();
        }
    }
}
