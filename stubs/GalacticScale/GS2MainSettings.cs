// Stand-in for GalacticScale's main settings and saved preferences (GS2MainSettings,
// GSPreferences); not the real mod. The settings are a list of GSUI options (a vein-label group
// with a "veinTip<type>" checkbox per vein type of the game); their values live in the
// preferences file BepInEx/config/GalacticScale/Preferences.cfg (key=value lines).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalacticScale
{
    public class GS2MainSettings
    {
        public GSPreferences Preferences;
        public List<GSUI> Options { get; private set; } = new List<GSUI>();
        /// <summary>The vein labels shown on the planet the player is on: the vein's name
        /// (PatchOnUIPlanetDetail.VeinName) and its group's position.</summary>
        public readonly List<string> VeinLabels = new List<string>();
        internal PlanetData labelledPlanet;

        public GS2MainSettings(string preferencesFile)
        {
            Preferences = new GSPreferences(preferencesFile);
        }

        /// <summary>The galaxy and vein generator: "GS2", "GS2W" or "Vanilla".</summary>
        public string Generator => Preferences.GetString("Generator", "GS2");

        /// <summary>Whether every rare vein is forced onto the start system.</summary>
        public bool ForceRare => Preferences.GetBool("ForceRare", false);

        /// <summary>Which vein types show labels: one entry per vein-label checkbox of the settings.</summary>
        public Dictionary<int, bool> VeinTips
        {
            get
            {
                var tips = new Dictionary<int, bool>();
                foreach (EVeinType type in Enum.GetValues(typeof(EVeinType)))
                    if (type != EVeinType.None)
                        tips[(int)type] = Preferences.GetBool("veinTip" + (int)type, true);
                return tips;
            }
        }

        /// <summary>Builds the options.</summary>
        public void Init()
        {
            var veinLabels = new GSUI(this, "VeinLabels", "Vein Labels", "Group", null, null, null, "Labels over the vein groups of the planet");
            foreach (EVeinType type in Enum.GetValues(typeof(EVeinType)))
            {
                if (type == EVeinType.None)
                    continue;
                var option = new GSUI(this, "veinTip" + (int)type, "Show " + GSVeinType.insaneVeinTypes[type] + " Vein Labels", "Checkbox", true, null, null, "");
                option.callback = option.CreateDefaultCallback(UpdateVeinDetail);
                option.postfix = option.CreateDefaultPostfix();
                veinLabels.Data.options.Add(option);
            }
            Options = new List<GSUI>
            {
                new GSUI(this, "Generator", "Generator", "Combobox", "GS2", null, null, "GS2, GS2W or Vanilla"),
                new GSUI(this, "ForceRare", "Force Rare Veins", "Checkbox", false, null, null, "Every rare vein in the start system"),
                veinLabels
            };
            foreach (GSUI option in Options.Take(2))
            {
                option.callback = option.CreateDefaultCallback(null);
                option.postfix = option.CreateDefaultPostfix();
            }
        }

        /// <summary>The settings page: every option (groups opened) shows its saved value. Returns the
        /// "label = value" lines.</summary>
        public List<string> Page()
        {
            var lines = new List<string>();
            void Show(IEnumerable<GSUI> options)
            {
                foreach (GSUI option in options)
                {
                    if (option.Data != null)
                    {
                        Show(option.Data.options);
                        continue;
                    }
                    option.postfix?.Invoke();
                    lines.Add(option.label + " = " + option.Value);
                }
            }
            Show(Options);
            return lines;
        }

        /// <summary>Shows the vein labels of the planet the player is on: one per vein group whose type's
        /// label is on.</summary>
        public void UpdateVeinDetail(object value)
        {
            VeinLabels.Clear();
            PlanetData planet = labelledPlanet;
            if (planet == null)
                return;
            Dictionary<int, bool> tips = VeinTips;
            foreach (VeinGroup group in planet.veinGroups)
                if (group.count > 0 && tips.TryGetValue((int)group.type, out bool on) && on)
                    VeinLabels.Add(PatchOnUIPlanetDetail.VeinName((int)group.type) + "@" + group.pos);
            GalacticScalePlugin.Log.LogInfo("GS2 vein labels | planet=" + planet.id + " | " + string.Join(", ", VeinLabels.Select(l => l.Split('@')[0]).Distinct()));
        }
    }

    public class GSPreferences
    {
        private readonly string file;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public GSPreferences(string file)
        {
            this.file = file;
            if (File.Exists(file))
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
        }

        public string GetString(string key, string otherwise)
        {
            return values.TryGetValue(key, out string value) ? value : otherwise;
        }

        public bool GetBool(string key, bool otherwise)
        {
            return values.TryGetValue(key, out string value) && bool.TryParse(value, out bool b) ? b : otherwise;
        }

        public void Set(string key, object value)
        {
            values[key] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, values.Select(v => v.Key + "=" + v.Value));
        }
    }
}
