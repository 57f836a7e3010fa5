// Stand-in for the game's proto tables: Proto, ItemProto, RecipeProto, TechProto, ProtoSet, LDB,
// TechState and the research history. Preload steps only fill the fields the game derives
// (index, translated name, prerequisites); nothing of the plug-in's own data is computed here.
using System.Collections.Generic;
using UnityEngine;

public enum EItemType { Unknown, Resource, Material, Component, Product }
public enum ERecipeType { None, Smelt, Chemical, Refine, Assemble }

public class Proto
{
    public int ID;
    public string Name;
    public string SID;
    /// <summary>Translated name, filled by Preload.</summary>
    public string name;
}

public class ItemProto : Proto
{
    public EItemType Type;
    public int SubID, StackSize, Grade, ModelIndex, ModelCount, HpMax, GridIndex, BuildIndex, BuildMode, UnlockKey, PreTechOverride;
    public string MiningFrom, ProduceFrom, IconPath, IconTag, Description;
    public int[] Upgrades, DescFields;
    public bool IsFluid, IsEntity, CanBuild, BuildInGas, Productive;
    public int index;
    public string description;
    public TechProto preTech;
    /// <summary>
    /// Nothing sets this in the stub, so iconSprite stays null. The game's ItemProto.Preload loads
    /// the sprite from IconPath.
    /// </summary>
    private Sprite _iconSprite;
    public Sprite iconSprite => _iconSprite;

    public static int[] itemIds = new int[0];
    public static Dictionary<int, int> itemIndices = new Dictionary<int, int>();
    public static HashSet<int> productionMask = new HashSet<int>();

    public void Preload(int _index)
    {
        index = _index;
        name = Localization.Translate(Name);
        description = Localization.Translate(Description);
    }

    public static void InitItemIds()
    {
        itemIds = new int[LDB.items.dataArray.Length];
        for (int i = 0; i < itemIds.Length; i++) itemIds[i] = LDB.items.dataArray[i].ID;
    }

    public static void InitItemIndices()
    {
        itemIndices.Clear();
        foreach (ItemProto p in LDB.items.dataArray) itemIndices[p.ID] = p.index;
    }

    public static void InitProductionMask()
    {
        productionMask.Clear();
        foreach (RecipeProto r in LDB.recipes.dataArray)
            if (r.Results != null) productionMask.UnionWith(r.Results);
    }
}

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public bool Handcraft, Explicit, NonProductive;
    public int TimeSpend, GridIndex;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public string IconPath, IconTag, Description;
    public int index;
    public string description;
    public TechProto preTech;

    public void Preload(int _index)
    {
        index = _index;
        name = Localization.Translate(Name);
        description = Localization.Translate(Description);
    }
}

public class TechProto : Proto
{
    public string sid, Desc, Conclusion, IconPath, IconTag;
    public bool Published, IsHiddenTech, IsObsolete, PreTechsMax, IsLabTech;
    public int[] PreItem, PreTechs, PreTechsImplicit, PropertyOverrideItems, PropertyItemCounts, UnlockRecipes,
        UnlockFunctions, AddItems, AddItemCounts, Items, ItemPoints;
    public double[] UnlockValues;
    public int Level, MaxLevel;
    public long LevelCoef1, LevelCoef2, HashNeeded;
    public Vector2 Position;
    public string description, conclusion;
    /// <summary>Techs that name this one as a prerequisite, filled by their Preload2.</summary>
    public List<TechProto> postTechs = new List<TechProto>();

    public void Preload()
    {
        name = Localization.Translate(Name);
        description = Localization.Translate(Desc);
        conclusion = Localization.Translate(Conclusion);
    }

    public void Preload2()
    {
        if (UnlockRecipes != null)
            foreach (int r in UnlockRecipes)
            {
                RecipeProto recipe = LDB.recipes.Select(r);
                if (recipe == null) continue;
                recipe.preTech = this;
                if (recipe.Results != null)
                    foreach (int item in recipe.Results) { ItemProto ip = LDB.items.Select(item); if (ip != null) ip.preTech = this; }
            }
        if (PreTechs != null)
            foreach (int t in PreTechs) { TechProto pre = LDB.techs.Select(t); if (pre != null && !pre.postTechs.Contains(this)) pre.postTechs.Add(this); }
    }

    /// <summary>
    /// The stub returns HashNeeded for every level and ignores the argument. The game's version
    /// raises the cost with the level for multi-level techs.
    /// </summary>
    public long GetHashNeeded(int level) => HashNeeded;
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    private Dictionary<int, int> dataIndices = new Dictionary<int, int>();

    public void Init(T[] data)
    {
        dataArray = data;
        dataIndices = new Dictionary<int, int>();
        for (int i = 0; i < data.Length; i++) dataIndices[data[i].ID] = i;
    }

    public void Append(T proto)
    {
        System.Array.Resize(ref dataArray, dataArray.Length + 1);
        dataArray[dataArray.Length - 1] = proto;
        dataIndices[proto.ID] = dataArray.Length - 1;
    }

    public T Select(int id) => dataIndices.TryGetValue(id, out int i) && i < dataArray.Length ? dataArray[i] : null;
}

public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>();
    public static ProtoSet<RecipeProto> recipes = new ProtoSet<RecipeProto>();
    public static ProtoSet<TechProto> techs = new ProtoSet<TechProto>();
}

public struct TechState
{
    public bool unlocked;
    public int curLevel, maxLevel, uPointPerHash;
    public long hashUploaded, hashNeeded;

    public TechState(bool _unlocked, int _curLevel, int _maxLevel, long _hashUploaded, long _hashNeeded, int _uPointPerHash)
    {
        unlocked = _unlocked; curLevel = _curLevel; maxLevel = _maxLevel;
        hashUploaded = _hashUploaded; hashNeeded = _hashNeeded; uPointPerHash = _uPointPerHash;
    }
}

public class GameHistoryData
{
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
}

/// <summary>The game's string table; CommonAPI's RegisterString fills it.</summary>
public static class Localization
{
    public static bool isZHCN = true;
    private static readonly Dictionary<string, string[]> Strings = new Dictionary<string, string[]>();

    public static void Register(string key, string en, string cn) { Strings[key] = new[] { en, cn }; }

    public static string Translate(string key) =>
        key != null && Strings.TryGetValue(key, out string[] s) ? s[isZHCN ? 1 : 0] : key;
}
