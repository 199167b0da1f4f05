/*
 * Rewrites the pre-tech line of an item tooltip after the game sets it, replacing each
 * \jose-name-; tag with the translated name of the tech whose IconTag matches.
 */
using System.Linq;
using MellatiaLocalization;
using HarmonyLib;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace JalsaTec;

/// <summary>Translates the tech names inside replicator-unlock text.</summary>
internal static class TechnologyTooltip37E
{
    private static readonly FieldInfo PreTechText = AccessTools.Field(typeof(UIItemTip), "preTechText");
    /// <summary>
    /// Captures the tag without the backslash and trailing -;, e.g. \jose-a1-; yields jose-a1.
    /// </summary>
    private static readonly Regex Tag = new(@"\\(?<tag>jose-[A-Za-z0-9_-]+)-;", RegexOptions.CultureInvariant);

    internal static string Readable(string text)
    {
        // Returns null, empty or tag-free text unchanged without running the regex.
        if (string.IsNullOrEmpty(text) || text.IndexOf(@"\jose-", System.StringComparison.Ordinal) < 0)
            return text;
        return Tag.Replace(text, match => {
            TechProto tech = LDB.techs?.dataArray?.FirstOrDefault(candidate =>
                candidate != null && candidate.IconTag == match.Groups["tag"].Value);
            // Unknown tags stay as written; a tech with a null name translates an empty key.
            return tech == null ? match.Value : Localization.Translate(tech.Name ?? "");
        });
    }

    internal static void Install(Harmony h)
    {
        h.Patch(AccessTools.Method(typeof(UIItemTip), nameof(UIItemTip.SetTip)),
            postfix: new HarmonyMethod(typeof(TechnologyTooltip37E), nameof(AfterTip)) { priority = Priority.Last });
    }

    private static void AfterTip(UIItemTip __instance)
    {
        if (!Plugin.Ready || PreTechText == null) return;
        Text text = PreTechText.GetValue(__instance) as Text;
        if (text == null) return;
        string original = text.text, translated = Readable(original);
        // Text is replaced only when Readable changed it, then passed through L10n.Text.
        if (original != translated) text.text = L10n.Text(translated);
    }
}
