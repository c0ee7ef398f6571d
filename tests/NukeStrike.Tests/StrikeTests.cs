/*
 * Single-player strike tests at the default Medium yield. The menu strike flies a bomber in,
 * detonates where the player looks, and its shockwave kills, hurts and pushes by distance before
 * everything is removed. Instant blasts check the player's damage bands. Further tests cover the
 * controller button with its choices, cooldown and switch, the cap on strikes, and the simple
 * explosion used when a particle shader is missing.
 */
using System.Linq;
using Bonelab;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;
using Xunit;

namespace NukeStrike.Tests
{
    public class StrikeTests : Host
    {
        static float Health => ((Player_Health)Player.RigManager.health).curr_Health;

        [Fact]
        public void MenuStrikeDetonatesWhereYouLookAndItsWaveKillsHurtsAndPushes()
        {
            Game.At(new Vector3(0f, 1.6f, 0f), 0f, 10f);               // looking at the sky: the ground 80 m ahead
            var killed = Game.Npc(new Vector3(0f, 0f, 90f)).GetComponent<AIBrain>();   // radius 18: killed inside 28.8 m
            var hurt = Game.Npc(new Vector3(0f, 0f, 140f)).GetComponent<AIBrain>();    // hurt out to 63 m
            var spared = Game.Npc(new Vector3(0f, 0f, 180f)).GetComponent<AIBrain>();
            // A free box 30 m short of the target and a kinematic one 30 m past it: the free box
            // is pushed back along -z, and the pinned one keeps zero velocity.
            var prop = Game.Box(new Vector3(0f, 0.5f, 50f), Vector3.one, 20f).GetComponent<Rigidbody>();
            var pinned = Game.Box(new Vector3(0f, 0.5f, 110f), Vector3.one, 20f).GetComponent<Rigidbody>();
            pinned.isKinematic = true;

            Assert.True(Game.Menu("Call nuke (where you look)"));
            Assert.Contains("Bomber inbound! Target 80 m away. Impact in ~9 s", Notes);
            // Just before TimeToImpact the bomber is still up and nothing has exploded; 0.2 s
            // later the explosion stands on the ground at the target.
            Game.Wait(Strike.TimeToImpact - 0.1f);
            Assert.Null(GameObject.Find("NukeStrike_Explosion"));
            Assert.NotNull(GameObject.Find("NukeStrike_Bomber"));
            Game.Wait(0.2f);
            Assert.Equal(new Vector3(0f, 0f, 80f), GameObject.Find("NukeStrike_Explosion").transform.position);

            Game.Wait(5f);
            Assert.True(killed.isDead);
            // NPCs start at 1000 health.
            Assert.True(hurt.health < 1000f && !hurt.isDead);
            Assert.Equal(1000f, spared.health);
            Assert.True(prop.velocity.z < -1f);
            Assert.Equal(Vector3.zero, pinned.velocity);
            Assert.Equal(100f, Health);                                 // 80 m away: out of reach
            Assert.Contains(Log, l => l.Contains("shockwave done") && l.Contains("1 NPCs killed, 1 NPCs hurt"));

            // After 70 s more the strike has ended and every NukeStrike object is gone.
            Game.Wait(70f);
            Assert.Equal(0, NukeStrikeMod.ActiveStrikes);
            Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("NukeStrike"));
        }

        // An instant blast of radius 10 at 10 m x distance from the head.
        static void BlastAt(float radii)
        {
            // The blast centre is 10 × radii metres ahead along +z, so the argument counts blast
            // radii of 10 from the head.
            NukeStrikeMod.StartBomberBlast(Player.Head.position + Vector3.forward * (10f * radii), Vector3.forward, 10f, true);
            Game.Wait(2f);
        }

