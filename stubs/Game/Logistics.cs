// Stand-in for the game's belts and logistics (CargoTraffic, CargoPath, the belt/path rendering
// batches, StationComponent, PlanetTransport) in Assembly-CSharp.
// Not the real game code: written from what 002_JalsaTec/src calls, with plain bodies.
using System;
using UnityEngine;

public struct BeltComponent
{
    public int id;
    public int entityId;
    public int speed;
    public int segIndex;
}

// A chain of belt segments carrying cargo; buffer holds the cargo bytes along the path.
public class CargoPath
{
    public int id;
    public bool closed;
    public int pathLength;
    public int headSpeed = 1;
    public int rearSpeed = 1;
    public Vector3[] pointPos = new Vector3[0];
    public Quaternion[] pointRot = new Quaternion[0];
    public CargoPath outputPath;
    public int modelBatchIndex;
    public int modelIndex;
    public byte[] buffer = new byte[0];
    public int bufferLength;
    public int[] chunks = new int[0];
    public int chunkCount;

    // Moves every cargo chunk forward by its speed, stopping at the end of the path.
    // chunks holds (begin, length, speed) triples.
    public void Update()
    {
        for (int c = chunkCount - 1; c >= 0; c--)
        {
            int begin = chunks[c * 3];
            int length = chunks[c * 3 + 1];
            int speed = chunks[c * 3 + 2];
            int limit = c == chunkCount - 1 ? bufferLength : chunks[(c + 1) * 3];
            int room = limit - (begin + length);
            int step = Math.Min(speed, Math.Max(0, room));
            if (step <= 0)
                continue;
            Array.Copy(buffer, begin, buffer, begin + step, length);
            Array.Clear(buffer, begin, step);
            chunks[c * 3] = begin + step;
        }
    }
}

public class PathRenderingBatch
{
    public int nodeCount;
    public int[] pathIds = new int[16];
    public Vector3[] positions = new Vector3[16];
    public Quaternion[] rotations = new Quaternion[16];
    public int[] speeds = new int[16];
    public int[] nexts = new int[16];
    public bool dirty;

    // Adds one end-piece node and marks the batch's buffer for refresh; returns the node index.
    public int AddNode(int pathId, int next, Vector3 pos, Quaternion rot, int speed)
    {
        int node = AddNodeNoRefresh(pathId, next, pos, rot, speed);
        dirty = true;
        return node;
    }

    public int AddNodeNoRefresh(int pathId, int next, Vector3 pos, Quaternion rot, int speed)
    {
        if (nodeCount >= pathIds.Length)
        {
            int size = pathIds.Length * 2;
            Array.Resize(ref pathIds, size);
            Array.Resize(ref positions, size);
            Array.Resize(ref rotations, size);
            Array.Resize(ref speeds, size);
            Array.Resize(ref nexts, size);
        }
        pathIds[nodeCount] = pathId;
        positions[nodeCount] = pos;
        rotations[nodeCount] = rot;
        speeds[nodeCount] = speed;
        nexts[nodeCount] = next;
        return nodeCount++;
    }

    public void RemoveNode(int pathId)
    {
        for (int i = 0; i < nodeCount; i++)
        {
            if (pathIds[i] == pathId)
                pathIds[i] = 0;
        }
        dirty = true;
    }
}

public class BeltRenderingBatch
{
    public int anchorCount;
    public Vector3[] anchors = new Vector3[16];

    public void AddAnchors(Vector3[] points, int count)
    {
        if (anchorCount + count > anchors.Length)
            Array.Resize(ref anchors, Math.Max(anchors.Length * 2, anchorCount + count));
        Array.Copy(points, 0, anchors, anchorCount, count);
        anchorCount += count;
    }
}

public class CargoTraffic
{
    public PlanetFactory factory;
    public PlanetData planet;
    public BeltComponent[] beltPool = new BeltComponent[8];
    public int beltCursor = 1;
    public CargoPath[] pathPool = new CargoPath[8];
    public int pathCursor = 1;
    private BeltRenderingBatch[] beltRenderingBatch;
    private PathRenderingBatch[] pathRenderingBatch;
    private bool _batch_buffer_no_refresh;
    private Vector3[] tmpBeltAnchors = new Vector3[4];

    public CargoTraffic(PlanetFactory _factory)
    {
        factory = _factory;
        planet = _factory.planet;
    }

    public CargoPath GetCargoPath(int index)
    {
        return index > 0 && index < pathCursor ? pathPool[index] : null;
    }

    public void GameTick(long time)
    {
        for (int i = 1; i < pathCursor; i++)
        {
            if (pathPool[i] != null)
                pathPool[i].Update();
        }
    }

    // One batch per belt material (12) and per path end-piece material (2).
    public void CreateRenderingBatches()
    {
        beltRenderingBatch = new BeltRenderingBatch[12];
        for (int i = 0; i < 12; i++)
            beltRenderingBatch[i] = new BeltRenderingBatch();
        pathRenderingBatch = new PathRenderingBatch[2];
        for (int i = 0; i < 2; i++)
            pathRenderingBatch[i] = new PathRenderingBatch();
    }

