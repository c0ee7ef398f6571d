using System.Linq;
using Bonelab;
using BoneLib;
using UnityEngine;
using Xunit;

namespace NukeStrike.Tests
{
    public class BomberTests : Host
    {
        public BomberTests() : base(pallet: true) { }

        /// <summary>
        /// A frame runs after the menu click before the plane is looked up by name. The left hand
        /// is placed 0.3 m to the right of BoardHandle, and the grip is held for exactly one frame
        /// before release. The last frame lets the boarding finish, so callers can check the rig's
        /// parent at once.
        /// </summary>
        internal static GameObject Board(string menu, string plane)
        {
            Game.Menu(menu);
            Game.Frame();
            var go = GameObject.Find(plane);
            Game.PutHand(true, go.transform.Find("BoardingLadder/BoardHandle").position + Vector3.right * 0.3f);
            Game.Controller(true).SetGripForce(0.8f);
            Game.Frame();
            Game.Controller(true).SetGripForce(0f);
            Game.Frame();
            return go;
        }

        /// <summary>
        /// Game.Wait rounds seconds to frames of 1/60 s, so 3 s holds the axis for 180 frames; the
        /// stick is then centred so later frames get no input from it.
        /// </summary>
        static void Stick(bool left, float x, float y, float seconds)
        {
            Game.Controller(left).SetThumbStickAxis(new Vector2(x, y));
            Game.Wait(seconds);
            Game.Controller(left).SetThumbStickAxis(Vector2.zero);
        }

        /// <summary>
        /// Twelve seconds in all (720 frames): 3 s of throttle on the left stick, 4 s to gather
        /// speed, 3 s of pull back on the right stick, then 2 s more to climb. The first test
        /// expects this to put the plane above 20 m.
        /// </summary>
        internal static void TakeOff()
        {
            Stick(true, 0f, 1f, 3f);                                      // full throttle
            Game.Wait(4f);
            Stick(false, 0f, -1f, 3f);                                    // pull back
            Game.Wait(2f);
        }

        /// <summary>
        /// Controller(false) is the right hand; the trigger is at full for exactly one frame, so a
        /// single drop is asked for.
        /// </summary>
        internal static void Trigger()
        {
            Game.Controller(false).SetTrigger(1f);
            Game.Frame();
            Game.Controller(false).SetTrigger(0f);
        }

        /// <summary>
        /// Matches the NukeStrikeBomb25/35/45 crates but not NukeStrikeFallingBomb, whose name
        /// starts differently; null while none is in the scene.
        /// </summary>
        internal static GameObject Bomb => Object.FindObjectsOfType<GameObject>().FirstOrDefault(g => g.name.StartsWith("NukeStrikeBomb"));

        [Fact]
        public void SpawnBoardTakeOffDropAndTheBombGoesOffOnTheGround()
        {
            var plane = Board("Spawn Bomber", "NukeBomber");
            Assert.True(Logged("[Bomber] Nuke Bomber spawned at (0.00, 0.20, 35.00); seat ready"));
            Assert.True(Player.RigManager.transform.IsChildOf(plane.transform));
            Assert.Contains(Notes, n => n.StartsWith("Left stick: throttle / rudder."));
            Game.Controller(true).SetButton("thumb", true);                // the strike button is off while flying
            Game.Controller(false).SetButton("thumb", true);
            Game.Frame();
            Assert.Equal(0, NukeStrikeMod.ActiveStrikes);

            TakeOff();
            Assert.True(Logged("[Bomber] takeoff at"));
            Assert.True(plane.transform.position.y > 20f);
            Trigger();
            var bomb = Bomb;
            Assert.Equal("NukeStrikeBomb45", bomb.name);                   // the speed crate nearest 45 m/s
            Assert.InRange(Vector3.Distance(plane.transform.Find("BombRelease").position, bomb.transform.position), 0f, 2f);

            // 8 s is 480 frames for the bomb to fall and go off.
            Game.Wait(8f);
            Assert.True(bomb == null);
            Assert.True(Logged("bomb hit (contact)") || Logged("bomb hit (ground check)"));
            var blast = GameObject.Find("NukeStrikeBlastLarge");
            // The ground's top is at y=0, so a contact or ground-check hit puts the blast there;
            // the comparison is to one decimal.
            Assert.Equal(0f, blast.transform.position.y, 1);
            Assert.Equal(1, NukeStrikeMod.ActiveStrikes);                  // the mod's own blast
        }