        [Theory]
        [InlineData(1f, 0f)]          // inside 1.6 r: killed
        [InlineData(2.5f, 47f)]       // hurt, less with distance
        [InlineData(4f, 100f)]        // beyond 3.5 r: untouched
        public void PlayerDamageFallsWithDistance(float radii, float left)
        {
            BlastAt(radii);
            // Health is compared to a whole number; at 2.5 radii the player is left with 47.
            Assert.Equal(left, Health, 0);
        }

        [Fact]
        public void CanHurtYouOffSparesThePlayer()
        {
            Game.Menu("Can hurt you off");
            BlastAt(1f);
            Assert.Equal(100f, Health);
        }

        [Theory]
        [InlineData("BothThumbsticks", "left thumb", "right thumb")]
        [InlineData("LeftThumbstick", "left thumb", null)]
        [InlineData("RightThumbstick", "right thumb", null)]
        [InlineData("LeftTopButton", "left b", null)]
        [InlineData("RightTopButton", "right b", null)]
        [InlineData("LeftBottomButton", "left a", null)]
        public void ControllerButtonCallsAStrikeAimedWithTheRightHand(string choice, string press, string alsoHeld)
        {
            // BothThumbsticks needs both thumbsticks held, while the other choices need only their
            // one input.
            Game.Menu("Button " + choice);
            Game.Point(90f, -30f);                                      // the right hand points at the ground to the east
            foreach (var b in new[] { press, alsoHeld }.Where(b => b != null))
                Game.Controller(b.StartsWith("left")).SetButton(b.Split(' ')[1], true);
            Game.Frame();
            Assert.Equal(1, NukeStrikeMod.ActiveStrikes);
            Assert.Contains(Notes, n => n.StartsWith("Bomber inbound! Target 3 m away"));
        }

        [Fact]
        public void ControllerButtonWaitsOutItsCooldownAndObeysTheSwitch()
        {
            Game.Menu("Button RightTopButton");
            var right = Game.Controller(false);
            // A click holds b for one frame and releases it the next.
            void Click() { right.SetButton("b", true); Game.Frame(); right.SetButton("b", false); Game.Frame(); }

            Click();
            Click();                                                    // inside the 1 s cooldown
            Assert.Equal(1, NukeStrikeMod.ActiveStrikes);
            // After a further second the cooldown has run out.
            Game.Wait(1f);
            Click();
            Assert.Equal(2, NukeStrikeMod.ActiveStrikes);
            Game.Wait(1f);
            // Switched off, the button starts nothing, even after the cooldown.
            Game.Menu("Controller button on off");
            Click();
            Assert.Equal(2, NukeStrikeMod.ActiveStrikes);
        }

        [Fact]
        public void NoMoreThanMaxSimultaneousStrikes()
        {
            // The fourth call is refused.
            for (int i = 0; i < 4; i++) Game.Menu("Call nuke (where you look)");
            Assert.Equal(3, NukeStrikeMod.ActiveStrikes);
            Assert.Equal("Too many strikes in progress!", Notes.Last());
        }

        [Fact]
        public void WithoutTheParticleShadersTheExplosionIsTheSimpleOne()
        {
            // Marking Sprites/Default missing before the level loads makes the explosion use its
            // fallback.
            Shader.Missing.Add("Sprites/Default");
            Game.LoadLevel();
            Game.Menu("Call nuke (where you look)");
            Game.Wait(Strike.TimeToImpact + 0.5f);
            var boom = GameObject.Find("NukeStrike_Explosion");
            Assert.Contains(Log, l => l.Contains("Sprites/Default unavailable; falling back to simple explosion"));
            Assert.Empty(boom.GetComponentsInChildren<ParticleSystem>());
            Assert.NotNull(boom.transform.Find("flash"));
            Assert.NotNull(boom.transform.Find("shockring"));
            // The fallback is built from 16 Fireball pieces, a flash, a shock ring and a light,
            // with no particle systems.
            Assert.Equal(16, boom.GetComponentsInChildren<Transform>().Count(t => t.name == "Fireball"));
            Assert.NotNull(boom.GetComponentInChildren<Light>());
        }
    }
}
