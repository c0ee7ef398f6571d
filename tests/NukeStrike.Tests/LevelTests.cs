/*
 * Level lifecycle tests: clearing with the pallet installed, debug logging switched on through the
 * preferences file, and unloading a level and loading it again.
 */
using System.IO;
using System.Linq;
using Bonelab;
using UnityEngine;
using Xunit;

namespace NukeStrike.Tests
{
    public class ClearTests : Host
    {
        public ClearTests() : base(pallet: true) { }

        [Fact]
        public void ClearWithNothingSaysSo()
        {
            Game.Menu("Clear smoke / cancel");
            Assert.Equal("Nothing to clear", Notes.Last());
        }

        [Fact]
        public void ClearCancelsStrikesAndRemovesThePalletsCrates()
        {
            Game.Menu("Call nuke (where you look)");                   // with the pallet: the strike's crates draw it
            Game.Spawn("NukeStrikeFallingBomb", new Vector3(5f, 0f, 5f));
            Game.Menu("Spawn Bomber");
            // A frame lets the spawned crates appear before the clear.
            Game.Frame();
            Game.Menu("Clear smoke / cancel");
            Game.Frame();
            Assert.Equal(0, NukeStrikeMod.ActiveStrikes);
            // One strike is cancelled and three crate objects are removed, while the NukeBomber
            // survives the clear.
            Assert.Contains("[NukeStrike] [NukeStrike] Clear: cancelled 1 strike(s), removed 3 crate object(s)", Log);
            Assert.Equal("Nukes cleared", Notes.Last());
            Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("NukeStrike"));
            Assert.NotNull(GameObject.Find("NukeBomber"));
        }
    }

    public class LevelTests : Host
    {
        /// <summary>
        /// Counts only debug lines that report how many strikes are active.
        /// </summary>
        static int DebugLines => Log.Count(l => l.Contains("[debug]") && l.Contains("strike(s) active"));

        [Fact]
        public void DebugLoggingReportsCountsOnlyWhenOn()
        {
            Game.Menu("Call nuke (where you look)");
            // Debug logging is off by default.
            Assert.Equal(0, DebugLines);

            Game.Quit();
            // The preferences file lives in the working folder's UserData, so a file written
            // between a quit and a start is read at the next start.
            File.WriteAllText(Path.Combine(Dir, "UserData", "MelonPreferences.cfg"), "[NukeStrike]\nDebugLogging = true\n");
            Game.Start();
            Game.LoadLevel();
            Game.Menu("Call nuke (where you look)");
            Assert.Contains(Log, l => l.StartsWith("[NukeStrike] [debug] level loaded: 0 strike(s) active; objects "));
            Assert.Contains(Log, l => l.StartsWith("[NukeStrike] [debug] strike called: 1 strike(s) active;"));
        }

        [Fact]
        public void UnloadCancelsEverythingAndTheNextLevelBuildsItsCloudAgain()
        {
            Game.Menu("Call nuke (where you look)");
            Game.Wait(Strike.TimeToImpact + 0.5f);
            // A map nuke spawned after the first impact is still pending when the level unloads.
            Game.Spawn("NukeStrikeDetonationLarge", new Vector3(0f, 0f, 30f));
            Game.UnloadLevel();
            Assert.Equal(0, NukeStrikeMod.ActiveStrikes);

            Game.LoadLevel();
            Game.Frame();
            Assert.Equal(0, NukeStrikeMod.ActiveStrikes);               // the map nuke was forgotten
            Game.Menu("Call nuke (where you look)");
            Game.Wait(Strike.TimeToImpact + 0.5f);
            // Particles in the new explosion show that the cloud was built again for this level.
            Assert.True(GameObject.Find("NukeStrike_Explosion").GetComponentsInChildren<ParticleSystem>().Sum(p => p.particleCount) > 0);
        }
    }
}
