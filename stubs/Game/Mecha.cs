// Stand-in for the game's player side (Player, Mecha, MechaForge, StorageComponent,
// PlayerMove_Sail) in Assembly-CSharp.
// Not the real game code: written from what 002_JalsaTec/src calls, with plain bodies.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int filter;
        public int count;
        public int inc;
        public int stackSize;
    }

    // Stack size per item ID, filled from the catalog by LoadStatic.
    public static int[] itemStackCount = new int[12000];

    public int id;
    public int entityId;
    public int size;
    public GRID[] grids;
    public bool changed;
    public bool isEmpty = true;
    public bool isFull;

    public event Action onStorageChange;

    public StorageComponent(int _size)
    {
        size = _size;
        grids = new GRID[_size];
    }

    public static void LoadStatic()
    {
        itemStackCount = new int[12000];
        foreach (ItemProto item in LDB.items.dataArray)
        {
            if (item.ID > 0 && item.ID < itemStackCount.Length)
                itemStackCount[item.ID] = item.StackSize;
        }
    }

    public void NotifyStorageChange()
    {
        changed = true;
        if (onStorageChange != null)
            onStorageChange();
    }

    public void ResetOptimizationFlags()
    {
        isEmpty = true;
        isFull = true;
        for (int i = 0; i < size; i++)
        {
            if (grids[i].count > 0)
                isEmpty = false;
            if (grids[i].count < grids[i].stackSize || grids[i].itemId == 0)
                isFull = false;
        }
    }

    public int GetItemCount(int itemId)
    {
        int total = 0;
        for (int i = 0; i < size; i++)
        {
            if (grids[i].itemId == itemId)
                total += grids[i].count;
        }
        return total;
    }

    public void SetFilterDirect(int gridIndex, int filterId, int stackSize)
    {
        grids[gridIndex].filter = filterId;
        grids[gridIndex].stackSize = stackSize;
        NotifyStorageChange();
    }

    // Puts items into the grid: first onto stacks of the same item, then into empty slots.
    // Returns how many were added; remainInc is the proliferator share that did not fit. Room is
    // the grid's stack size less its count, below zero on a grid holding more than its size.
    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = false)
    {
        // useBan is ignored in this stub, so every slot can take items. In the game, it keeps
        // items out of the storage's banned slots.
        int added = 0;
        int stack = itemId > 0 && itemId < itemStackCount.Length ? itemStackCount[itemId] : 1;
        for (int i = 0; i < size && added < count; i++)
        {
            if (grids[i].itemId != itemId)
                continue;
            int max = grids[i].stackSize;
            int room = max - grids[i].count;
            int put = Math.Min(room, count - added);
            grids[i].count += put;
            added += put;
        }
        for (int i = 0; i < size && added < count; i++)
        {
            if (grids[i].itemId != 0 || grids[i].filter != 0 && grids[i].filter != itemId)
                continue;
            grids[i].itemId = itemId;
            if (grids[i].stackSize <= 0)
                grids[i].stackSize = stack;
            int max = grids[i].stackSize;
            int room = max - grids[i].count;
            int put = Math.Min(room, count - added);
            grids[i].count += put;
            added += put;
        }
        int incAdded = count == 0 ? 0 : (int)((long)inc * added / count);
        remainInc = inc - incAdded;
        for (int i = 0; i < size && incAdded > 0; i++)
        {
            if (grids[i].itemId == itemId)
            {
                grids[i].inc += incAdded;
                incAdded = 0;
            }
        }
        if (added > 0)
            NotifyStorageChange();
        return added;
    }

    public int AddItemStacked(int itemId, int count, int inc, out int remainInc)
    {
        return AddItem(itemId, count, inc, out remainInc, false);
    }

    // Takes up to `count` of the item from the last slots backward; itemId and count become what
    // was taken (itemId 0 when nothing), inc its proliferator share.
    public void TakeTailItems(ref int itemId, ref int count, out int inc, bool useBan = false)
    {
        // useBan is ignored here too, so the banned slots are searched like any other.
        int taken = 0;
        inc = 0;
        for (int i = size - 1; i >= 0 && taken < count; i--)
        {
            if (grids[i].itemId != itemId || grids[i].count <= 0)
                continue;
            int take = Math.Min(grids[i].count, count - taken);
            int takeInc = (int)((long)grids[i].inc * take / grids[i].count);
            grids[i].count -= take;
            grids[i].inc -= takeInc;
            inc += takeInc;
            taken += take;
            if (grids[i].count == 0)
            {
                grids[i].itemId = grids[i].filter;
                grids[i].inc = 0;
                if (grids[i].filter == 0)
                    grids[i].itemId = 0;
            }
        }
        count = taken;
        if (taken == 0)
            itemId = 0;
        else
            NotifyStorageChange();
    }

    // Merges stacks of the same item and orders the slots by item ID (empty slots last).
    public void Sort(bool sortByItemId = true)
    {
        Dictionary<int, long[]> totals = new Dictionary<int, long[]>();
        for (int i = 0; i < size; i++)
        {
            if (grids[i].itemId <= 0 || grids[i].count <= 0)
                continue;
            long[] t;
            if (!totals.TryGetValue(grids[i].itemId, out t))
                totals[grids[i].itemId] = t = new long[2];
            t[0] += grids[i].count;
            t[1] += grids[i].inc;
        }
        List<int> ids = new List<int>(totals.Keys);
        if (sortByItemId)
            ids.Sort();
        for (int i = 0; i < size; i++)
        {
            grids[i].itemId = 0;
            grids[i].count = 0;
            grids[i].inc = 0;
        }
        int slot = 0;
        foreach (int itemId in ids)
        {
            long left = totals[itemId][0];
            long incLeft = totals[itemId][1];
            int stack = itemId < itemStackCount.Length && itemStackCount[itemId] > 0 ? itemStackCount[itemId] : 1;
            while (left > 0 && slot < size)
            {
                int put = (int)Math.Min(stack, left);
                int putInc = (int)(incLeft * put / left);
                grids[slot].itemId = itemId;
                grids[slot].count = put;
                grids[slot].inc = putInc;
                grids[slot].stackSize = stack;
                left -= put;
                incLeft -= putInc;
                slot++;
            }
        }
        NotifyStorageChange();
    }

    public void Export(BinaryWriter w)
    {
        w.Write(id);
        w.Write(entityId);
        w.Write(size);
        for (int i = 0; i < size; i++)
        {
            w.Write(grids[i].itemId);
            w.Write(grids[i].filter);
            w.Write(grids[i].count);
            w.Write(grids[i].inc);
            w.Write(grids[i].stackSize);
        }
    }

    public void Import(BinaryReader r)
    {
        id = r.ReadInt32();
        entityId = r.ReadInt32();
        size = r.ReadInt32();
        grids = new GRID[size];
        for (int i = 0; i < size; i++)
        {
            grids[i].itemId = r.ReadInt32();
            grids[i].filter = r.ReadInt32();
            grids[i].count = r.ReadInt32();
            grids[i].inc = r.ReadInt32();
            grids[i].stackSize = r.ReadInt32();
        }
        ResetOptimizationFlags();
    }
}

