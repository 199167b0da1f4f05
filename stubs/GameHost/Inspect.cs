// The host's catalog checks (host actions only, stand-in for a player looking at the game's data):
// what `show` cannot print at once — the tech tree's links, the replicator grid, a building's
// prefab, the build menu, the milestones, a config file the plugin wrote.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GameHost
{
    public sealed partial class Host
    {
        /// <summary>inspect tree|grid|prefab ITEM|icon item|recipe|tech|vein ID|buildmenu|milestones|config FILE</summary>
        void Cmd_inspect(string[] words)
        {
            switch (words[1])
            {
                case "tree": InspectTree(); break;
                case "grid": InspectGrid(); break;
                case "prefab": InspectPrefab(int.Parse(words[2])); break;
                case "buildmenu": InspectBuildMenu(); break;
                case "milestones":
                    foreach (MilestoneProto m in LDB.milestones.dataArray)
                        Out.WriteLine("milestone " + m.ID + " | " + m.Name + " | " + m.DeterminatorName + " [" + string.Join(",", m.DeterminatorParams ?? new long[0]) + "] | journal " + m.JournalPatternId);
                    break;
                case "config": Out.Write(File.ReadAllText(Path.Combine(ConfigDir, words[2]))); break;
                case "icon": InspectIcon(words[2], int.Parse(words[3])); break;
                default: throw new ArgumentException("inspect tree|grid|prefab ITEM|icon KIND ID|buildmenu|milestones|config FILE");
            }
        }

        /// <summary>Cycles over drawn and implicit prerequisites; drawn parents not left of their child.</summary>
        void InspectTree()
        {
            TechProto[] techs = LDB.techs.dataArray;
            var parents = techs.ToDictionary(t => t.ID, t => (t.PreTechs ?? new int[0]).Concat(t.PreTechsImplicit ?? new int[0]).ToArray());
            var state = new Dictionary<int, int>();
            var cycles = new List<int>();
            bool Visit(int id)
            {
                state.TryGetValue(id, out int s);
                if (s == 1) return true;
                if (s == 2 || !parents.ContainsKey(id)) return false;
                state[id] = 1;
                bool found = parents[id].Any(Visit);
                state[id] = 2;
                return found;
            }
            foreach (TechProto t in techs)
            {
                state.Clear();
                if (Visit(t.ID)) cycles.Add(t.ID);
            }
            var right = techs.SelectMany(t => (t.PreTechs ?? new int[0]).Select(p => LDB.techs.Select(p)).Where(p => p != null && p.Position.x >= t.Position.x)
                .Select(p => p.ID + "->" + t.ID)).ToList();
            Out.WriteLine("tree: " + techs.Length + " techs | cycles: " + (cycles.Count == 0 ? "none" : string.Join(",", cycles))
                + " | parents not left of child: " + (right.Count == 0 ? "none" : string.Join(",", right)));
        }

        /// <summary>Replicator cells (tab*1000+row*100+column, tab 1 and up) shared by two recipes that a
        /// tech unlocks, the cells such a recipe shares with one no tech unlocks, entries in row 9, and
        /// entries on no cell of a tab (row or column out of range, or no tab).</summary>
        void InspectGrid()
        {
            var unlocked = new HashSet<int>(LDB.techs.dataArray.SelectMany(t => t.UnlockRecipes ?? new int[0]));
            var placed = LDB.recipes.dataArray.Where(r => r.GridIndex >= 1000).ToList();
            string Shared(IEnumerable<RecipeProto> recipes)
            {
                var cells = recipes.GroupBy(r => r.GridIndex).Where(g => g.Count() > 1).Select(g => g.Key + "=" + string.Join("+", g.Select(r => r.ID))).ToList();
                return cells.Count == 0 ? "none" : string.Join(",", cells);
            }
            var nine = placed.Where(r => r.GridIndex % 1000 / 100 == 9).Select(r => "recipe " + r.ID)
                .Concat(LDB.items.dataArray.Where(i => i.GridIndex >= 1000 && i.GridIndex % 1000 / 100 == 9).Select(i => "item " + i.ID)).ToList();
            bool Off(int g) => g > 0 && (g < 1000 || g % 1000 / 100 < 1 || g % 100 < 1 || g % 100 > 17);
            var off = LDB.recipes.dataArray.Where(r => Off(r.GridIndex)).Select(r => "recipe " + r.ID + "@" + r.GridIndex)
                .Concat(LDB.items.dataArray.Where(i => Off(i.GridIndex)).Select(i => "item " + i.ID + "@" + i.GridIndex)).ToList();
            Out.WriteLine("grid: " + placed.Count + " recipes placed | shared cells: " + Shared(placed.Where(r => unlocked.Contains(r.ID)))
                + " | with a recipe no tech unlocks: " + Shared(placed.Where(r => placed.Any(o => o.GridIndex == r.GridIndex && unlocked.Contains(o.ID) != unlocked.Contains(r.ID))))
                + " | row 9: " + (nine.Count == 0 ? "none" : string.Join(",", nine)) + " | off the grid: " + (off.Count == 0 ? "none" : string.Join(",", off)));
        }

        /// <summary>An icon: its sprite's and texture's names, size and centre pixel.</summary>
        void InspectIcon(string kind, int id)
        {
            Proto proto = kind switch
            {
                "item" => LDB.items.Select(id),
                "recipe" => LDB.recipes.Select(id),
                "tech" => LDB.techs.Select(id),
                _ => LDB.veins.Select(id)
            };
            var sprite = (UnityEngine.Sprite)proto.GetType().GetProperty("iconSprite").GetValue(proto);
            UnityEngine.Texture2D texture = sprite?.texture;
            Out.WriteLine("icon " + kind + " " + id + ": " + (texture == null ? "none" : "sprite '" + sprite.name + "' | texture '" + texture.name + "' "
                + texture.width + "x" + texture.height + " " + texture.format + " | centre " + texture.GetPixelBilinear(.5f, .5f)));
        }

        /// <summary>An item's building data (public fields of its PrefabDesc); meshes as their height span.</summary>
        void InspectPrefab(int id)
        {
            PrefabDesc desc = LDB.items.Select(id).prefabDesc;
            Out.WriteLine("prefab " + id + ":");
            foreach (FieldInfo f in typeof(PrefabDesc).GetFields().OrderBy(f => f.Name))
            {
                object value = f.GetValue(desc);
                if (value is UnityEngine.Mesh[] meshes)
                    value = "[" + string.Join(",", meshes.Select(m => m == null ? "null" : "y " + m.bounds.min.y + ".." + m.bounds.max.y)) + "]";
                else if (value is Array list)
                    value = "[" + string.Join(",", list.Cast<object>().Select(o => o is Array a ? "[" + string.Join(",", a.Cast<object>()) + "]" : o)) + "]";
                Out.WriteLine("  " + f.Name + " = " + value);
            }
        }

        /// <summary>The build menu's rows: category, then slot=item.</summary>
        void InspectBuildMenu()
        {
            ItemProto[,] protos = UIBuildMenu.protos;
            for (int c = 0; c < protos.GetLength(0); c++)
            {
                var slots = Enumerable.Range(0, protos.GetLength(1)).Where(s => protos[c, s] != null).Select(s => s + "=" + protos[c, s].ID).ToList();
                if (slots.Count > 0)
                    Out.WriteLine("build " + c + ": " + string.Join(" ", slots));
            }
        }
    }
}
