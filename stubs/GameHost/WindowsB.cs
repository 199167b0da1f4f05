// More host commands (stand-in for a player at the game, not the real game): the main menu's version
// line, and belts as the game draws them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    public sealed partial class Host
    {
        UIVersionText versionText;
        CargoTraffic drawnTraffic;
        readonly List<int> drawnPaths = new List<int>();

        /// <summary>version: the main menu is shown, so its version line (made on first use)
        /// refreshes; prints the line's text.</summary>
        void Cmd_version(string[] words)
        {
            if (versionText == null)
            {
                GameObject line = new GameObject("version-text", typeof(RectTransform), typeof(Text));
                versionText = line.AddComponent<UIVersionText>();
                versionText.version = "Version 0.10.30";
            }
            versionText.Refresh();
            Out.WriteLine(versionText.textComp.text.Replace("\r\n", "\\n"));
        }

        /// <summary>beltdraw SPEED…: builds a belt of each speed on the local planet (an entity, a belt
        /// and its 12-cell path), then the planet's factory is shown as the game shows it: its cargo
        /// traffic makes its rendering batches, adds every belt and these paths to them, and draws.
        /// Prints the batch counts, and each belt's batch and its path's end-piece batches with their
        /// materials' colour.</summary>
        void Cmd_beltdraw(string[] words)
        {
            PlanetFactory factory = GameMain.data.localLoadedPlanetFactory;
            CargoTraffic traffic = factory.cargoTraffic;
            if (traffic != drawnTraffic)
                drawnPaths.Clear();
            drawnTraffic = traffic;
            foreach (int speed in words.Skip(1).Select(int.Parse))
            {
                int entity = factory.entityCursor++;
                if (entity >= factory.entityPool.Length)
                {
                    Array.Resize(ref factory.entityPool, entity * 2);
                    Array.Resize(ref factory.entitySignPool, entity * 2);
                }
                int belt = traffic.beltCursor++, path = traffic.pathCursor++;
                if (belt >= traffic.beltPool.Length)
                    Array.Resize(ref traffic.beltPool, belt * 2);
                if (path >= traffic.pathPool.Length)
                    Array.Resize(ref traffic.pathPool, path * 2);
                factory.entityPool[entity] = new EntityData { id = entity, protoId = 2001, pos = new Vector3(entity, 0f, 0f) };
                traffic.beltPool[belt] = new BeltComponent { id = belt, entityId = entity, speed = speed };
                traffic.pathPool[path] = new CargoPath { id = path, pathLength = 12, headSpeed = speed, rearSpeed = speed, pointPos = new Vector3[12], pointRot = new Quaternion[12] };
                drawnPaths.Add(path);
            }
            traffic.CreateRenderingBatches();
            for (int i = 1; i < traffic.beltCursor; i++)
                traffic.AlterBeltRenderer(i, false);
            foreach (int path in drawnPaths)
                traffic.AlterPathRenderer(path, false);
            int drawn = traffic.Draw();
            var belts = (BeltRenderingBatch[])Private(traffic, "beltRenderingBatch");
            var paths = (PathRenderingBatch[])Private(traffic, "pathRenderingBatch");
            Out.WriteLine("belt batches: " + belts.Length + ", path batches: " + paths.Length + ", drawn: " + drawn);
            for (int i = 1; i < traffic.beltCursor; i++)
            {
                Vector3 pos = factory.entityPool[traffic.beltPool[i].entityId].pos;
                int batch = Array.FindIndex(belts, b => b.anchors.Take(b.anchorCount).Contains(pos));
                Out.WriteLine("belt " + i + " speed " + traffic.beltPool[i].speed + ": batch " + batch + " " + Colour(Configs.builtin.beltMat[batch]));
            }
            foreach (int path in drawnPaths)
            {
                var ends = Enumerable.Range(0, paths.Length).Where(b => paths[b].pathIds.Take(paths[b].nodeCount).Contains(path));
                Out.WriteLine("path " + path + " speed " + traffic.pathPool[path].headSpeed + ": end batches " + string.Join(",", ends.Select(b => b + " " + Colour(Configs.builtin.pathMat[b]))));
            }
        }

        static object Private(object owner, string field) => owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        static string Colour(Material material)
        {
            Color c = material.GetColor("_Color");
            return "(" + string.Join(",", new[] { c.r, c.g, c.b }.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture))) + ")";
        }
    }
}
