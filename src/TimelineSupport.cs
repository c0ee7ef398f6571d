using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace NukeStrike;

/// <summary>
/// Lets Timeline clips call strikes: a Timeline switches on a marker object (an Activation clip) whose name
/// starts with the marker prefix (Small / Large / Huge as in MapNukes), and each activation starts a map strike
/// at the marker.
/// </summary>
internal static class TimelineSupport
{
    const string Prefix = "NukeStrikeTimeline";

    // every marker we know, with whether it was active after the last frame
    static readonly Dictionary<GameObject, bool> Known = new();
    static readonly List<GameObject> Queued = new();

    /// <summary>Markers in the level are found when something switches them on.</summary>
    public static void Init(Harmony harmony)
    {
        try
        {
            harmony.Patch(AccessTools.Method(typeof(GameObject), nameof(GameObject.SetActive)),
                          prefix: new HarmonyMethod(typeof(TimelineSupport), nameof(SetActivePrefix)));
        }
        catch (Exception e) { MelonLogger.Warning("[NukeStrike] Timeline markers won't call strikes: " + e.Message); }
    }

    // Before the switch: a marker switched on is remembered as it was (inactive), so LateUpdate sees it come on.
    static void SetActivePrefix(GameObject __instance, bool value)
    {
        try
        {
            if (value && __instance != null) Remember(__instance);
        }
        catch { }
    }

    /// <summary>Markers inside a spawned crate.</summary>
    public static void Seen(GameObject go)
    {
        if (go == null) return;
        foreach (var t in go.GetComponentsInChildren<Transform>(true)) Remember(t.gameObject);
    }

    // A marker not known yet, with whether it is active now.
    static void Remember(GameObject go)
    {
        if (go.name.StartsWith(Prefix) && !Known.ContainsKey(go)) Known[go] = go.activeInHierarchy;
    }

    /// <summary>After the Timeline has run: queue each marker that went from inactive to active.</summary>
    public static void LateUpdate()
    {
        if (Known.Count == 0) return;
        foreach (var go in new List<GameObject>(Known.Keys))
        {
            if (go == null) { Known.Remove(go); continue; }
            bool now = go.activeInHierarchy;
            if (now && !Known[go]) Queued.Add(go);
            Known[go] = now;
        }
    }

    /// <summary>Start the queued strikes, once per activation.</summary>
    public static void Update()
    {
        if (Queued.Count == 0) return;
        foreach (var go in Queued)
        {
            try
            {
                if (go == null) continue;
                NukeStrikeMod.StartMapStrike(go.transform.position, MapNukes.RadiusFor(go.name));
            }
            catch (Exception e)
            {
                NukeStrikeMod.Instance?.LoggerInstance.Warning("Could not handle a Timeline nuke: " + e.Message);
            }
        }
        Queued.Clear();
    }

    public static void Clear()
    {
        Known.Clear();
        Queued.Clear();
    }
}