public class Mecha
{
    public Player player;
    public float maxSailSpeed = 1000f;
    public int thrusterLevel;
    public double coreEnergy = 1000000.0;
    public double sailEnergyCost = 100.0;
    public MechaForge forge;

    public Mecha(Player _player)
    {
        player = _player;
        forge = new MechaForge(this);
    }
}

public class ForgeTask
{
    public int recipeId;
    public int count;
    public int tick;
    public int tickSpend;
}

// Hand-crafting: a task takes the recipe's inputs from the package now and gives the results
// when its time is done.
public class MechaForge
{
    public Mecha mecha;
    public List<ForgeTask> tasks = new List<ForgeTask>();

    public MechaForge(Mecha _mecha)
    {
        mecha = _mecha;
    }

    public bool TryAddTask(int recipeId, int count)
    {
        RecipeProto recipe = LDB.recipes.Select(recipeId);
        if (recipe == null || !recipe.Handcraft || count <= 0)
            return false;
        StorageComponent package = mecha.player.package;
        for (int i = 0; i < recipe.Items.Length; i++)
        {
            if (package.GetItemCount(recipe.Items[i]) < recipe.ItemCounts[i] * count)
                return false;
        }
        for (int i = 0; i < recipe.Items.Length; i++)
        {
            int item = recipe.Items[i];
            int take = recipe.ItemCounts[i] * count;
            int inc;
            package.TakeTailItems(ref item, ref take, out inc);
        }
        tasks.Add(new ForgeTask { recipeId = recipeId, count = count, tickSpend = recipe.TimeSpend });
        return true;
    }

