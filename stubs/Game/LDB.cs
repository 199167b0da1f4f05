// Stand-in for the game's catalog database (LDB and its proto sets) in Assembly-CSharp.
// Not the real game code: written from what 002_JalsaTec/src calls, with plain bodies.
using System.Collections.Generic;

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    private Dictionary<int, int> dataIndices = new Dictionary<int, int>();

    public int Length
    {
        get { return dataArray.Length; }
    }

    // Rebuilds the ID -> index lookup from dataArray.
    public void OnAfterDeserialize()
    {
        dataIndices = new Dictionary<int, int>();
        for (int i = 0; i < dataArray.Length; i++)
        {
            if (dataArray[i] != null)
                dataIndices[dataArray[i].ID] = i;
        }
    }

    public T Select(int id)
    {
        int index;
        if (dataIndices.TryGetValue(id, out index) && index >= 0 && index < dataArray.Length)
            return dataArray[index];
        return null;
    }

    public bool Exist(int id)
    {
        return dataIndices.ContainsKey(id);
    }
}

public class ItemProtoSet : ProtoSet<ItemProto> { }
public class RecipeProtoSet : ProtoSet<RecipeProto> { }
public class TechProtoSet : ProtoSet<TechProto> { }
public class ModelProtoSet : ProtoSet<ModelProto> { }
public class VeinProtoSet : ProtoSet<VeinProto> { }
public class ThemeProtoSet : ProtoSet<ThemeProto> { }
public class MilestoneProtoSet : ProtoSet<MilestoneProto> { }
public class JournalPatternProtoSet : ProtoSet<JournalPatternProto> { }

/// <summary>
/// These sets start empty in this stub, so Select finds nothing until a dataArray is assigned and
/// OnAfterDeserialize runs. The game fills them from its resources.
/// </summary>
public static class LDB
{
    public static ItemProtoSet items = new ItemProtoSet();
    public static RecipeProtoSet recipes = new RecipeProtoSet();
    public static TechProtoSet techs = new TechProtoSet();
    public static ModelProtoSet models = new ModelProtoSet();
    public static VeinProtoSet veins = new VeinProtoSet();
    public static ThemeProtoSet themes = new ThemeProtoSet();
    public static MilestoneProtoSet milestones = new MilestoneProtoSet();
    public static JournalPatternProtoSet journalPatterns = new JournalPatternProtoSet();
}
