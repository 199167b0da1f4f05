/*
 * Keeps mod text in step with the game language: Initialize registers fixed keys with the
 * localization module, and Tick, called repeatedly, installs the Genesis JSON if needed and
 * re-translates each loaded prototype table only when the language LCID differs from the last one
 * seen.
 */
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MellatiaLocalization;
using UnityEngine;
using UnityEngine.UI;

namespace JalsaTec;

/// <summary>Bidirectional vanilla and Galactic Astral language switching.</summary>
internal static class AstralLocalization
{
    /// <summary>
    /// Last LCID seen by Tick; -1 makes the first call with any real language pass the comparison.
    /// </summary>
    private static int previous = -1;

    internal static void Register(string key, string en, string zh, string fr)
    {
        // The Chinese entry is produced by L10n.Chinese from the English text; the zh argument is
        // not passed on.
        CommonAPI.Systems.ModLocalization.LocalizationModule.RegisterTranslation(
            key, en, L10n.Chinese(en), fr);
    }

    internal static void Initialize()
    {
        // Each key maps to itself in every language, so these strings show unchanged.
        foreach (string item in new[] { "Matrices", "Move items", "Free Item", "Free item",
                                        "Obtain Common Items" })
            Register(item, item, item, item);
    }

    internal static void Tick()
    {
        L10n.TryInstallGenesisJson();
        int language = Localization.CurrentLanguageLCID;
        if (language == previous) return;
        previous = language;
        if (!Plugin.Ready) return;
        if (LDB.items?.dataArray != null)
            foreach (ItemProto item in LDB.items.dataArray) item.RefreshTranslation();
        if (LDB.recipes?.dataArray != null)
            foreach (RecipeProto recipe in LDB.recipes.dataArray) recipe.RefreshTranslation();
        if (LDB.techs?.dataArray != null)
            foreach (TechProto tech in LDB.techs.dataArray) tech.RefreshTranslation();
        if (LDB.veins?.dataArray != null)
            foreach (VeinProto vein in LDB.veins.dataArray) vein.RefreshTranslation();
        if (LDB.milestones?.dataArray != null)
            foreach (MilestoneProto milestone in LDB.milestones.dataArray) milestone.RefreshTranslation();
        // Journal patterns are refreshed by writing the translated JournalDesc into journalDesc; a
        // null description becomes an empty key.
        if (LDB.journalPatterns?.dataArray != null)
            foreach (JournalPatternProto journal in LDB.journalPatterns.dataArray)
                journal.journalDesc = Localization.Translate(journal.JournalDesc ?? "");
    }
}
