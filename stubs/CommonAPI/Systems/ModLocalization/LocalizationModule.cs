// Stand-in for the CommonAPI library's localization module (not the real thing): a plugin's own
// strings, written into the game's string tables for English (LCID 1033), Chinese (2052) and
// French (1036), so Localization.Translate finds them in each language.
namespace CommonAPI.Systems.ModLocalization
{
    public static class LocalizationModule
    {
        public static void RegisterTranslation(string key, string enTrans, string cnTrans, string frTrans)
        {
            Localization.SetString(1033, key, enTrans);
            Localization.SetString(2052, key, cnTrans);
            Localization.SetString(1036, key, frTrans);
        }
    }
}
