/*
 * Map nuke tests. Detonation crates start a strike at their own spot, with the radius of their
 * size suffix and no bomber or beacon; inactive ones are skipped, and at most eight run at once.
 * Timeline markers start a strike each time they come on, including markers inside a spawned crate
 * once their track activates. A clear drops an activation that has not started yet.
 */
using System.Linq;
using Bonelab;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using Xunit;

namespace NukeStrike.Tests
{
    public class MapNukeTests : Host
    {
        [Fact]
        public void SpawnedDetonationStartsAStrikeOfItsSizeAtItsSpot()
        {
            // Large is R=35, so the kill reach is 56 m and the player 30 m away dies.
            Game.Spawn("NukeStrikeDetonationLarge", new Vector3(0f, 0f, 30f));
            Game.Frame();
            Assert.Equal(1, NukeStrikeMod.ActiveStrikes);
            // The note says incoming rather than Bomber inbound, because no plane flies.
            Assert.Equal("Nuke incoming! 30 m away Impact in ~9 s", Notes.Last());
            Assert.True(Logged("Map nuke at (0.00, 0.00, 30.00) (R=35 m, props/NPCs: here)"));
            Assert.Null(GameObject.Find("NukeStrike_Bomber"));            // the map draws it: no plane, no beacon
            Assert.Null(GameObject.Find("NukeStrike_Beacon"));

            Game.Wait(Strike.TimeToImpact + 1f);
            Assert.Equal(new Vector3(0f, 0f, 30f), GameObject.Find("NukeStrike_Explosion").transform.position);
            Assert.Equal(0f, ((Player_Health)Player.RigManager.health).curr_Health);   // 30 m: inside 1.6 x 35 m
        }

        [Fact]
        public void InactiveDetonationIsSkipped()
        {
            // Switched off before the next frame, so it is never picked up.
            Game.Spawn("NukeStrikeDetonationHuge", new Vector3(0f, 0f, 30f)).SetActive(false);
            Game.Frame();
            Assert.Equal(0, NukeStrikeMod.ActiveStrikes);
        }

        [Fact]
        public void NoMoreThanEightStrikesAtOnce()
        {
            // Nine map nukes in one frame, but the cap for map nukes is eight, not the three that
            // limits menu calls.
            for (int i = 0; i < 9; i++) Game.Spawn("NukeStrikeDetonation", new Vector3(i * 10f, 0f, 50f));
            Game.Frame();
            Assert.Equal(8, NukeStrikeMod.ActiveStrikes);
            Assert.True(Logged("Too many strikes at once; skipped a map nuke"));
        }
    }

    public class TimelineTests : Host
    {
        [Fact]
        public void MarkerSwitchedOnStartsAStrikeOncePerActivation()
        {
            // The marker is placed in the level switched off.
            var marker = Game.LevelObject("NukeStrikeTimelineHuge", new Vector3(0f, 0f, 60f), false);
            Assert.True(Game.Activate("NukeStrikeTimelineHuge"));
            Game.Wait(0.5f);
            Assert.Equal(1, NukeStrikeMod.ActiveStrikes);
            // Huge gives R=70.
            Assert.True(Logged("Map nuke at (0.00, 0.00, 60.00) (R=70 m"));
            marker.SetActive(true);                                        // still on: no new activation
            Game.Wait(0.5f);
            Assert.Equal(1, NukeStrikeMod.ActiveStrikes);
            // Off for a frame and then on again counts as a new activation.
            marker.SetActive(false);
            Game.Frame();
            marker.SetActive(true);
            Game.Wait(0.5f);
            Assert.Equal(2, NukeStrikeMod.ActiveStrikes);
        }

        [Fact]
        public void MarkerInsideASpawnedCrateIsFoundWhenItsTrackComesOn()
        {
            // The crate builds a root with an inactive Track child, which holds a Small marker 5 m
            // along z.
            AssetWarehouse.Instance.Crates["Level.Cutscene"] = () =>
            {
                var root = new GameObject("Cutscene");
                var track = new GameObject("Track");
                track.transform.SetParent(root.transform, false);
                track.SetActive(false);
                var marker = new GameObject("NukeStrikeTimelineSmall");
                marker.transform.SetParent(track.transform, false);
                marker.transform.localPosition = new Vector3(0f, 0f, 5f);
                return root;
            };
            // Spawned at z 20, the marker sits at z 25, the position in the log.
            var crate = Game.Spawn("Level.Cutscene", new Vector3(0f, 0f, 20f));
            Game.Frame();
            // While its track is off, the marker starts nothing.
            Assert.Equal(0, NukeStrikeMod.ActiveStrikes);
            crate.transform.Find("Track").gameObject.SetActive(true);      // the Timeline's activation clip
            Game.Wait(0.5f);
            Assert.Equal(1, NukeStrikeMod.ActiveStrikes);
            Assert.True(Logged("Map nuke at (0.00, 0.00, 25.00) (R=8 m"));
        }

        [Fact]
        public void ClearDropsAnActivationNotYetStarted()
        {
            Game.LevelObject("NukeStrikeTimeline", new Vector3(0f, 0f, 60f), false).SetActive(true);
            Game.Frame();                                                  // seen coming on after the Timeline ran
            // Clearing before the strike starts drops the pending activation.
            Game.Menu("Clear smoke / cancel");
            Game.Wait(0.5f);
            Assert.Equal(0, NukeStrikeMod.ActiveStrikes);
        }
    }
}