    public void DestroyRenderingBatches()
    {
        if (beltRenderingBatch != null)
        {
            for (int i = 0; i < 12; i++)
                beltRenderingBatch[i] = null;
        }
        if (pathRenderingBatch != null)
        {
            for (int i = 0; i < 2; i++)
                pathRenderingBatch[i] = null;
        }
        beltRenderingBatch = null;
        pathRenderingBatch = null;
    }

    public void RefreshBeltBatchesBuffers()
    {
        for (int i = 0; i < 12; i++)
            beltRenderingBatch[i].anchorCount = Math.Min(beltRenderingBatch[i].anchorCount, beltRenderingBatch[i].anchors.Length);
    }

    public void RefreshPathBatchesBuffers()
    {
        for (int i = 0; i < 2; i++)
            pathRenderingBatch[i].dirty = false;
    }

    public void ClearStates()
    {
        for (int i = 0; i < 12; i++)
            beltRenderingBatch[i].anchorCount = 0;
        for (int i = 0; i < 2; i++)
            pathRenderingBatch[i].nodeCount = 0;
    }

    // Drawing is engine-only; the batches are only counted here.
    public int Draw()
    {
        int drawn = 0;
        for (int i = 0; i < 12; i++)
            drawn += beltRenderingBatch[i].anchorCount;
        for (int i = 0; i < 2; i++)
            drawn += pathRenderingBatch[i].nodeCount;
        return drawn;
    }

    // Adds the belt's anchor points to the batch of its material: 4 variants per speed tier.
    public void AlterBeltRenderer(int beltId, bool forceAdd)
    {
        BeltComponent belt = beltPool[beltId];
        int tier = belt.speed <= 1 ? 0 : belt.speed <= 3 ? 1 : 2;
        int variant = belt.segIndex % 4;
        int batch = tier * 4 + variant;
        Vector3 pos = factory.entityPool[belt.entityId].pos;
        tmpBeltAnchors[0] = pos;
        tmpBeltAnchors[1] = pos;
        beltRenderingBatch[batch].AddAnchors(tmpBeltAnchors, 2);
    }

    // Adds the end pieces of a path: a head node, and a rear node when nothing follows.
    public void AlterPathRenderer(int pathId, bool forceAdd)
    {
        CargoPath path = GetCargoPath(pathId);
        if (path == null)
            return;
        RemovePathRenderer(pathId);
        if (path.closed)
            return;
        int direction = path.pathLength > 2 ? 1 : 0;
        PathRenderingBatch batch = pathRenderingBatch[direction];
        path.modelBatchIndex = direction + 1;
        path.modelIndex = _batch_buffer_no_refresh
            ? batch.AddNodeNoRefresh(pathId, 0, path.pointPos[4], path.pointRot[4], path.headSpeed)
            : batch.AddNode(pathId, 0, path.pointPos[4], path.pointRot[4], path.headSpeed);
    }

    public void RemovePathRenderer(int pathId)
    {
        CargoPath path = GetCargoPath(pathId);
        if (path == null || path.modelBatchIndex <= 0)
            return;
        pathRenderingBatch[path.modelBatchIndex - 1].RemoveNode(pathId);
        path.modelBatchIndex = 0;
        path.modelIndex = 0;
    }
}

public class StationComponent
{
    public int id;
    public int entityId;
    public bool isStellar;
    public bool isCollector;
    public long energy;
    public int idleDroneCount;
    public int workDroneCount;
    public double tripRangeDrones = 0.5;

    // Energy for a trip of a logistic vessel over `trip` distance.
    public long CalcTripEnergyCost(double trip, float maxSpeed, bool canWarp)
    {
        double cost = trip * 0.03 + 6000000.0;
        if (canWarp)
            cost += 100000000.0;
        return (long)(cost * (maxSpeed / 600.0 + 1.0));
    }

    // One tick of local (drone) logistics: a drone is sent when enough energy is stored, and the
    // station pays an idle upkeep.
    public void InternalTickLocal(PlanetFactory factory, int timeGene, float dt, float power, float droneSpeed, int droneCarries)
    {
        double takeoff = 20000.0 * tripRangeDrones;
        if (idleDroneCount > 0 && energy >= takeoff)
        {
            energy -= (long)takeoff;
            idleDroneCount--;
            workDroneCount++;
        }
        energy -= 1000L;
        if (energy < 0L)
            energy = 0L;
    }
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[8];
    public int stationCursor = 1;

    public PlanetTransport(PlanetFactory _factory)
    {
        factory = _factory;
    }

    public void GameTick(long time)
    {
        for (int i = 1; i < stationCursor; i++)
        {
            if (stationPool[i] != null)
                stationPool[i].InternalTickLocal(factory, (int)(time % 60), 1f / 60f, 1f, 8f, 100);
        }
    }
}
