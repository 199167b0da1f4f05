// Stand-in for GalacticScale's vein settings (GSVeinType, GSVeinSettings, GSVein); not the real
// mod. A GSVeinType is the generator of one vein type: how many groups, how rich, how many veins
// a group; a planet's GSVeinSettings lists them. The two name tables map the game's vein types to
// the names GalacticScale shows and back.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GalacticScale
{
    public class GSVeinType
    {
        /// <summary>Vein name to vein type.</summary>
        public static Dictionary<string, EVeinType> saneVeinTypes = new Dictionary<string, EVeinType>();
        /// <summary>Vein type to vein name.</summary>
        public static Dictionary<EVeinType, string> insaneVeinTypes = new Dictionary<EVeinType, string>();

        static GSVeinType()
        {
            foreach (EVeinType type in Enum.GetValues(typeof(EVeinType)))
            {
                saneVeinTypes[type.ToString()] = type;
                insaneVeinTypes[type] = type.ToString();
            }
        }

        public EVeinType type;
        public int minGroups, maxGroups;
        public float minRichness, maxRichness;
        public int minPatches, maxPatches;
        /// <summary>A rare vein type appears only beside special stars (VeinAlgorithms.AddSpecialVeins).</summary>
        public bool rare;

        public static GSVeinType Generate(EVeinType type, int minGroups, int maxGroups, float minRichness, float maxRichness, int minPatches, int maxPatches, bool rare)
        {
            return new GSVeinType
            {
                type = type, minGroups = minGroups, maxGroups = maxGroups, minRichness = minRichness, maxRichness = maxRichness,
                minPatches = minPatches, maxPatches = maxPatches, rare = rare
            };
        }

        /// <summary>Draws this type's vein groups for a planet, each in a random direction.</summary>
        internal IEnumerable<GSVein> Draw(DotNet35Random random)
        {
            int groups = random.Next(minGroups, maxGroups + 1);
            for (int i = 0; i < groups; i++)
                yield return new GSVein
                {
                    type = type,
                    count = random.Next(minPatches, maxPatches + 1),
                    richness = minRichness + (float)random.NextDouble() * (maxRichness - minRichness),
                    direction = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f).normalized
                };
        }
    }

    public class GSVeinSettings
    {
        public List<GSVeinType> VeinTypes = new List<GSVeinType>();

        public GSVeinSettings Clone()
        {
            return new GSVeinSettings { VeinTypes = VeinTypes.ToList() };
        }
    }

    /// <summary>One vein group of a planet: its type, how many veins, how rich, and where.</summary>
    public class GSVein
    {
        public EVeinType type;
        public int count;
        public float richness;
        public Vector3 direction;
    }
}
