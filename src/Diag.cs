/*
 * Logs a one-line debug count of the level's objects: all of them, the mod's own (names starting
 * with "NukeStrike"), particle systems, lights and sounds, tagged with the caller's label and
 * strike count. Each call scans the level five times, so it is kept behind the preference.
 */
using MelonLoader;
using UnityEngine;

namespace NukeStrike
{
    // [debug] object counts, only with DebugLogging on (scans the whole level).
    internal static class Diag
    {
        public static void Report(string what, int strikes)
        {
            // A preference that has not been created yet counts as off, so the report can be
            // called before the mod sets up its preferences.
            if (NukeStrikeMod.PrefDebugLog == null || !NukeStrikeMod.PrefDebugLog.Value) return;
            // A failed scan is only logged as a warning, so a debug report can never break the
            // caller's strike logic.
            try
            {
                var all = Object.FindObjectsOfType<GameObject>();
                int ours = 0;
                foreach (var go in all)
                    if (go.name.StartsWith("NukeStrike")) ours++;
                MelonLogger.Msg($"[NukeStrike] [debug] {what}: {strikes} strike(s) active; objects {all.Length} (ours {ours}), " +
                                $"particle systems {Object.FindObjectsOfType<ParticleSystem>().Length}, " +
                                $"lights {Object.FindObjectsOfType<Light>().Length}, sounds {Object.FindObjectsOfType<AudioSource>().Length}");
            }
            catch (System.Exception e) { MelonLogger.Warning("[NukeStrike] [debug] report failed: " + e.Message); }
        }
    }
}
