// Stand-in for the game's research/unlock history (GameHistoryData, TechState) in Assembly-CSharp.
// Not the real game code: written from what 002_JalsaTec/src calls, with plain bodies.
using System;
using System.Collections.Generic;

public struct TechState
{
    public bool unlocked;
    public int curLevel;
    public int maxLevel;
    public long hashUploaded;
    public long hashNeeded;
    public int uPointPerHash;
    public long unlockTick;

    public TechState(bool _unlocked, int _curLevel, int _maxLevel, long _hashUploaded, long _hashNeeded, int _uPointPerHash)
    {
        unlocked = _unlocked;
        curLevel = _curLevel;
        maxLevel = _maxLevel;
        hashUploaded = _hashUploaded;
        hashNeeded = _hashNeeded;
        uPointPerHash = _uPointPerHash;
        unlockTick = 0L;
    }
}

public class GameHistoryData
{
    public GameData gameData;
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public int[] techQueue = new int[8];
    public HashSet<int> recipeUnlocked = new HashSet<int>();
    public HashSet<int> featureKeys = new HashSet<int>();
    public float solarSailLife = 5400f;

    public event Action<int, int> onTechUnlocked;

    public int currentTech { get; private set; }

    // Every known tech starts locked at its first level.
    public void SetForNewGame()
    {
        techStates.Clear();
        foreach (TechProto t in LDB.techs.dataArray)
            techStates[t.ID] = new TechState(false, t.Level, t.MaxLevel, 0L, t.GetHashNeeded(t.Level), 0);
        Array.Clear(techQueue, 0, techQueue.Length);
        currentTech = 0;
    }

    public TechState TechState(int techId)
    {
        TechState state;
        techStates.TryGetValue(techId, out state);
        return state;
    }

    public bool TechUnlocked(int techId)
    {
        TechState state;
        return techStates.TryGetValue(techId, out state) && state.unlocked;
    }

    // With allLevels, a tech with levels counts only once its last level is done.
    public bool TechUnlocked(int techId, bool allLevels)
    {
        TechState state;
        return techStates.TryGetValue(techId, out state) && state.unlocked && (!allLevels || state.curLevel >= state.maxLevel);
    }

    public bool RecipeUnlocked(int recipeId)
    {
        return recipeUnlocked.Contains(recipeId);
    }

    public void UnlockRecipe(int recipeId)
    {
        recipeUnlocked.Add(recipeId);
    }

    // Completes the tech's current level: a tech with levels left goes one level up, the last
    // level marks it unlocked; each completion applies its unlocks.
    public void UnlockTechUnlimited(int techId, bool notify)
    {
        TechProto proto = LDB.techs.Select(techId);
        TechState state = TechState(techId);
        if (proto == null)
            return;
        if (!techStates.ContainsKey(techId))
            state = new TechState(false, proto.Level, proto.MaxLevel, 0L, proto.GetHashNeeded(proto.Level), 0);
        int level = state.curLevel;
        if (state.curLevel < state.maxLevel)
        {
            state.curLevel++;
            state.hashUploaded = 0L;
            state.hashNeeded = proto.GetHashNeeded(state.curLevel);
        }
        state.unlocked = state.curLevel >= state.maxLevel;
        techStates[techId] = state;
        foreach (int recipe in proto.UnlockRecipes ?? new int[0])
            UnlockRecipe(recipe);
        if (notify)
            NotifyTechUnlock(techId, level);
    }

    public void UnlockTech(int techId)
    {
        TechProto proto = LDB.techs.Select(techId);
        if (proto == null)
            return;
        TechState state = TechState(techId);
        state.unlocked = true;
        state.maxLevel = Math.Max(state.maxLevel, proto.MaxLevel);
        state.curLevel = Math.Max(state.curLevel, proto.Level);
        state.hashUploaded = state.hashNeeded;
        techStates[techId] = state;
        foreach (int recipe in proto.UnlockRecipes ?? new int[0])
            UnlockRecipe(recipe);
        NotifyTechUnlock(techId, state.curLevel);
    }

    public void NotifyTechUnlock(int _techId, int _level)
    {
        if (onTechUnlocked != null)
            onTechUnlocked(_techId, _level);
    }

    // A tech can be queued when it is known, not yet unlocked, not already queued, and the queue
    // has a free slot.
    public bool CanEnqueueTech(int techId)
    {
        return techStates.ContainsKey(techId) && !TechUnlocked(techId)
            && Array.IndexOf(techQueue, techId) < 0 && Array.IndexOf(techQueue, 0) >= 0;
    }

    public void EnqueueTech(int techId)
    {
        int slot = Array.IndexOf(techQueue, 0);
        if (slot < 0)
            return;
        techQueue[slot] = techId;
        currentTech = techQueue[0];
    }

    public bool HasFeatureKey(int key)
    {
        return featureKeys.Contains(key);
    }

    public void RegFeatureKey(int key)
    {
        featureKeys.Add(key);
    }
}
