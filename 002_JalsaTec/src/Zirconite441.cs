/*
 * Chooses target planets for vein type 26 from the galaxy seed and writes a ring of nodes into a
 * target's raw vein data. Locations ranks eligible systems with a seeded hash, takes about a third
 * of them and picks one non-gas planet in each. The result is cached per galaxy and rebuilt when
 * the galaxy fingerprint changes. Planet and Targets read that selection and add
 * ResourceBalance45's forced planet. EnsureRawType adds nodes only where none of the type exist,
 * and LimitGenerated caps amounts of existing type-26 veins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace JalsaTec
{
    // One deterministic target in each selected non-birth, planet-bearing system.
    // The chosen planet has six nearby slots; every unchosen planet has none.
    internal static class Zirconite441
    {
        internal const int Nodes = 6;
        internal const int Amount = 40000;
        /// <summary>
        /// About a third of eligible systems, and at least one when any exist: 1 or 2 give 1, 5
        /// gives 2, 8 gives 3.
        /// </summary>
        internal static int Quota(int eligible)
        {
            return eligible <= 0 ? 0 : Math.Max(1, (eligible + 1) / 3);
        }

        /// <summary>
        /// Scrambles the bits with xor-shifts and multiplications so that nearby inputs give
        /// unrelated outputs.
        /// </summary>
        private static uint Mix(uint x)
        {
            x ^= x >> 16;
            x *= 2246822519u;
            x ^= x >> 13;
            x *= 3266489917u;
            return x ^ (x >> 16);
        }
        /// <summary>
        /// Seeded per-star sort key; different salts give independent orders for choosing systems
        /// and for choosing a planet within one.
        /// </summary>
        private static uint Rank(int seed, int id, uint salt)
        {
            return Mix((uint)(seed * 747796405 ^ id * -1403630843) ^ salt);
        }
        /// <summary>
        /// Hashes seed, birth planet, each star's ID and its planets' IDs and types, with 0 or -1
        /// markers for nulls, so any change to that layout changes the stamp.
        /// </summary>
        private static ulong Fingerprint(GalaxyData g)
        {
            ulong h = 0xcbf29ce484222325UL;
            Action<int> Add = n => { unchecked { h ^= (uint)n; h *= 0x100000001b3UL; } };
            Add(g.seed);
            Add(g.birthPlanetId);
            foreach (StarData s in g.stars)
            {
                if (s == null) { Add(0); continue; }
                Add(s.id);
                if (s.planets == null) { Add(-1); continue; }
                foreach (PlanetData p in s.planets)
                {
                    Add(p == null ? 0 : p.id);
                    Add(p == null ? -1 : (int)p.type);
                }
            }
            return h;
        }
        private sealed class Selection
        {
            internal ulong fingerprint;
            internal Dictionary<int, int> planets;
        }
        /// <summary>
        /// Weak keys let an entry go away with its galaxy; Gate serialises lookups and rebuilds.
        /// </summary>
        private static readonly ConditionalWeakTable<GalaxyData, Selection> Cache =
            new ConditionalWeakTable<GalaxyData, Selection>();
        private static readonly object Gate = new object();
        private static Dictionary<int, int> Locations(GalaxyData g)
        {
            // No stars or no birth system gives an empty map that is not cached.
            if (g?.stars == null) return new Dictionary<int, int>();
            PlanetData birth = g.PlanetById(g.birthPlanetId);
            if (birth?.star == null) return new Dictionary<int, int>();
            ulong stamp = Fingerprint(g);
            lock (Gate)
            {
                Selection selection = Cache.GetOrCreateValue(g);
                // The same cached dictionary instance is returned to every caller while the stamp
                // matches.
                if (selection.planets != null && selection.fingerprint == stamp)
                    return selection.planets;
                // Eligible means any system other than the birth one with at least one non-null,
                // non-gas planet of positive ID, sorted by rank with star ID breaking ties.
                StarData[] systems = g.stars.Where(s => s != null && s.id != birth.star.id
                    && s.planets != null && s.planets.Any(p => p != null && p.id > 0
                        && p.type != EPlanetType.Gas)).OrderBy(s => Rank(g.seed, s.id, 1514754627u))
                    .ThenBy(s => s.id).ToArray();
                Dictionary<int, int> result = new Dictionary<int, int>();
                foreach (StarData s in systems.Take(Quota(systems.Length)))
                {
                    PlanetData[] candidates = s.planets.Where(
                        p => p != null && p.id > 0 && p.type != EPlanetType.Gas)
                        .OrderBy(p => p.id).ToArray();
                    // Candidates are sorted by ID first, so the pick depends only on seed and star
                    // ID.
                    int selected = (int)(Rank(g.seed, s.id, 1347174734u) % (uint)candidates.Length);
                    result[s.id] = candidates[selected].id;
                }
                selection.fingerprint = stamp;
                selection.planets = result;
                return result;
            }
        }
        internal static int Planet(PlanetData p)
        {
            if (p?.star == null) return 0;
            // A planet ResourceBalance45 forces is its own target; otherwise this gives the chosen
            // planet of its system, or 0.
            if (ResourceBalance45.ForcedFor(p)) return p.id;
            return Locations(p.galaxy).TryGetValue(p.star.id,out int id)?id:0;
        }
        internal static int[] Targets(GalaxyData g)
        {
            // The forced start planet is added only with ForceRare and a positive ID, then
            // duplicates are removed and IDs sorted.
            return Locations(g).Values.Concat(ResourceBalance45.ForceRare && ResourceBalance45.ForcedStartPlanet(g) > 0
                ? new[] { ResourceBalance45.ForcedStartPlanet(g) } : new int[0])
                .Distinct().OrderBy(id => id).ToArray();
        }
        internal static int DepositAmount(PlanetData p)
        {
            GameData data = GameMain.data;
            // Infinite resources count only when this planet belongs to the running game's galaxy.
            bool infinite = data != null && ReferenceEquals(data.galaxy, p?.galaxy)
                && data.gameDesc != null && data.gameDesc.isInfiniteResource;
            return infinite || WorldResources29B.Loaded(p).Any(v => v.amount >= 1000000000) ? 1000000000 : Amount;
        }
        internal static int LimitedAmount(int value)
        {
            // Values of 1000000000 or more pass unchanged; others are clamped to 0 through Amount.
            return value >= 1000000000 ? value : Math.Min(Amount, Math.Max(0, value));
        }
        internal static bool EnsureRaw(PlanetData p)
        {
            if (p == null || p.id != Planet(p)) return false;
            return EnsureRawType(p, 26, Nodes, DepositAmount(p));
        }
        internal static bool EnsureRawType(PlanetData p, int veinType, int nodes, int amount)
        {
            // Refuses once the planet has a factory, leaving built planets' veins as they are.
            if (!Plugin.Ready || p?.data?.veinPool == null || p.factory != null) return false;
            PlanetRawData raw = p.data;
            // Any active vein of this type already present returns false, so repeated calls add
            // nothing.
            if (WorldResources29B.Active(raw.veinPool, raw.veinCursor).Any(v => (int)v.type == veinType)) return false;
            VeinProto proto = LDB.veins.Select(veinType);
            if (proto == null) return false;
            VeinData[] existing = WorldResources29B.Active(raw.veinPool, raw.veinCursor).ToArray();
            int highest = existing.Select(v => (int)v.groupIndex).DefaultIfEmpty(0).Max();
            // The new group is highest + 1 and must still fit in a short.
            if (highest >= 32766) throw new InvalidOperationException("Astral: no free zirconite vein group");
            DotNet35Random r = new DotNet35Random(unchecked(p.seed ^ 1514754627 ^ veinType));
            Vector3 point = Vector3.zero;
            bool found = false;
            // Up to 256 tries at a uniformly random direction. The first 255 also need terrain at
            // or above the radius and at least 12 units, squared 144, from every existing vein;
            // the last accepts any positive height.
            for (int attempt = 0; attempt < 256; attempt++)
            {
                float t = (float)(r.NextDouble() * 2.0 - 1.0);
                float phi = (float)(r.NextDouble() * Math.PI * 2.0);
                float z = (float)Math.Sqrt(1f - t * t);
                Vector3 s = new Vector3(z * (float)Math.Cos(phi), t, z * (float)Math.Sin(phi));
                float height = raw.QueryHeight(s);
                if (height <= 0f) continue;
                Vector3 candidate = s * height;
                if (attempt < 255 && height < p.radius) continue;
                if (attempt < 255 && existing.Any(v => (v.pos - candidate).sqrMagnitude < 144f)) continue;
                point = candidate; found = true; break;
            }
            // Reached only when every try found non-positive height.
            if (!found) throw new InvalidOperationException("Astral: no safe zirconite position on planet " + p.id);
            Vector3 normal=point.normalized;
            Vector3 basis=Vector3.Cross(normal,Vector3.up).normalized;
            // If the normal is nearly parallel to up, the cross product is near zero, so right is
            // used instead.
            if(basis.sqrMagnitude<0.1f)basis=Vector3.Cross(normal,Vector3.right).normalized;
            Vector3 binormal=Vector3.Cross(normal,basis).normalized;
            // A billion-unit deposit overrides the passed amount.
            if(DepositAmount(p)>=1000000000)amount=1000000000;
            for (int i = 0; i < nodes; i++)
            {
                // Nodes are spread evenly by angle, every 60 degrees for six. Each is offset 4
                // units along the tangent axes, normalised, then lifted to terrain height.
                float a = i * (float)(Math.PI * 2.0 / nodes);
                Vector3 target = (point + 4f * (basis * (float)Math.Cos(a) + binormal * (float)Math.Sin(a))).normalized;
                float height = raw.QueryHeight(target);
                VeinData v = new VeinData
                {
                    type = (EVeinType)veinType, groupIndex = (short)(highest + 1),
                    pos = target * height, amount = amount,
                    productId = proto.MiningItem,
                    modelIndex = (short)(proto.ModelIndex + (i % Math.Max(1, proto.ModelCount))),
                };
                raw.AddVeinData(v);
            }
            return true;
        }
        internal static void LimitGenerated(PlanetData p)
        {
            if (p?.factory != null || p?.data?.veinPool == null) return;
            // Scans live slots only, where the stored id equals the slot index, starting at 1.
            for (int i = 1; i < Math.Min(p.data.veinCursor, p.data.veinPool.Length); i++)
                if (p.data.veinPool[i].id == i && p.data.veinPool[i].type == (EVeinType)26)
                    p.data.veinPool[i].amount = LimitedAmount(p.data.veinPool[i].amount);
        }
        internal static string Diagnostic(GalaxyData g)
        {
            int[] ids = Targets(g);
            return "ASTRAL ZIRCONITE | seed=" + (g?.seed ?? 0) + " | selected planets=" + string.Join(",", ids)
                + " | six nodes per target, 40000 finite units per node; starting system only with Force Rare; existing factories preserved";
        }
    }
}
