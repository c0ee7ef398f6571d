// Stand-in for the NukeStrike pallet from mod.io, whose art is not available: each crate is a blank object
// with just the parts the mod looks up, placed where the mod's numbers expect them. Installed only when the
// host asks for it.
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Bonelab
{
    public static class NukeStrikePallet
    {
        public const string Prefix = "zenratro.NukeStrike.Spawnable.";

        private static readonly string[] Bombs = { "NukeStrikeFallingBomb", "NukeStrikeBomb25", "NukeStrikeBomb35", "NukeStrikeBomb45" };
        private static readonly string[] Blanks =
        {
            "NukeStrikeBlastLarge", "NukeStrikeBlastHuge",
            "NukeStrikeEvent", "NukeStrikeBoomSmall", "NukeStrikeBoomMedium", "NukeStrikeBoomLarge", "NukeStrikeBoomHuge"
        };

        public static void Install()
        {
            var crates = AssetWarehouse.Instance.Crates;
            crates[Prefix + "NukeBomber"] = () => Plane("NukeBomber", false);
            crates[Prefix + "SpiritBomber"] = () => Plane("SpiritBomber", true);
            foreach (string b in Bombs) crates[Prefix + b] = () => Bomb(b);
            foreach (string b in Blanks) crates[Prefix + b] = () => new GameObject(b);
        }

        // 52 m wide, nose along +z; parked without gravity (nothing here would hold it up on the ground)
        private static GameObject Plane(string name, bool spirit)
        {
            var go = new GameObject(name);
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 20000f;
            rb.useGravity = false;
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 3f, 0f);
            box.size = new Vector3(52f, 5f, 36f);
            var t = go.transform;
            Game.Child(t, "Cockpit", new Vector3(0f, 4f, 14f));
            Game.Child(Game.Child(t, "BoardingLadder", new Vector3(-2f, 1.5f, 12f)), "BoardHandle", Vector3.zero);
            Game.Child(t, "BombBay", new Vector3(0f, 1.5f, 0f));
            Game.Child(t, "BombRelease", new Vector3(0f, -0.5f, 0f));
            var model = Game.Child(t, "Model", Vector3.zero);
            for (int i = 1; i <= 4; i++) Game.Child(model, "PropHub" + i, new Vector3(-18f + 12f * (i - 1), 3f, 8f));
            if (spirit)
            {
                Game.Child(t, "BayDoorL", new Vector3(-1f, 0.8f, 0f));
                Game.Child(t, "BayDoorR", new Vector3(1f, 0.8f, 0f));
                Game.Child(Game.Child(t, "NukeButton", new Vector3(0.6f, 3.4f, 14.3f)), "Cap", Vector3.zero);
            }
            return go;
        }

        private static GameObject Bomb(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<Rigidbody>().mass = 500f;
            var cap = go.AddComponent<CapsuleCollider>();
            cap.radius = 0.45f;
            cap.height = 3f;
            return go;
        }
    }
}
