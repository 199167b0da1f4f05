// Stand-in for the game's planet terrain (not the real game): a planet's raw data holds a height per
// cell of a latitude-longitude grid, made by the planet's generator from its seed; QueryHeight
// (Galaxy.cs) reads it.
using System;
using UnityEngine;

public partial class PlanetRawData
{
    public const int TerrainRows = 32;
    public const int TerrainColumns = 64;
    // Height above (land) or below (sea floor) the radius, per grid cell.
    public float[] heightData = new float[TerrainRows * TerrainColumns];

    public static int TerrainCell(Vector3 vpos)
    {
        Vector3 n = vpos.normalized;
        int row = (int)Math.Round((Math.Asin(Math.Clamp(n.y, -1f, 1f)) / Math.PI + 0.5) * (TerrainRows - 1));
        int column = (int)((Math.Atan2(n.z, n.x) / (2.0 * Math.PI) + 0.5) * TerrainColumns) % TerrainColumns;
        return row * TerrainColumns + column;
    }

    public static Vector3 TerrainDirection(int cell)
    {
        double latitude = ((double)(cell / TerrainColumns) / (TerrainRows - 1) - 0.5) * Math.PI;
        double longitude = ((cell % TerrainColumns + 0.5) / TerrainColumns - 0.5) * 2.0 * Math.PI;
        return new Vector3((float)(Math.Cos(latitude) * Math.Cos(longitude)), (float)Math.Sin(latitude), (float)(Math.Cos(latitude) * Math.Sin(longitude)));
    }
}

public partial class PlanetAlgorithm
{
    // Land and seas: each cell's height is the sum of four broad waves across the sphere, each
    // along a random axis with a random phase, between -4 and 4 about the radius.
    public virtual void GenerateTerrain()
    {
        PlanetRawData raw = planet.data;
        Vector3[] axes = new Vector3[4];
        double[] phases = new double[4];
        for (int k = 0; k < 4; k++)
        {
            axes[k] = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f, (float)random.NextDouble() - 0.5f).normalized;
            phases[k] = random.NextDouble() * Math.PI * 2.0;
        }
        for (int cell = 0; cell < raw.heightData.Length; cell++)
        {
            Vector3 dir = PlanetRawData.TerrainDirection(cell);
            double height = 0.0;
            for (int k = 0; k < 4; k++)
                height += Math.Sin((k + 2) * (dir.x * axes[k].x + dir.y * axes[k].y + dir.z * axes[k].z) + phases[k]);
            raw.heightData[cell] = (float)height;
        }
    }
}
