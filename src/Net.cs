using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MelonLoader;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace NukeStrike;

/// <summary>
/// LabFusion (multiplayer) bridge. Every Fusion touchpoint lives in a separate method behind a
/// NoInlining boundary, so the mod still loads and runs without Fusion. Without Fusion everything
/// is a no-op and the mod behaves as in singleplayer.
/// </summary>
internal static class Net
{
    public static bool FusionLoaded { get; private set; }

    public static void Init(HarmonyLib.Harmony harmony)
    {
        try
        {
            // Only assemblies already loaded at this point are checked, so Init must run after
            // LabFusion has loaded.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                if (asm.GetName().Name == "LabFusion") { FusionLoaded = true; break; }
        }
        catch { FusionLoaded = false; }

        // Nothing from FusionSync is called on this path, so none of its types are ever loaded.
        if (!FusionLoaded)
        {
            MelonLogger.Msg("[NukeStrike] LabFusion not installed: singleplayer only.");
            return;
        }
        try
        {
            // If registration throws, FusionLoaded is reset to false. That turns every bridge call
            // below into a no-op and skips the spawn hook.
            FusionRegister();
            MelonLogger.Msg("[NukeStrike] LabFusion found: strikes are shared with the lobby " +
                            "(everyone sees the NukeStrike pallet; players with this mod also get push/damage).");
        }
        catch (Exception e)
        { FusionLoaded = false; MelonLogger.Warning("[NukeStrike] LabFusion found, but multiplayer sync could not start (singleplayer only): " + e.Message); return; }

        // [pvp] Separate step from FusionRegister: a failed spawn hook only costs player damage.
        try { FusionPatchSpawns(harmony); }
        catch (Exception e) { MelonLogger.Warning("[NukeStrike] [pvp] SkyGuard nukes won't hurt other players (Fusion spawn hook failed): " + e.Message); }
    }

    /// <summary>[pvp] Damage Fusion players near a detonation.</summary>
    public static void HurtPlayers(Vector3 pos, float waveR, float killR, float hurtR,
                                   HashSet<byte> done, ref int hit, ref int blocked)
    {
        if (!InLobby) return;
        // hit and blocked are passed by reference, so counts added before a failure stay with the
        // caller.
        try { FusionHurtPlayers(pos, waveR, killR, hurtR, done, ref hit, ref blocked); }
        catch (Exception e)
        { MelonLogger.Warning("[NukeStrike] [pvp] could not damage other players: " + e.Message); }
    }

    public static bool InLobby
    {
        get
        {
            // Checked first so FusionSync is never touched when LabFusion is absent. Any failure
            // counts as not being in a lobby.
            if (!FusionLoaded) return false;
            try { return FusionInLobby(); } catch { return false; }
        }
    }

    public static bool IsHost
    {
        // Always false outside a lobby or when the query throws.
        get { if (!InLobby) return false; try { return FusionIsHost(); } catch { return false; } }
    }

    /// <summary>Send the strike to every other player in the lobby.</summary>
    public static void Broadcast(StrikeInfo info)
    {
        // Does nothing outside a lobby. Send failures are logged and not rethrown.
        if (!InLobby) return;
        try { FusionSend(info); }
        catch (Exception e) { MelonLogger.Warning("[NukeStrike] Could not send the strike to other players: " + e.Message); }
    }

    /// <summary>Spawn the event crate and its detonation crate through Fusion. Returns false when
    /// not in a lobby or when the spawn failed, so the caller draws the strike locally.</summary>
    public static bool SpawnCrates(string eventBarcode, string boomBarcode,
                                   Vector3 pos, Quaternion rot)
    {
        if (!InLobby) return false;
        // Reports true as soon as the call returns without throwing.
        try { FusionSpawnCrates(eventBarcode, boomBarcode, pos, rot); return true; }
        catch (Exception e)
        {
            MelonLogger.Warning("[NukeStrike] Could not spawn the strike through Fusion; drawing it locally: " + e.Message);
            return false;
        }
    }

    /// <summary>Spawn one crate through Fusion. Returns false when not in a lobby or when the
    /// spawn failed.</summary>
    public static bool SpawnCrate(string barcode, Vector3 pos, Quaternion rot, bool effect)
    {
        if (!InLobby) return false;
        try { FusionSpawnOne(barcode, pos, rot, effect); return true; }
        catch (Exception e) { MelonLogger.Warning("[NukeStrike] Could not spawn " + barcode + " through Fusion: " + e.Message); return false; }
    }

