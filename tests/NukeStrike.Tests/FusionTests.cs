/*
 * Tests the mod with LabFusion loaded, in a lobby that already holds Alice as player 1. Messages
 * the mod sends are captured in Lobby.Sent. Send relays a NukeStrikeData the way the mod does and
 * returns the captured bytes. Tests pass those bytes to Lobby.Deliver with a sender id, where 0 is
 * this player and 1 is Alice. Lobby.Echo feeds what was sent back in, and in the first test it
 * arrives as Alice's. The constructor joins the lobby after the base class has started the game,
 * and Dispose leaves the lobby before the base class quits it.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Bonelab;
using BoneLib;
using HarmonyLib;
using LabFusion;
using LabFusion.Network;
using UnityEngine;
using Xunit;

namespace NukeStrike.Tests
{
    // LabFusion installed: a lobby with Alice (player 1) in it.
    public class FusionTests : Host
    {
        /// <summary>
        /// The base constructor starts the game with LabFusion and loads a level, so the lobby is
        /// joined only once both are up.
        /// </summary>
        public FusionTests() : base(fusion: true) { JoinWithAlice(); }

        // apart from the constructor, which is compiled before the loader installs LabFusion
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void JoinWithAlice()
        {
            // True joins as host; the last test rejoins with false to act as a client, whose log
            // then hands props and NPCs to the host.
            Lobby.Join(true);
            // Alice stands 500 m along +z, far from the blasts near the origin, so only Bob, Carol
            // and Dan are in reach where damage to other players is counted.
            Lobby.AddPlayer(1, "Alice", new Vector3(0f, 1.6f, 500f));
        }

        /// <summary>
        /// Leaves the lobby while the game is still running, before the base class quits it and
        /// deletes the working folder.
        /// </summary>
        public override void Dispose()
        {
            Leave();
            base.Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Leave() => Lobby.Leave();

        /// <summary>
        /// Relays the data reliably to other clients, as the mod would, and returns the bytes
        /// captured last, so a test can deliver exactly what went out.
        /// </summary>
        static byte[] Send(NukeStrikeData data)
        {
            MessageRelay.RelayModule<NukeStrikeMessage, NukeStrikeData>(data, CommonMessageRoutes.ReliableToOtherClients);
            return Lobby.Sent.Last().bytes;
        }

        [Fact]
        public void StrikeIsSentToTheLobbyAndComesBackAsAlices()
        {
            // This pose puts the target 80 m ahead, the same distance as the menu strike in
            // StrikeTests and the distance in Alice's note below.
            Game.At(new Vector3(0f, 1.6f, 0f), 0f, 10f);
            Game.Menu("Call nuke (where you look)");
            // Calling a strike sends exactly one message: a NukeStrikeMessage whose first byte is
            // the FullStrike format.
            var (handler, bytes) = Lobby.Sent.Single();
            Assert.Equal(typeof(NukeStrikeMessage), handler);
            Assert.Equal(NukeStrikeData.FullStrike, bytes[0]);

            // One message echoes back as Alice's strike, which starts a second strike next to this
            // player's own and names her in the note.
            Assert.Equal(1, Lobby.Echo());
            Assert.Equal("Alice called a nuke! 80 m away Impact in ~9 s", Notes.Last());
            Assert.Equal(2, NukeStrikeMod.ActiveStrikes);
        }

        [Fact]
        public void StrikeMessageRoundTripKeepsItsFlagsAndReadsOlderVersions()
        {
            // True and false flags are mixed, so a flag that came back wrong would show after the
            // round trip.
            var info = new StrikeInfo { Target = new Vector3(1f, 2f, 3f), Dir = Vector3.right, Radius = 35f, Sound = 4, Seed = 77, Push = true, Kill = false, HurtOthers = true, PushPlayers = false };
            byte[] bytes = Send(NukeStrikeData.From(info));
            // The relayed bytes are exactly GetSize long, so the size the message reports matches
            // what is written.
            Assert.Equal(NukeStrikeData.From(info).GetSize(), bytes.Length);
            // Delivered from Alice, the log shows seed 77, HurtOthers as damage through Fusion,
            // and PushPlayers false as pushes players off.
            Lobby.Deliver(typeof(NukeStrikeMessage), bytes, 1);
            Assert.True(Logged("received strike from Alice (seed 77, its damage comes through Fusion, pushes players off)"));

            // Flags 1 | 4 with no caller-rule bits reads as Push and PushPlayers on, Kill off, and
            // the strike marked Remote.
            var read = new NukeStrikeData { Flags = 1 | 4 }.ToInfo();       // an older version: no caller rules
            Assert.True(read.Push && read.PushPlayers && !read.Kill && read.Remote);
            // An instant strike is written in the InstantBlast format and keeps both Instant and
            // CrateVisuals through ToInfo.
            var instant = NukeStrikeData.From(new StrikeInfo { Instant = true, CrateVisuals = true });
            Assert.Equal(NukeStrikeData.InstantBlast, instant.Format);
            Assert.True(instant.ToInfo().Instant && instant.ToInfo().CrateVisuals);
        }

        [Fact]
        public void ReceivedStrikeIsClampedAndOwnMessagesAreIgnored()
        {
            // Radius 500 is out of range, and Dir is zero. The shockwave below reaches 900 m,
            // which is nine times a radius held at 100.
            byte[] bytes = Send(new NukeStrikeData { Target = new Vector3(0f, 0f, 50f), Dir = Vector3.zero, Radius = 500f, Flags = 16 | 1 });
            Lobby.Deliver(typeof(NukeStrikeMessage), bytes, 0);            // this player's own
            Assert.Equal(0, NukeStrikeMod.ActiveStrikes);
            // The same bytes sent from Alice start one strike.
            Lobby.Deliver(typeof(NukeStrikeMessage), bytes, 1);
            Assert.Equal(1, NukeStrikeMod.ActiveStrikes);
            // With a zero Dir the bomber flies along +z, so its start lies straight back from the
            // target along z.
            var start = GameObject.Find("NukeStrike_Bomber").transform.position;   // the bomber comes in along +z
            Assert.Equal(0f, start.x, 3);
            // The expected start is the target's z of 50 minus 75 times (FallTime + 4.5).
            Assert.Equal(50f - 75f * (Strike.FallTime + 4.5f), start.z, 2);
            // Waiting 25 s past impact lets the shockwave finish and write its summary.
            Game.Wait(Strike.TimeToImpact + 25f);
            Assert.Contains(Log, l => l.Contains("shockwave done") && l.Contains("radius 900 m"));   // 9 x 100 m
        }

        [Fact]
        public void BlastDamagesOtherPlayersByDistanceUnlessTheLobbyProtectsThem()
        {
            Game.Menu("Hurt other players on");
            // Bob at 10 m, Carol at 25 m and Dan at 40 m stand inside the kill reach, inside the
            // hurt band, and beyond both.
            var near = Lobby.AddPlayer(2, "Bob", new Vector3(0f, 1.6f, 10f)).RigRefs.Health;
            var mid = Lobby.AddPlayer(3, "Carol", new Vector3(0f, 1.6f, 25f)).RigRefs.Health;
            var far = Lobby.AddPlayer(4, "Dan", new Vector3(0f, 1.6f, 40f)).RigRefs.Health;
            NukeStrikeMod.StartBomberBlast(new Vector3(0f, 1.6f, 0f), Vector3.forward, 10f, true);   // kill 16 m, hurt 35 m
            Game.Wait(2f);
            // Bob drops to zero, Carol is only hurt and Dan is untouched, so two players count as
            // damaged.
            Assert.Equal(0f, near.curr_Health);
            Assert.InRange(mid.curr_Health, 1f, 99f);
            Assert.Equal(100f, far.curr_Health);
            Assert.True(Logged("[pvp] nuke: 2 other player(s) damaged through Fusion"));

            // With friendly fire off, the lobby shields both players who would have been damaged,
            // and the log counts them as protected.
            Lobby.FriendlyFire = false;
            NukeStrikeMod.StartBomberBlast(new Vector3(0f, 1.6f, 0f), Vector3.forward, 10f, true);
            Game.Wait(2f);
            Assert.True(Logged("[pvp] nuke: 0 other player(s) damaged through Fusion, 2 protected by the lobby"));
        }

        [Fact]
        public void SkyGuardNukeThisPlayerSpawnsThroughTheLobbyHurtsOthers()
        {
            Game.Menu("Hurt other players on");
            // Bob at z 60 is 10 m from the crate at z 50, well inside the 56 m kill reach, which
            // is 1.6 × the logged R of 35.
            var bob = Lobby.AddPlayer(2, "Bob", new Vector3(0f, 1.6f, 60f)).RigRefs.Health;
            Lobby.Spawn("SkyGuard_NukeLarge", new Vector3(0f, 0f, 50f));    // kill inside 56 m
            Game.Wait(1f);
            Assert.True(Logged("[pvp] SkyGuard nuke at (0.00, 0.00, 50.00) (R 35 m)"));
            Assert.Equal(0f, bob.curr_Health);
        }

        [Fact]
        public void UnsyncedBomberSendsItsPoseAndTheNearestOtherPlaneFollowsIt()
        {
            Lobby.Leave();                                                 // planes spawned before the lobby: Fusion doesn't sync them
            NukeStrikePallet.Install();
            Game.At(new Vector3(80f, 1.6f, 0f));
            // This bomber is spawned at x 80 while out of the lobby, and then the player moves
            // back to the origin.
            Game.Menu("Spawn Bomber");
            Game.At(new Vector3(0f, 1.6f, 0f));
            Lobby.Join(true);
            var flown = BomberTests.Board("Spawn Bomber", "NukeBomber");
            // The other plane is the one NukeBomber that is not the boarded one.
            var other = Object.FindObjectsOfType<GameObject>().Single(g => g.name == "NukeBomber" && g != flown).GetComponent<Rigidbody>();
            Game.Wait(0.5f);
            // At one pose every 0.05 s, 0.5 s sends about ten poses; the range allows for frame
            // timing.
            Assert.InRange(Lobby.Sent.Count(m => m.handler == typeof(BomberPoseMessage)), 8, 12);   // every 0.05 s

            // The poses, fed back as another player's, make the other plane follow the flown one:
            // it turns kinematic and stays within 1 m of it.
            Lobby.Echo();
            Game.Wait(0.5f);
            Assert.True(other.isKinematic);
            Assert.InRange(Vector3.Distance(other.position, flown.transform.position), 0f, 1f);
            Game.Wait(2f);
            Assert.False(other.isKinematic);                              // no poses for 2 s: back to physics
        }

        [Fact]
        public void ABombTheLobbyDoesNotSpawnInTimeIsRetriedLocallyAsTheSameCrate()
        {
            NukeStrikePallet.Install();
            BomberTests.Board("Spawn Bomber", "NukeBomber");
            BomberTests.TakeOff();
            var harmony = new Harmony("NukeStrike.Tests.LostSpawn");
            // A Harmony prefix that returns false skips Net.FusionSpawnOne, so the request goes
            // nowhere and no crate comes.
            harmony.Patch(AccessTools.Method(typeof(Net), "FusionSpawnOne"), new HarmonyMethod(typeof(FusionTests), nameof(Lost)));
            try
            {
                BomberTests.Trigger();
                // Right after the release there is no bomb yet, because the spawn is waiting on
                // the lobby.
                Assert.Null(BomberTests.Bomb);
                // 2.6 s is just past the 2.5 s the mod waits for the lobby's crate.
                Game.Wait(2.6f);
                Assert.True(Logged("bomb crate didn't arrive through Fusion in 2.5 s: spawning it locally"));
                Assert.Equal("NukeStrikeBomb45", BomberTests.Bomb?.name);     // the speed crate chosen at the release
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        static bool Lost() => false;                                     // the lobby takes the request, the crate never comes

        [Fact]
        public void ReceivedClearClearsQuietly()
        {
            // A strike is active before the clear arrives.
            Game.Menu("Call nuke (where you look)");
            int notes = Notes.Count();
            // A Clear-format message from Alice.
            Lobby.Deliver(typeof(NukeStrikeMessage), Send(new NukeStrikeData { Format = NukeStrikeData.Clear }), 1);
            Assert.Equal(0, NukeStrikeMod.ActiveStrikes);
            Assert.True(Logged("[net] Alice cleared the nukes"));
            // No note is added, because a received clear only logs.
            Assert.Equal(notes, Notes.Count());
        }

        [Fact]
        public void OthersPropsArePushedOnceOwnedAndClientsLeaveMapNukePropsToTheHost()
        {
            var owned = Game.Box(new Vector3(0f, 0.5f, 20f), Vector3.one, 20f);
            // The box 20 m ahead is networked under player 1, so the mod must take ownership
            // before it can push it.
            Lobby.Network(owned, 1);
            NukeStrikeMod.StartBomberBlast(Vector3.zero, Vector3.forward, 10f, true);
            Game.Wait(4f);
            Assert.True(owned.GetComponent<Rigidbody>().velocity.z > 1f);
            Assert.True(Logged("1 needed Fusion ownership"));

            // Rejoins as a client.
            Lobby.Join(false);
            var prop = Game.Box(new Vector3(0f, 0.5f, 120f), Vector3.one, 20f).GetComponent<Rigidbody>();
            // A small map nuke 10 m short of the box, with R=8. The log names the host for props
            // and NPCs, and the box stays still.
            Game.Spawn("NukeStrikeDetonationSmall", new Vector3(0f, 0f, 110f));
            Game.Wait(Strike.TimeToImpact + 3f);
            Assert.True(Logged("(R=8 m, props/NPCs: host)"));
            Assert.Equal(Vector3.zero, prop.velocity);
        }
    }
}
