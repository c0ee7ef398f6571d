/*
 * Connects the nuke strike mod to a LabFusion lobby. It registers three module message handlers
 * and relays strikes, clears, bomber pose and bay-door state to the other clients, and it spawns
 * crates through the network spawner. Incoming strike messages are range-checked, their sender is
 * resolved to a display name, and the message is turned into a StrikeInfo for NukeStrikeMod; pose
 * and door messages go straight to Bomber. A Harmony postfix on spawn completion reports the local
 * player's own spawns to OtherPlayers. HurtPlayers damages remote players, while ShouldAffect and
 * TakeOwnershipIfNeeded decide which networked props local physics may push.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using HarmonyLib;
using LabFusion.Entities;
using LabFusion.Marrow.Pool;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.SDK.Modules;
using LabFusion.Senders;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace NukeStrike;

internal static class FusionSync
{
    public static void Register()
    {
        // Each handler is registered in its own try, so a failure turns off only that message kind
        // and logs a warning instead of stopping the others.
        try { ModuleMessageManager.RegisterHandler<NukeStrikeMessage>(); }
        catch (Exception e) { MelonLogger.Warning("[NukeStrike] [net] strike messages off: " + e.Message); }
        try { ModuleMessageManager.RegisterHandler<BomberPoseMessage>(); }
        catch (Exception e) { MelonLogger.Warning("[NukeStrike] [net] bomber pose messages off: " + e.Message); }
        try { ModuleMessageManager.RegisterHandler<BomberDoorsMessage>(); }
        catch (Exception e) { MelonLogger.Warning("[NukeStrike] [net] bay door messages off: " + e.Message); }
    }

    // Every finished network spawn passes through this; the ones we asked for
    // are reported with their barcode and object.
    public static void PatchSpawns(Harmony h)
    {
        var method = AccessTools.Method(typeof(SpawnResponseMessage), "OnSpawnFinished");
        // Harmony fills the postfix's data and poolee arguments by matching them by name to the
        // patched method's parameters, so the parameter names must stay as they are.
        h.Patch(method, postfix: new HarmonyMethod(typeof(FusionSync), nameof(SpawnFinishedPostfix)));
    }

    private static void SpawnFinishedPostfix(SpawnResponseData data, Poolee poolee)
    {
        // Exceptions are swallowed so that a fault here can never break Fusion's own spawn
        // handling.
        try
        {
            // Only spawns whose owner is the local player are reported. The barcode passed on is
            // null when the response carries no spawn data.
            if (data == null || poolee == null || data.OwnerID != PlayerIDManager.LocalSmallID) return;
            OtherPlayers.SpawnedByMe(data.SpawnData?.Barcode, poolee.gameObject);
        }
        catch { }
    }

    // Damages every other player in the lobby within the hurt radius whom the
    // combat rules let us attack. Inside the kill radius the damage is lethal,
    // beyond it it falls off with distance.
    public static void HurtPlayers(Vector3 pos, float waveR, float killR, float hurtR,
                                   HashSet<byte> done, ref int hit, ref int blocked)
    {
        List<NetworkPlayer> nets = null;
        // The list is copied so later sends cannot change the collection while it is being walked.
        // If copying fails, nobody is hurt and the counters stay as they were.
        try { nets = new List<NetworkPlayer>(NetworkPlayer.Players); }
        catch { return; }
        foreach (var np in nets)
        {
            try
            {
                // Skips invalid IDs, the local player and players with no rig; distance is
                // measured to the head.
                if (np == null || np.PlayerID == null || !np.PlayerID.IsValid || np.PlayerID.IsMe || !np.HasRig) continue;
                byte id = np.PlayerID.SmallID;
                // The caller's done set is kept across calls, so each player is handled at most
                // once for each set the caller passes in.
                if (done.Contains(id)) continue;
                var head = np.RigRefs.Head;
                if (!head) continue;
                float d = Vector3.Distance(head.position, pos);
                // Players beyond waveR are not marked, so a later call with a larger waveR can
                // still reach them.
                if (d > waveR) continue;
                // Once a player is inside waveR they are marked, even if they end up outside hurtR
                // or protected by the combat rules.
                done.Add(id);          // checked, whatever the answer was
                if (d > hurtR) continue;
                // blocked counts players who are in range but protected by the combat rules; they
                // get no damage.
                if (!NetworkCombatManager.CanAttack(np)) { blocked++; continue; }
                float maxHp = 0f;
                try { if (np.RigRefs.Health != null) maxHp = np.RigRefs.Health.max_Health; }
                catch { }
                // If health cannot be read, a maximum of 100 is assumed.
                if (maxHp <= 0f) maxHp = 100f;
                bool kill = d < killR;
                // Inside killR the damage is maxHp*10+1000, which is 2000 for 100 health. Beyond
                // it the damage falls linearly from full health at killR to 5% at hurtR. For
                // example, with killR 50, hurtR 150 and d 100, t is 0.5 and the damage is
                // 100*0.525 = 52.5.
                float dmg = kill ? maxHp * 10f + 1000f : maxHp *
                    Mathf.Lerp(1f, 0.05f, (d - killR) / (hurtR - killR));
                // This is the unit vector from the blast to the head. Within 0.01 m it uses
                // straight up, so it never divides by a near-zero distance.
                var away = d > 0.01f ? (head.position - pos) / d : Vector3.up;
                var attack = new Attack
                {
                    damage = dmg,
                    attackType = AttackType.Blunt,
                    origin = pos,
                    direction = away,
                    normal = -away,
                    backFacing = false,
                    collider = null,
                    proxy = null,
                };
                PlayerSender.SendPlayerDamage(id, attack, (PlayerDamageReceiver.BodyPart)2);
                // The action message is sent on its own, and a failure is ignored, so damage that
                // was already sent still counts as a hit.
                try { PlayerSender.SendPlayerAction((PlayerActionType)4, id); }
                catch { }
                hit++;
                MelonLogger.Msg($"[NukeStrike] [pvp] {(kill ? "killed" : "hurt")} " +
                    $"{np.Username} ({d:0} m from the blast, {dmg:0} damage of {maxHp:0} health)");
            }
            catch (Exception e) { MelonLogger.Warning("[NukeStrike] [pvp] could not damage a player: " + e.Message); }
        }
    }

    /// <summary>
    /// Returns false when the lobby no longer knows the sender. Otherwise the local combat rules
    /// decide whether that player may attack.
    /// </summary>
    public static bool SenderCanHurtMe(byte sender)
    {
        if (!NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer player) || player == null) return false;
        return NetworkCombatManager.CanAttack(player);
    }

    public static bool IsSynced(Rigidbody rb)
    {
        // Searches this body and its parents for a MarrowEntity; the body counts as synced only
        // when Fusion's cache maps that entity to a NetworkEntity.
        var entity = rb.GetComponentInParent<MarrowEntity>();
        return entity != null && IMarrowEntityExtender.Cache.TryGet(entity, out NetworkEntity ne) && ne != null;
    }

    public static void SendPose(Vector3 pos, Quaternion rot, Vector3 vel)
    {
        // Sent on the unreliable route, so a lost pose is not sent again.
        MessageRelay.RelayModule<BomberPoseMessage, BomberPoseData>(
            new BomberPoseData { Pos = pos, Rot = rot, Vel = vel },
            CommonMessageRoutes.UnreliableToOtherClients);
    }

    public static void SendDoors(Vector3 pos, bool open)
    {
        // Sent on the reliable route, so every other client gets each open or close change.
        MessageRelay.RelayModule<BomberDoorsMessage, BomberDoorsData>(
            new BomberDoorsData { Pos = pos, Open = open },
            CommonMessageRoutes.ReliableToOtherClients);
    }

    public static bool InLobby => NetworkInfo.HasServer;
    public static bool IsHost => NetworkInfo.IsHost;

    public static void Send(StrikeInfo info)
    {
        MessageRelay.RelayModule<NukeStrikeMessage, NukeStrikeData>(
            NukeStrikeData.From(info), CommonMessageRoutes.ReliableToOtherClients);
        // The push/damage note appears when the strike's visuals are to come from Fusion crates.
        MelonLogger.Msg($"[NukeStrike] [net] sent strike to the lobby (seed {info.Seed}" +
            $"{(info.CrateVisuals ? ", push/damage only" : "")})");
    }

    public static void SpawnCrates(string eventBarcode, string boomBarcode, Vector3 pos, Quaternion rot)
    {
        Spawn(eventBarcode, pos, rot);
        // The boom crate is always spawned unrotated, whatever rot is passed.
        Spawn(boomBarcode, pos, Quaternion.identity);
        MelonLogger.Msg($"[NukeStrike] [net] spawned {eventBarcode} + {boomBarcode} for the lobby");
    }

    /// <summary>
    /// Same request as Spawn, except that the caller chooses whether the spawn effect plays.
    /// </summary>
    public static void SpawnOne(string barcode, Vector3 pos, Quaternion rot, bool effect)
    {
        NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
        {
            Spawnable = LocalAssetSpawner.CreateSpawnable(barcode),
            Position = pos, Rotation = rot, SpawnEffect = effect,
            SpawnSource = (EntitySource)0,
        });
    }

    private static void Spawn(string barcode, Vector3 pos, Quaternion rot)
    {
        NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
        {
            Spawnable = LocalAssetSpawner.CreateSpawnable(barcode),
            Position = pos,
            Rotation = rot,
            SpawnEffect = false,
            SpawnSource = (EntitySource)0,
        });
    }

    // Props that belong to another player synchronize themselves; forcing them
    // here would fight that. Everything with no owner is left to the host.
    public static bool ShouldAffect(Rigidbody rb)
    {
        // A body with no MarrowBody, no entity or no network entity is purely local, so it is
        // always affected.
        var mb = rb.GetComponent<MarrowBody>();
        var entity = mb ? mb.Entity : null;
        if (entity == null) return true;
        if (!IMarrowEntityExtender.Cache.TryGet(entity, out NetworkEntity ne) || ne == null) return true;
        // An unowned network entity is moved only by the host; an owned one only by its owner.
        if (!ne.HasOwner) return NetworkInfo.IsHost;
        return ne.IsOwner;
    }

    public static bool TakeOwnershipIfNeeded(Rigidbody rb)
    {
        // Returns true only when an ownership request was made. Local-only bodies and bodies
        // already owned here return false.
        var mb = rb.GetComponent<MarrowBody>();
        var entity = mb ? mb.Entity : null;
        if (entity == null) return false;
        if (!IMarrowEntityExtender.Cache.TryGet(entity, out NetworkEntity ne) || ne == null) return false;
        if (ne.IsOwner) return false;
        NetworkEntityManager.TakeOwnership(ne);
        return true;
    }

    public static void SendClear()
    {
        // For a clear, only Format matters; the other fields keep their defaults.
        MessageRelay.RelayModule<NukeStrikeMessage, NukeStrikeData>(
            new NukeStrikeData { Format = NukeStrikeData.Clear },
            CommonMessageRoutes.ReliableToOtherClients);
        MelonLogger.Msg("[NukeStrike] [net] sent clear to the lobby");
    }
}

internal class NukeStrikeData : INetSerializable
{
    /// <summary>
    /// HandleStrike drops any Format outside 1 to 4.
    /// </summary>
    public const byte FullStrike = 1;
    public const byte PhysicsOnly = 2;
    public const byte Clear = 3;
    public const byte InstantBlast = 4;
    // Strikes from older versions of the mod leave FlagCallerRules off; then
    // pushing players follows the plain push flag.
    public const byte FlagPushPlayers = 8;
    /// <summary>
    /// Flag bits: 1 push, 2 kill, 4 hurt others, 8 push players, 16 caller rules.
    /// </summary>
    public const byte FlagCallerRules = 16;
    public byte Format = FullStrike;
    public Vector3 Target;
    public Vector3 Dir;
    public float Radius;
    public int Sound;
    public int Seed;
    public byte Flags;

    /// <summary>
    /// 1 format byte + 12 for Target + 12 for Dir + 4 for Radius + 4 for Sound + 4 for Seed + 1 for
    /// Flags = 38 bytes. It must match what Serialize writes.
    /// </summary>
    public int? GetSize() => 1 + 12 + 12 + 4 + 4 + 4 + 1;

    /// <summary>
    /// The field order is the wire layout, so sender and receiver must keep the same order.
    /// </summary>
    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Format);
        serializer.SerializeValue(ref Target);
        serializer.SerializeValue(ref Dir);
        serializer.SerializeValue(ref Radius);
        serializer.SerializeValue(ref Sound);
        serializer.SerializeValue(ref Seed);
        serializer.SerializeValue(ref Flags);
    }

    public static NukeStrikeData From(StrikeInfo s) => new()
    {
        Format = s.Instant ? InstantBlast : s.CrateVisuals ? PhysicsOnly : FullStrike,
        Target = s.Target,
        Dir = s.Dir,
        Radius = s.Radius,
        Sound = s.Sound,
        Seed = s.Seed,
        Flags = (byte)((s.Push ? 1 : 0) | (s.Kill ? 2 : 0) | (s.HurtOthers ? 4 : 0)
                     | (s.PushPlayers ? FlagPushPlayers : 0) | FlagCallerRules),
    };

    public bool CallerRules => (Flags & FlagCallerRules) != 0;

    /// <summary>
    /// Bit 4 (hurt others) is not carried into the StrikeInfo; HandleStrike reads it from Flags
    /// instead.
    /// </summary>
    public StrikeInfo ToInfo()
    {
        return new StrikeInfo
        {
            Target = Target,
            Dir = Dir,
            Radius = Radius,
            Sound = Sound,
            Seed = Seed,
            Push = (Flags & 1) != 0,
            Kill = (Flags & 2) != 0,
            PushPlayers = CallerRules ? (Flags & FlagPushPlayers) != 0 : (Flags & 1) != 0,
            CrateVisuals = Format == PhysicsOnly || Format == InstantBlast,
            Instant = Format == InstantBlast,
            Remote = true,
        };
    }
}

internal class BomberPoseData : INetSerializable
{
    public Vector3 Pos;
    public Quaternion Rot;
    public Vector3 Vel;

    public int? GetSize() => 12 + 16 + 12;

    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Pos);
        serializer.SerializeValue(ref Rot);
        serializer.SerializeValue(ref Vel);
    }
}

internal class BomberDoorsData : INetSerializable
{
    public Vector3 Pos;
    public bool Open;

    public int? GetSize() => 12 + 1;

    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Pos);
        serializer.SerializeValue(ref Open);
    }
}

internal class BomberDoorsMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        try
        {
            // Echoes of the local player's own door messages are ignored. Read errors are
            // swallowed, so a bad message changes nothing.
            if (received.Sender.HasValue && received.Sender.Value == PlayerIDManager.LocalSmallID) return;
            var d = received.ReadData<BomberDoorsData>();
            if (d != null) Bomber.OnRemoteDoors(d.Pos, d.Open);
        }
        catch { }
    }
}

internal class BomberPoseMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        try
        {
            if (received.Sender.HasValue && received.Sender.Value == PlayerIDManager.LocalSmallID) return;
            var d = received.ReadData<BomberPoseData>();
            if (d != null) Bomber.OnRemotePose(d.Pos, d.Rot, d.Vel);
        }
        catch { }
    }
}

internal class NukeStrikeMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        try { HandleStrike(received); }
        catch (Exception e) { MelonLogger.Warning("[NukeStrike] [net] ignored a strike message: " + e.Message); }
    }

    private static void HandleStrike(ReceivedMessage received)
    {
        var data = received.ReadData<NukeStrikeData>();
        // Malformed or unknown formats are dropped before the sender is looked up.
        if (data == null || data.Format < NukeStrikeData.FullStrike || data.Format > NukeStrikeData.InstantBlast)
            return;

        if (received.Sender.HasValue && received.Sender.Value == PlayerIDManager.LocalSmallID)
            return;

        // Who sent it, if the lobby still knows.
        string who = "another player";
        try
        {
            if (received.Sender.HasValue)
            {
                var pid = PlayerIDManager.GetPlayerID(received.Sender.Value);
                var name = pid?.Metadata?.Nickname?.GetValue();
                if (string.IsNullOrEmpty(name)) name = pid?.Metadata?.Username?.GetValue();
                if (!string.IsNullOrEmpty(name)) who = name;
            }
        }
        catch { }

        if (data.Format == NukeStrikeData.Clear)
        {
            MelonLogger.Msg($"[NukeStrike] [net] {who} cleared the nukes");
            // Clear is called with false when the clear comes from another player.
            NukeStrikeMod.Clear(false, who);
            return;
        }
        var info = data.ToInfo();
        // With caller rules, the sender applies damage itself under its own rules, so local hurt
        // is skipped. For strikes without them that carry the hurt-others bit, local hurt is
        // skipped only if this client's rules let the sender attack it. If that check throws,
        // local hurt stays on.
        if (data.CallerRules)
            info.SkipOwnHurt = true;
        else if ((data.Flags & 4) != 0 && received.Sender.HasValue)
        {
            try { info.SkipOwnHurt = FusionSync.SenderCanHurtMe(received.Sender.Value); }
            catch { }
        }

        MelonLogger.Msg($"[NukeStrike] [net] received strike from {who} " +
            $"(seed {data.Seed}{(data.Format == NukeStrikeData.PhysicsOnly ? ", visuals are Fusion crates" : "")}" +
            $"{(info.SkipOwnHurt ? ", its damage comes through Fusion" : "")}" +
            $", pushes players {(info.PushPlayers ? "on" : "off")})");
        NukeStrikeMod.SpawnRemote(info, who);
    }
}
