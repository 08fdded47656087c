// Stand-in for the co-op mod (com.peak.coopmod): the plugin and the pair list its managers share.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

[BepInPlugin("com.peak.coopmod", "CoopMod", "1.0.0")]
public class CoopMod : BaseUnityPlugin
{
    public static CoopMod Instance;

    /// <summary>Starts every manager; ItemFix binds its rule classes through ItemFix.Patch.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Instance = this;
        Freepass.Initialize(this); ShareStamina.Initialize(this); SeparateRole.Initialize(this); ShareInventory.Initialize(this);
        ItemFix.Initialize(this); ShareDeath.Initialize(this); ShareAlive.Initialize(this);
        Piggyback.Initialize(this); Latejoin.Initialize(this); OnlyEven.Initialize(this);
        Logger.LogInfo("Co-op managers started");
    }

    void OnDestroy()
    {
        Freepass.Shutdown(); ShareStamina.Shutdown(); SeparateRole.Shutdown(); ShareInventory.Shutdown(); ItemFix.Shutdown();
        ShareDeath.Shutdown(); ShareAlive.Shutdown(); Piggyback.Shutdown(); Latejoin.Shutdown(); OnlyEven.Shutdown(); Rolechanger.Shutdown();
    }
}

/// <summary>Ordered (first, second) character pairs; destroyed characters are dropped on lookup.</summary>
sealed class CoopPairs
{
    readonly List<Character[]> pairs = new List<Character[]>();

    public int Count { get { Prune(); return pairs.Count; } }
    public void Add(Character first, Character second) { if (first != null && second != null && !Contains(first, second)) pairs.Add(new[] { first, second }); }
    public bool Contains(Character first, Character second) => pairs.Exists(p => p[0] == first && p[1] == second);
    public void Remove(Character first, Character second) => pairs.RemoveAll(p => p[0] == first && p[1] == second);
    public void Clear() => pairs.Clear();
    /// <summary>The first of the pair whose second is character, or null.</summary>
    public Character FirstOf(Character character) { Prune(); Character[] p = pairs.Find(x => x[1] == character); return p == null ? null : p[0]; }
    /// <summary>The second of the pair whose first is character, or null.</summary>
    public Character SecondOf(Character character) { Prune(); Character[] p = pairs.Find(x => x[0] == character); return p == null ? null : p[1]; }
    public Character PartnerOf(Character character) => character == null ? null : SecondOf(character) ?? FirstOf(character);
    public Character[][] All() { Prune(); return pairs.ToArray(); }
    void Prune() => pairs.RemoveAll(p => p[0] == null || p[1] == null);
}
