// Stand-in for the LDBTool library (not the real thing): plugins queue new catalog entries
// (protos) with PreAddProto, and the game's data load adds them to the catalog (LDB). The host
// runs the data load with LoadData: PreAddDataAction, then every queued proto is added to the
// proto set of its type and preloaded, then PostAddDataAction.
using System;
using System.Collections.Generic;
using System.Linq;

namespace xiaoye97
{
    public static class LDBTool
    {
        private static readonly List<Proto> queue = new List<Proto>();

        public static event Action PreAddDataAction;
        public static event Action PostAddDataAction;

        public static void PreAddProto(Proto proto)
        {
            queue.Add(proto);
        }

        public static void LoadData()
        {
            PreAddDataAction?.Invoke();
            foreach (Proto proto in queue)
            {
                switch (proto)
                {
                    case ItemProto item: Add(LDB.items, item); break;
                    case RecipeProto recipe: Add(LDB.recipes, recipe); break;
                    case TechProto tech: Add(LDB.techs, tech); break;
                    case ModelProto model: Add(LDB.models, model); break;
                    case VeinProto vein: Add(LDB.veins, vein); break;
                    case ThemeProto theme: Add(LDB.themes, theme); break;
                    case MilestoneProto milestone: Add(LDB.milestones, milestone); break;
                    case JournalPatternProto pattern: Add(LDB.journalPatterns, pattern); break;
                    default: throw new ArgumentException("LDBTool: no proto set for " + proto.GetType().Name);
                }
            }
            queue.Clear();
            // The game then preloads what it holds: prefabs, icons and links of the new protos.
            GamePreload.Run();
            PostAddDataAction?.Invoke();
        }

        private static void Add<T>(ProtoSet<T> set, T proto) where T : Proto
        {
            set.dataArray = set.dataArray.Concat(new[] { proto }).ToArray();
            set.OnAfterDeserialize();
        }
    }
}