        [Fact]
        public void SpiritBomberOpensItsBayBeforeTheReleaseAndTheNukeButtonDropsToo()
        {
            var plane = Board("Spawn Spirit Bomber", "SpiritBomber");
            TakeOff();
            Trigger();
            Assert.True(Logged("trigger: bay doors opening"));
            Assert.Null(Bomb);
            // 0.7 s is 42 frames; the bomb is expected only once the bay doors have had that long
            // to open.
            Game.Wait(0.7f);
            Assert.NotNull(Bomb);
            Assert.True(plane.transform.Find("BayDoorL").localRotation.eulerAngles.z > 200f);
            Game.Wait(1.4f);
            Assert.True(Logged("bay doors closing"));

            Game.Wait(2f);
            // The left hand goes 5 cm above the button along the plane's up, which counts as
            // pressing it.
            Game.PutHand(false, plane.transform.Find("NukeButton").position + plane.transform.up * 0.05f);
            Game.Wait(0.1f);
            Assert.True(Logged("NUKE button: bay doors opening"));
        }

        [Fact]
        public void NoDropOnTheGround()
        {
            Board("Spawn Bomber", "NukeBomber");
            Trigger();
            Assert.Equal("Take off first!", Notes.Last());
            Assert.Null(Bomb);
        }

        [Fact]
        public void AirburstHeightSetsOffTheBombAboveTheGround()
        {
            Game.Menu("Airburst height (m) 50");
            Board("Spawn Bomber", "NukeBomber");
            TakeOff();
            Trigger();
            Game.Wait(8f);
            Assert.True(Logged("bomb hit (airburst 50 m)"));
            Assert.InRange(GameObject.Find("NukeStrikeBlastLarge").transform.position.y, 45f, 51f);
        }

        [Fact]
        public void FlightSmoothingIsAppliedToThePlaneOfTheNextLevelToo()
        {
            Game.Menu("Flight smoothing Kinematic");
            Board("Spawn Bomber", "NukeBomber");
            Game.LoadLevel();                                              // left while flying
            var plane = Board("Spawn Bomber", "NukeBomber");
            Assert.True(plane.GetComponent<Rigidbody>().isKinematic);
        }

        [Fact]
        public void AKinematicPlaneDropsThePlainBombWithItsOwnSpeed()
        {
            // With the 25/35/45 speed crates gone, the drop has to fall back to
            // NukeStrikeFallingBomb, and its horizontal speed of 20 to 60 m/s shows it carries the
            // plane's own speed.
            foreach (int s in new[] { 25, 35, 45 })
                Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance.Crates.Remove(Bomber.DropBombPrefix + s);
            Game.Menu("Flight smoothing Kinematic");
            Board("Spawn Bomber", "NukeBomber");
            TakeOff();
            Trigger();
            var bomb = GameObject.Find("NukeStrikeFallingBomb");
            Assert.InRange(Vector3.ProjectOnPlane(bomb.GetComponent<Rigidbody>().velocity, Vector3.up).magnitude, 20f, 60f);
        }

        [Fact]
        public void ClearingTheNukesLeavesThePlaneFlyable()
        {
            var plane = Board("Spawn Bomber", "NukeBomber");
            Game.Menu("Clear smoke / cancel");                            // from the menu or from the lobby
            Game.Controller(false).SetButton("b", true);
            // 1.1 s is 66 frames of B held, which is long enough to get out.
            Game.Wait(1.1f);
            Game.Controller(false).SetButton("b", false);
            Assert.Null(Player.RigManager.transform.parent);
            Board("Spawn Bomber", "NukeBomber");                           // the first plane, nearer, is boarded again
            Assert.True(Player.RigManager.transform.IsChildOf(plane.transform));
        }

        [Fact]
        public void HoldingBGetsYouOutBesideThePlane()
        {
            var plane = Board("Spawn Bomber", "NukeBomber");
            Game.Controller(false).SetButton("b", true);
            Game.Wait(1.1f);
            var rig = Player.RigManager.transform;
            Assert.Null(rig.parent);
            Assert.Equal(0.1f, rig.position.y, 2);
            Assert.InRange(Vector3.Distance(rig.position, plane.transform.position), 5f, 12f);
            var rb = plane.GetComponent<Rigidbody>();
            // Once left, the plane is back under gravity and is no longer kinematic.
            Assert.True(rb.useGravity && !rb.isKinematic);
            Game.Menu("Get out of bomber");
            Assert.Equal("You're not in a bomber", Notes.Last());
        }
    }

    public class NoPalletTests : Host
    {
        [Fact]
        public void SpawnBomberNeedsThePallet()
        {
            Game.Menu("Spawn Bomber");
            Game.Frame();
            Assert.Equal("Needs the NukeStrike pallet 1.3.5 or newer from mod.io", Notes.Last());
            Assert.Null(GameObject.Find("NukeBomber"));
        }
    }
}
