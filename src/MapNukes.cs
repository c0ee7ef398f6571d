using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow.Pool;
using HarmonyLib;
using Il2CppSLZ.Marrow.Data;

namespace NukeStrike;

/// <summary>
/// Map nukes: spawned objects whose name starts with the detonation prefix are queued, and
/// their strike starts on the next frame at the object's position.
/// </summary>
internal static class MapNukes
{
    /// <summary>
    /// Any spawned object whose name begins with this text is queued for a strike.
    /// </summary>
    const string Prefix = "NukeStrikeDetonation";

    static readonly List<GameObject> Pending = new();

    /// <summary>Called from the pool patch on every spawn (main thread): remember any of our detonations.</summary>
    public static void Seen(GameObject go)
    {
        if (go != null && go.name.StartsWith(Prefix))
            Pending.Add(go);
    }

    /// <summary>Main thread, once per frame: fire queued map strikes.</summary>
    public static void Update()
    {
        if (Pending.Count == 0) return;
        foreach (var go in Pending)
        {
            try
            {
                // Unity's == treats a destroyed object as null, so an object destroyed since it
                // spawned is skipped.
                if (go == null || !go.activeInHierarchy) continue;
                NukeStrikeMod.StartMapStrike(go.transform.position, RadiusFor(go.name));
            }
            catch (System.Exception e)
            {
                NukeStrikeMod.Instance?.LoggerInstance.Warning("Could not handle a map nuke: " + e.Message);
            }
        }
        // Every queued object is dropped after one pass, including inactive ones, so each one is
        // handled at most once.
        Pending.Clear();
    }

    public static void Clear() => Pending.Clear();

    /// <summary>
    /// The first matching size word wins, so a name with both "Huge" and "Small" gets 70. A name
    /// with none of them gets 18.
    /// </summary>
    internal static float RadiusFor(string name)
    {
        if (name.Contains("Huge")) return 70f;
        if (name.Contains("Large")) return 35f;
        if (name.Contains("Small")) return 8f;
        return 18f;
    }
}

/// <summary>Watches engine object spawns so map nukes can be seen the moment they appear.</summary>
[HarmonyPatch(typeof(Poolee), nameof(Poolee.OnSpawnEvent))]
static class PooleeSpawnPatch
{
    public static void Postfix(Poolee __instance)
    {
        // This runs after the spawn. Errors are swallowed so a watcher cannot break it, but a
        // throw skips the watchers after it.
        try
        {
            var go = __instance != null ? __instance.gameObject : null;
            MapNukes.Seen(go);
            Bomber.Seen(__instance, go);
            TimelineSupport.Seen(go);
        }
        catch { }
    }
}
