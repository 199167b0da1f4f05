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

    // Moves the cargo along the path for one tick. chunks holds (begin, length, speed) triples: the
    // stretches of the path that run at one belt speed, rear first. A cargo is a non-zero cell of
    // buffer.
    public void Update()
    {
        int count = chunkCount;
        int length = bufferLength;
        if (count == 0 || length == 0)
            return;
        byte[] cells = buffer;
        // The path's end speeds follow the stretches at its rear and at its head.
        int headIndex = (count - 1) * 3;
        rearSpeed = chunks[2];
        headSpeed = chunks[headIndex + 2];
        // Cargo on the last cell leaves first: a closed path carries it round to its first cell,
        // an open one hands it to its output path, when that path's first cell is free.
        int last = length - 1;
        byte leaving = cells[last];
        CargoPath next = closed ? this : outputPath;
        bool canLeave = next != null && next.bufferLength > 0 && next.buffer[0] == 0;
        if (leaving != 0 && canLeave)
        {
            next.buffer[0] = leaving;
            cells[last] = 0;
        }
        // From the head back to the rear, each cargo moves forward by its stretch's speed as far
        // as the cells ahead of it are free. updateEnd is the first cell cargo may not enter: the
        // end of the path, then the cell of the rearmost cargo already placed.
        for (int updateEnd = length, c = count - 1; c >= 0; c--)
        {
            int index = c * 3;
            int chunkStart = chunks[index];
            int lastFree = updateEnd - 1;
            for (int cell = chunkStart + chunks[index + 1] - 1; cell >= chunkStart; cell--)
            {
                byte cargo = cells[cell];
                int dest = cell;
                if (cargo == 0)
                    continue;
                if (cell < lastFree)
                {
                    int speed = chunks[index + 2];
                    dest = cell + (speed < lastFree - cell ? speed : lastFree - cell);
                    cells[cell] = 0;
                    cells[dest] = cargo;
                }
                lastFree = dest - 1;
            }
            updateEnd = lastFree + 1;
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
    // Nothing is drawn while the planet's factory is not loaded, unless forced, nor for a free
    // belt slot.
    public void AlterBeltRenderer(int beltId, bool forceAdd)
    {
        if (!planet.factoryLoaded && !forceAdd)
            return;
        BeltComponent belt = beltPool[beltId];
        int tier = belt.speed <= 1 ? 0 : belt.speed <= 3 ? 1 : 2;
        int variant = belt.segIndex % 4;
        if (belt.id == beltId)
        {
            int batch = tier * 4 + variant;
            tmpBeltAnchors[0] = factory.entityPool[belt.entityId].pos;
            tmpBeltAnchors[1] = tmpBeltAnchors[0];
            beltRenderingBatch[batch].AddAnchors(tmpBeltAnchors, 2);
        }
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

    // One tick of local (drone) logistics. The station pays an idle upkeep every tick. On its tick
    // slot a working drone lands back, and an idle drone flies to the nearest other station within
    // drone range if the station holds the energy for a trip of full range: 20000 J to take off
    // and 800000 J per unit of range (distance over the planet's radius). The trip is then paid on
    // its real length.
    public void InternalTickLocal(PlanetFactory factory, int timeGene, float dt, float power, float droneSpeed, int droneCarries)
    {
        energy -= 1000L;
        if (energy < 0L)
            energy = 0L;
        if (timeGene != id % 60)
            return;
        if (workDroneCount > 0)
        {
            workDroneCount--;
            idleDroneCount++;
        }
        if (idleDroneCount == 0 || energy < 20000.0 + 800000.0 * tripRangeDrones)
            return;
        Vector3 pos = factory.entityPool[entityId].pos;
        PlanetTransport transport = factory.transport;
        double nearest = tripRangeDrones;
        bool found = false;
        for (int i = 1; i < transport.stationCursor; i++)
        {
            StationComponent other = transport.stationPool[i];
            if (other == null || other == this)
                continue;
            double distance = (factory.entityPool[other.entityId].pos - pos).magnitude / factory.planet.radius;
            if (distance <= nearest)
            {
                nearest = distance;
                found = true;
            }
        }
        if (!found)
            return;
        energy -= (long)(20000.0 + 800000.0 * nearest);
        idleDroneCount--;
        workDroneCount++;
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