    // Like TryAddTask, but first adds tasks for inputs the package lacks, through their own
    // hand-craftable recipes.
    public bool TryAddTaskIterate(RecipeProto recipe, int count)
    {
        if (recipe == null || !recipe.Handcraft)
            return false;
        StorageComponent package = mecha.player.package;
        for (int i = 0; i < recipe.Items.Length; i++)
        {
            int lack = recipe.ItemCounts[i] * count - package.GetItemCount(recipe.Items[i]);
            if (lack <= 0)
                continue;
            ItemProto input = LDB.items.Select(recipe.Items[i]);
            RecipeProto sub = input == null ? null : input.maincraft;
            if (sub == null || !TryAddTaskIterate(sub, (lack + sub.ResultCounts[0] - 1) / sub.ResultCounts[0]))
                return false;
        }
        return TryAddTask(recipe.ID, count);
    }

    public void GameTick()
    {
        if (tasks.Count == 0)
            return;
        ForgeTask task = tasks[0];
        task.tick++;
        if (task.tick < task.tickSpend)
            return;
        task.tick = 0;
        task.count--;
        RecipeProto recipe = LDB.recipes.Select(task.recipeId);
        for (int i = 0; i < recipe.Results.Length; i++)
            mecha.player.TryAddItemToPackage(recipe.Results[i], recipe.ResultCounts[i], 0, true);
        if (task.count <= 0)
            tasks.RemoveAt(0);
    }
}

public class Player
{
    public GameData gameData;
    public int id = 1;
    public StorageComponent package;
    public Mecha mecha;
    public PlayerMove_Sail movement_sail;
    public int inhandItemId;
    // Where the player is in space; sailing moves it.
    public Vector3 position;

    public static Player Create(GameData _gameData)
    {
        Player player = new Player();
        player.gameData = _gameData;
        player.package = new StorageComponent(80);
        player.mecha = new Mecha(player);
        player.movement_sail = new PlayerMove_Sail(player);
        return player;
    }

    // Adds to the package; returns how many were taken.
    public int TryAddItemToPackage(int itemId, int count, int inc, bool throwTrash, int objId = 0)
    {
        // throwTrash and objId are ignored in this stub, so items that do not fit are simply not
        // added. In the game, throwTrash drops the remainder into the world as trash.
        int remainInc;
        return package.AddItem(itemId, count, inc, out remainInc);
    }

    public void GameTick(long time)
    {
        mecha.forge.GameTick();
        movement_sail.GameTick(time);
    }
}

// Flight in space: thrust forward and sideways up to the mecha's sail speed limit, paid with core
// energy; boosting multiplies the thrust and its cap sevenfold; braking slows down. Each tick
// (1/60 s) moves the player by its speed.
public class PlayerMove_Sail
{
    public Player player;
    public double max_acc = 1.0;
    public double forwardInput;
    public double sideInput;
    public bool boostInput;
    public bool brakeInput;
    public double forwardSpeed;
    public double sideSpeed;

    public PlayerMove_Sail(Player _player)
    {
        player = _player;
    }

    public void GameTick(long timei)
    {
        Mecha mecha = player.mecha;
        double limit = mecha.maxSailSpeed;
        if (forwardInput != 0.0)
        {
            double acc = 0.02 * forwardInput;
            double cap = max_acc;
            if (boostInput)
            {
                acc *= 7.0;
                cap = max_acc * 7.0;
            }
            acc = Math.Clamp(acc, -cap, cap);
            forwardSpeed += acc;
            UseSailEnergy(Math.Abs(acc), 1.0);
        }
        if (sideInput != 0.0)
        {
            double acc = 0.02 * sideInput;
            double cap = max_acc;
            if (boostInput)
            {
                acc *= 7.0;
                cap = max_acc * 7.0;
            }
            acc = Math.Clamp(acc, -cap, cap);
            sideSpeed += acc;
            UseSailEnergy(Math.Abs(acc), 1.0);
        }
        if (brakeInput)
        {
            double drag = 0.008;
            forwardSpeed -= forwardSpeed * drag;
            sideSpeed -= sideSpeed * drag;
        }
        double speed = Math.Sqrt(forwardSpeed * forwardSpeed + sideSpeed * sideSpeed);
        if (speed > limit)
        {
            forwardSpeed *= limit / speed;
            sideSpeed *= limit / speed;
        }
        player.position += new Vector3((float)sideSpeed, 0f, (float)forwardSpeed) * (1f / 60f);
    }

    // Pays the energy of an acceleration `acc`, scaled by `factor`.
    public void UseSailEnergy(double acc, double factor)
    {
        Mecha mecha = player.mecha;
        mecha.coreEnergy = Math.Max(0.0, mecha.coreEnergy - acc * factor * mecha.sailEnergyCost);
    }
}