    public static bool IsSynced(Rigidbody rb)
    {
        if (!InLobby) return false;
        try { return FusionIsSynced(rb); } catch { return false; }
    }

    /// <summary>Push the bomber's bomb-bay door state to every player.</summary>
    public static void SendBomberDoors(Vector3 pos, bool open)
    {
        if (!InLobby) return;
        // Door and pose sends fail silently, with no log entry.
        try { FusionSendDoors(pos, open); } catch { }
    }

    /// <summary>Push the bomber's pose to every player.</summary>
    public static void SendBomberPose(Vector3 pos, Quaternion rot, Vector3 vel)
    {
        if (!InLobby) return;
        try { FusionSendPose(pos, rot, vel); } catch { }
    }

    /// <summary>Whether this machine should push the body; always true outside a lobby.</summary>
    public static bool ShouldAffect(Rigidbody rb)
    {
        if (!InLobby) return true;
        // Unlike the other queries, a failed check falls back to true, so the body is still pushed
        // on this machine.
        try { return FusionShouldAffect(rb); } catch { return true; }
    }

    public static bool TakeOwnershipIfNeeded(Rigidbody rb)
    {
        if (!InLobby) return false;
        // False outside a lobby and whenever the ownership call throws.
        try { return FusionTakeOwnership(rb); } catch { return false; }
    }

    /// <summary>Send a clear to every other player.</summary>
    public static void BroadcastClear()
    {
        if (!InLobby) return;
        try { FusionSendClear(); }
        catch (Exception e) { MelonLogger.Warning("[NukeStrike] Could not send clear to other players: " + e.Message); }
    }

    // ---- Fusion bridge (every reference to a LabFusion type lives in one of these methods) ----
    [MethodImpl(MethodImplOptions.NoInlining)] static void FusionPatchSpawns(HarmonyLib.Harmony h) => FusionSync.PatchSpawns(h);
    /// <summary>
    /// The runtime resolves the types a method refers to when it compiles that method. Keeping each
    /// LabFusion reference in its own non-inlined method means those types load only once one of
    /// these is called.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] static void FusionHurtPlayers(
        Vector3 pos, float waveR, float killR, float hurtR,
        HashSet<byte> done, ref int hit, ref int blocked)
    => FusionSync.HurtPlayers(pos, waveR, killR, hurtR, done, ref hit, ref blocked);
    [MethodImpl(MethodImplOptions.NoInlining)] static void FusionSpawnOne(string b, Vector3 pos, Quaternion rot, bool fx) => FusionSync.SpawnOne(b, pos, rot, fx);
    [MethodImpl(MethodImplOptions.NoInlining)] static bool FusionIsSynced(Rigidbody rb) => FusionSync.IsSynced(rb);
    [MethodImpl(MethodImplOptions.NoInlining)] static void FusionSendDoors(Vector3 p, bool open) => FusionSync.SendDoors(p, open);
    [MethodImpl(MethodImplOptions.NoInlining)] static void FusionSendPose(Vector3 p, Quaternion r, Vector3 v) => FusionSync.SendPose(p, r, v);
    [MethodImpl(MethodImplOptions.NoInlining)] static void FusionRegister() => FusionSync.Register();
    [MethodImpl(MethodImplOptions.NoInlining)] static bool FusionTakeOwnership(Rigidbody rb) => FusionSync.TakeOwnershipIfNeeded(rb);
    [MethodImpl(MethodImplOptions.NoInlining)] static void FusionSendClear() => FusionSync.SendClear();
    [MethodImpl(MethodImplOptions.NoInlining)] static bool FusionInLobby() => FusionSync.InLobby;
    [MethodImpl(MethodImplOptions.NoInlining)] static bool FusionIsHost() => FusionSync.IsHost;
    [MethodImpl(MethodImplOptions.NoInlining)] static void FusionSend(StrikeInfo info) => FusionSync.Send(info);
    [MethodImpl(MethodImplOptions.NoInlining)] static bool FusionShouldAffect(Rigidbody rb) => FusionSync.ShouldAffect(rb);
    [MethodImpl(MethodImplOptions.NoInlining)] static void FusionSpawnCrates(string ev, string boom, Vector3 pos, Quaternion rot) => FusionSync.SpawnCrates(ev, boom, pos, rot);
}
