// The host's world commands (stand-in for a player looking at the game's world, not the real game):
// the vein types and the game's vein tables, a planet's veins as the game holds them, a survey of the
// galaxy's rare deposits, the planet and star detail windows, building a miner, the miners at
// work and a star's Dyson sphere.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    public sealed partial class Host
    {
        UIPlanetDetail planetDetail;
        UIStarDetail starDetail;

        /// <summary>veintypes: every vein type of the catalog (name, mined item, icon, models) and
        /// the game's per-type vein tables (PlanetModelingManager) as they stand.</summary>
        void Cmd_veintypes(string[] words)
        {
            foreach (VeinProto v in LDB.veins.dataArray)
                Out.WriteLine("vein " + v.ID + " " + v.Name + ": item " + v.MiningItem + ", icon " + v.IconTag + (v.iconSprite != null ? " (sprite)" : "")
                    + ", models " + v.ModelIndex + "x" + v.ModelCount);
            Out.WriteLine("vein tables: " + PlanetModelingManager.veinProducts.Length + " entries; "
                + string.Join("; ", Enumerable.Range(0, PlanetModelingManager.veinProducts.Length).Where(i => PlanetModelingManager.veinProtos[i] != null)
                    .Select(i => i + ": item " + PlanetModelingManager.veinProducts[i] + " models " + PlanetModelingManager.veinModelIndexs[i] + "x" + PlanetModelingManager.veinModelCounts[i])));
        }

        /// <summary>The planet of the running game; its raw data (terrain and veins) is made as when
        /// it comes into view, if it has none yet.</summary>
        static PlanetData Modelled(int id)
        {
            PlanetData planet = GameMain.galaxy.PlanetById(id);
            if (planet.data == null)
                PlanetModelingManager.ModelingPlanetMain(planet);
            return planet;
        }

        /// <summary>veins PLANET: the planet's veins as the game holds them (its factory's, or its raw
        /// data's before it has one), by type: nodes, groups, amount, mined item, models, the state
        /// the vein is drawn with (VeinAnimStates), nodes off the surface and the nearest vein of
        /// another type.</summary>
        void Cmd_veins(string[] words)
        {
            PlanetData planet = Modelled(int.Parse(words[1]));
            PlanetFactory factory = planet.factory;
            VeinData[] pool = factory != null ? factory.veinPool : planet.data.veinPool;
            int cursor = factory != null ? factory.veinCursor : planet.data.veinCursor;
            VeinData[] veins = pool.Take(cursor).Where((v, i) => i > 0 && v.id == i).ToArray();
            Out.WriteLine("planet " + planet.id + " (" + planet.type + ", star " + planet.star.id + ", " + (factory != null ? "factory" : "no factory") + "): " + veins.Length + " veins");
            foreach (IGrouping<int, VeinData> type in veins.GroupBy(v => (int)v.type).OrderBy(g => g.Key))
            {
                int first = type.First().id;
                uint state = factory != null ? VeinAnimStates.FactoryVeinState(factory, first) : VeinAnimStates.RawVeinState(planet.data, first);
                // Off the surface: under the ground, or more than a little above the ground or the sea.
                int offSurface = type.Count(v => v.pos.magnitude < planet.data.QueryHeight(v.pos) - 0.01f
                    || v.pos.magnitude > Math.Max(planet.data.QueryHeight(v.pos), planet.radius) + 0.25f);
                float nearest = type.Min(v => veins.Where(o => o.type != v.type).Select(o => (o.pos - v.pos).magnitude).DefaultIfEmpty(float.MaxValue).Min());
                Out.WriteLine("  vein " + type.Key + ": " + type.Count() + " nodes, " + type.Select(v => v.groupIndex).Distinct().Count() + " groups, amount "
                    + type.Sum(v => (long)v.amount) + " [" + string.Join(",", type.Select(v => v.amount).Distinct().Take(6)) + "], item " + type.First().productId
                    + ", models " + type.Min(v => v.modelIndex) + "-" + type.Max(v => v.modelIndex) + ", state 0x" + state.ToString("X")
                    + ", off surface " + offSurface + ", nearest other type " + nearest.ToString("0.0"));
            }
        }

        /// <summary>survey [STAR]: every planet of the galaxy (or of one star) made as it comes into
        /// view; lists those that hold vein types from 21 up, with their node counts.</summary>
        void Cmd_survey(string[] words)
        {
            GalaxyData galaxy = GameMain.galaxy;
            foreach (StarData star in galaxy.stars.Where(s => words.Length < 2 || s.id == int.Parse(words[1])))
            {
                foreach (PlanetData planet in star.planets)
                {
                    Modelled(planet.id);
                    VeinData[] pool = planet.factory != null ? planet.factory.veinPool : planet.data.veinPool;
                    int cursor = planet.factory != null ? planet.factory.veinCursor : planet.data.veinCursor;
                    var rare = pool.Take(cursor).Where((v, i) => i > 0 && v.id == i && (int)v.type >= 21).GroupBy(v => (int)v.type).OrderBy(g => g.Key);
                    if (rare.Any())
                        Out.WriteLine("planet " + planet.id + " (" + planet.type + ", star " + star.id + (planet.id == galaxy.birthPlanetId ? ", birth" : "") + "): "
                            + string.Join(" ", rare.Select(g => g.Key + "x" + g.Count())));
                }
            }
        }

        /// <summary>detail planet ID | detail star ID: opens the planet or star detail window on it
        /// (built on first use) and prints its rows and captions.</summary>
        void Cmd_detail(string[] words)
        {
            int id = int.Parse(words[2]);
            ManualBehaviour window;
            if (words[1] == "planet")
            {
                if (planetDetail == null)
                {
                    planetDetail = DetailWindow<UIPlanetDetail>("Planet Detail");
                    planetDetail.nameText = Child(planetDetail, "name-text");
                    planetDetail.typeText = Child(planetDetail, "type-text");
                    planetDetail.resourceText = Child(planetDetail, "resource-text");
                }
                planetDetail._Open();
                planetDetail.planet = Modelled(id);
                window = planetDetail;
            }
            else
            {
                if (starDetail == null)
                {
                    starDetail = DetailWindow<UIStarDetail>("Star Detail");
                    starDetail.typeText = Child(starDetail, "type-text");
                    starDetail.resourceText = Child(starDetail, "resource-text");
                }
                starDetail._Open();
                StarData star = GameMain.galaxy.stars.First(s => s.id == id);
                foreach (PlanetData planet in star.planets)
                    Modelled(planet.id);
                starDetail.star = star;
                window = starDetail;
            }
            Out.WriteLine(words[1] + " detail " + id + ":");
            foreach (Text text in window.GetComponentsInChildren<Text>(true))
                foreach (string row in text.text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    Out.WriteLine("  " + text.name + ": " + row);
        }

        /// <summary>A detail window's tree: the window with its name, type and resource texts.</summary>
        static T DetailWindow<T>(string name) where T : ManualBehaviour
        {
            var window = new GameObject(name, typeof(RectTransform));
            foreach (string child in new[] { "name-text", "type-text", "resource-text" })
            {
                var text = new GameObject(child, typeof(RectTransform), typeof(Text));
                text.transform.SetParent(window.transform, false);
                text.GetComponent<Text>().font = new Font("detail");
            }
            T detail = window.AddComponent<T>();
            detail._Create();
            return detail;
        }

        static Text Child(Component window, string name) => window.transform.Find(name).GetComponent<Text>();

        /// <summary>miner ITEM [TYPE]: the player places a miner of the item on the local planet, on the
        /// first vein (of that type) that no miner covers yet and that the game's build check accepts
        /// (an oil miner takes that vein, a vein miner the veins of its group within 3 units); with a
        /// type, the check's refusal is printed.</summary>
        void Cmd_miner(string[] words)
        {
            int itemId = int.Parse(words[1]);
            PlanetFactory factory = GameMain.data.localPlanet.factory;
            PrefabDesc desc = LDB.items.Select(itemId).prefabDesc;
            int type = words.Length > 2 ? int.Parse(words[2]) : -1;
            var tool = new BuildTool_Click { factory = factory };
            foreach (VeinData vein in factory.veinPool.Take(factory.veinCursor).Where((v, i) => i > 0 && v.id == i && v.minerCount == 0 && v.amount > 0
                && (type < 0 || (int)v.type == type)))
            {
                int[] covered = desc.minerType == EMinerType.Oil ? new[] { vein.id } : factory.veinPool.Take(factory.veinCursor)
                    .Where((v, i) => i > 0 && v.id == i && v.groupIndex == vein.groupIndex && (v.pos - vein.pos).magnitude < 3f).Select(v => v.id).ToArray();
                tool.buildPreviews = new[] { new BuildPreview { desc = desc, parameters = covered } };
                if (tool.CheckBuildConditions())
                {
                    int entity = factory.BuildEntity(itemId, vein.pos, covered);
                    Out.WriteLine("placed " + itemId + " on planet " + factory.planet.id + ": entity " + entity + ", miner " + factory.entityPool[entity].minerId
                        + " on veins " + string.Join(",", covered) + " (type " + (int)vein.type + ")");
                    return;
                }
                if (type >= 0)
                    break;
            }
            Out.WriteLine("miner refused: " + (tool.buildPreviews.Length > 0 ? tool.buildPreviews[0].condition.ToString() : "no free vein"));
        }

        /// <summary>miners: the local planet's miners: period, veins, what they mined.</summary>
        void Cmd_miners(string[] words)
        {
            PlanetFactory factory = GameMain.data.localPlanet.factory;
            FactorySystem system = factory.factorySystem;
            for (int i = 1; i < system.minerCursor; i++)
            {
                MinerComponent miner = system.minerPool[i];
                if (miner.id == i)
                    Out.WriteLine("miner " + i + " (item " + factory.entityPool[miner.entityId].protoId + "): period " + miner.period + ", veins " + miner.veinCount
                        + ", mined " + miner.productCount + (miner.productCount > 0 ? " of item " + miner.productId : ""));
            }
        }

        /// <summary>dyson STAR: the star's Dyson sphere (made when first asked for): what a sail and a
        /// shell generate per tick, beside the game's base sail generation.</summary>
        void Cmd_dyson(string[] words)
        {
            StarData star = GameMain.galaxy.stars.First(s => s.id == int.Parse(words[1]));
            DysonSphere sphere = GameMain.data.CreateDysonSphere(star.index);
            Out.WriteLine("dyson sphere of star " + star.id + ": sail " + sphere.energyGenPerSail + " per tick, shell " + sphere.energyGenPerShell
                + " per tick (game base sail " + Configs.freeMode.solarSailEnergyPerTick + ")");
        }
    }
}
