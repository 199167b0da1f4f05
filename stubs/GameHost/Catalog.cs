// The host's base catalog loader (stand-in for the game's own data files): reads the JSON files
// of a data folder into the game stand-in's LDB before the data load.
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GameHost
{
    public static class Catalog
    {
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static void Load(string dataDir, TextWriter log)
        {
            Read(LDB.items, dataDir, "items.json", log);
            Read(LDB.recipes, dataDir, "recipes.json", log);
            Read(LDB.techs, dataDir, "techs.json", log);
            Read(LDB.models, dataDir, "models.json", log);
            Read(LDB.veins, dataDir, "veins.json", log);
            Read(LDB.themes, dataDir, "themes.json", log);
            Read(LDB.milestones, dataDir, "milestones.json", log);
            Read(LDB.journalPatterns, dataDir, "journalPatterns.json", log);
        }

        static void Read<T>(ProtoSet<T> set, string dataDir, string file, TextWriter log) where T : Proto
        {
            string path = Path.Combine(dataDir, file);
            if (!File.Exists(path))
                return;
            T[] protos = JsonSerializer.Deserialize<T[]>(File.ReadAllText(path), Options);
            set.dataArray = (set.dataArray ?? new T[0]).Concat(protos).ToArray();
            set.OnAfterDeserialize();
            log.WriteLine("catalog " + file + ": " + protos.Length);
        }
    }
}
