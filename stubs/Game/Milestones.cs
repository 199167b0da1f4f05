// Stand-in for the game's milestone system (MilestoneSystem) in Assembly-CSharp.
// Not the real game code: written from what 002_JalsaTec/src calls, with plain bodies.
using System.Collections.Generic;

// Holds a game's milestones; each one not reached has its condition listening for its event.
public class MilestoneSystem
{
    public GameData gameData;
    public Dictionary<int, MilestoneData> milestoneDatas = new Dictionary<int, MilestoneData>();

    // Sets up each milestone of the catalog and registers the event of its condition.
    public void Init(GameData _gameData)
    {
        gameData = _gameData;
        foreach (MilestoneProto proto in LDB.milestones.dataArray)
        {
            MilestoneData data = new MilestoneData { protoId = proto.ID };
            milestoneDatas[proto.ID] = data;
            if (proto.DeterminatorName == typeof(MST_ItemFirstProduction).FullName)
                new MST_ItemFirstProduction(gameData, data, proto.DeterminatorParams).OnRegEvent();
        }
    }
}
