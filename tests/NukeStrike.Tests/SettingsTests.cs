/*
 * Settings tests. Each menu change is saved to MelonPreferences.cfg and read back after a restart,
 * and the Yield choice sets the blast radius. The preview plays the chosen style at the head. The
 * synthesized booms keep their lengths, peak and level, and the engine hum matches its level
 * across the loop seam.
 */
using System;
using System.IO;
using System.Linq;
using Bonelab;
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

namespace NukeStrike.Tests
{
    public class SettingsTests : Host
    {
        /// <summary>
        /// Finds an element by name anywhere under the root page; Single throws if none or more
        /// than one match.
        /// </summary>
        static Element Menu(string name) => Page.Root.AllElements().Single(e => e.ElementName == name);

        [Fact]
        public void MenuSettingsAreSavedAndReadBackAtTheNextStart()
        {
            // Each line is an element name followed by the value to set, and a failed line is
            // named in the assert message.
            foreach (var line in new[]
            {
                "Controller button on off", "Button LeftThumbstick", "Yield Huge", "Can hurt you off", "Hurt other players on",
                "Kills NPCs off", "Shockwave pushes ME off", "Shockwave pushes OTHER players off", "Shockwave pushes objects/NPCs off",
                "Explosion sound Distant Thunder", "Volume 0.3", "Flight smoothing Kinematic", "Airburst height (m) 150"
            })
                Assert.True(Game.Menu(line), line);
            // Huge is written as Yield = 3.
            Assert.Contains("Yield = 3", File.ReadAllLines(Path.Combine(Dir, "UserData", "MelonPreferences.cfg")));

            Game.Quit();
            // A restart without a level shows the values come from the file, not from memory.
            Game.Start();
            Assert.False(NukeStrikeMod.PrefEnabled.Value);
            Assert.Equal((int)TriggerButton.LeftThumbstick, NukeStrikeMod.PrefButton.Value);
            // Huge reads back as a 70 m radius.
            Assert.Equal(70f, NukeStrikeMod.BlastRadius());
            Assert.False(NukeStrikeMod.PrefHurtPlayer.Value);
            Assert.True(NukeStrikeMod.PrefHurtOthers.Value);
            Assert.False(NukeStrikeMod.PrefKillNpcs.Value || NukeStrikeMod.PrefPushMe.Value || NukeStrikeMod.PrefPushOthers.Value || NukeStrikeMod.PrefPushObjects.Value);
            Assert.Equal((int)SoundStyle.DistantThunder, NukeStrikeMod.PrefSound.Value);
            Assert.Equal(0.3f, NukeStrikeMod.PrefVolume.Value);
            Assert.Equal(FlightSmoothing.Kinematic, NukeStrikeMod.Smoothing);
            Assert.Equal(150f, NukeStrikeMod.AirburstHeight);
            Assert.Equal(Yield.Huge, ((EnumElement)Menu("Yield")).Value);     // the menu shows what was read back
            Assert.False(((BoolElement)Menu("Can hurt you")).Value);
        }

        [Theory]
        [InlineData("Small", 8f)]
        [InlineData("Medium", 18f)]
        [InlineData("Large", 35f)]
        [InlineData("Huge", 70f)]
        public void YieldSetsTheBlastRadius(string yield, float radius)
        {
            Game.Menu("Yield " + yield);
            Assert.Equal(radius, NukeStrikeMod.BlastRadius());
        }

        [Fact]
        public void PreviewPlaysTheChosenStyleAtTheHeadAtTheVolume()
        {
            Game.At(new Vector3(3f, 1.6f, 4f));
            Game.Menu("Explosion sound Sharp Blast");
            Game.Menu("Volume 0.5");
            Game.Menu("Preview sound");
            // Sharp Blast plays nuke_boom_3, an 8 s clip, and with the menu volume at 0.5 the
            // source volume is 0.4.
            var sound = GameObject.Find("NukeStrike_Sound_nuke_boom_3").GetComponent<AudioSource>();
            Assert.Equal(new Vector3(3f, 1.6f, 4f), sound.transform.position);
            Assert.Equal(8f, sound.clip.length);
            Assert.Equal(0.4f, sound.volume, 4);
            Assert.True(sound.isPlaying);
        }

        [Fact]
        public void EachSoundStyleIsItsOwnNormalisedClipWithoutSilence()
        {
            // Expected length in seconds of each style, in StyleNames order.
            float[] seconds = { 12f, 12f, 14f, 8f, 15f, 16f };
            for (int s = 0; s < SynthCore.StyleNames.Length; s++)
            {
                // Each style must be exactly its length in samples at Rate and peak at 0.95. Its
                // mean square must stay above 1e-4 in every full half-second window.
                float[] d = SynthCore.Boom(s);
                Assert.Equal((int)(seconds[s] * SynthCore.Rate), d.Length);
                Assert.Equal(0.95f, d.Max(Math.Abs), 3);
                // Windows step by half a second and stop before a partial window at the end.
                for (int i = 0; i + SynthCore.Rate / 2 <= d.Length; i += SynthCore.Rate / 2)
                    Assert.True(d.Skip(i).Take(SynthCore.Rate / 2).Average(x => x * x) > 1e-4, $"style {s}: silent at {i / (float)SynthCore.Rate} s");
            }
            // The first 5000 samples of styles 0 and 1 differ, so the two are not the same clip.
            Assert.NotEqual(SynthCore.Boom(0).Take(5000), SynthCore.Boom(1).Take(5000));
        }

        [Fact]
        public void EngineHumKeepsItsLevelUpToTheLoopSeam()
        {
            float[] d = SynthCore.Engine();                               // looped under the strike's bomber
            int seam = SynthCore.Rate / 20;                               // its hum repeats every second: the end is as loud as a second before
            // Compares the mean square of the window that ends one second before the end with the
            // last window, each a twentieth of a second long.
            double before = d.Skip(d.Length - SynthCore.Rate - seam).Take(seam).Average(x => x * x), end = d.Skip(d.Length - seam).Average(x => x * x);
            Assert.InRange(end / before, 0.8, 1.25);
        }
    }
}
