/*
 * Starts the game without a level and checks what the mod sets up at load: its menu page with
 * these elements in this order, the default preferences, and the log line for LabFusion being
 * absent.
 */
using System.Linq;
using BoneLib.BoneMenu;
using Xunit;

namespace NukeStrike.Tests
{
    public class LoadTests : Host
    {
        public LoadTests() : base(level: false) { }

        [Fact]
        public void LoaderFindsTheModAndRunsBothInits()
        {
            var page = Page.Root.Pages.Single(p => p.Name == "Nuke Strike");
            Assert.Equal(new[]
            {
                "Call nuke (where you look)", "Controller button on", "Button", "Yield", "Can hurt you", "Hurt other players",
                "Kills NPCs", "Shockwave pushes ME", "Shockwave pushes OTHER players", "Shockwave pushes objects/NPCs",
                "Explosion sound", "Preview sound", "Volume", "Clear smoke / cancel", "Spawn Bomber", "Spawn Spirit Bomber",
                "Get out of bomber", "Flight smoothing", "Airburst height (m)"
            }, page.Elements.Select(e => e.ElementName));
            // Yield 1 is Medium, the 18 m radius StrikeTests sees by default, and 3 is the cap
            // that NoMoreThanMaxSimultaneousStrikes reaches.
            Assert.Equal(1, NukeStrikeMod.PrefYield.Value);
            Assert.Equal(3, NukeStrikeMod.PrefMaxStrikes.Value);
            Assert.Contains("[NukeStrike] LabFusion not installed: singleplayer only.", Log);
        }
    }
}
