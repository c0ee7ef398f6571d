using BoneLib;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace NukeStrike
{
    // The NukeStrike pallet's crates: the strike's own visuals (the event crate with beacon, flyover and bomb,
    // and the detonation crate for its yield), and clearing what the pallet left in the level.
    internal static class Crates
    {
        private const string Prefix = "zenratro.NukeStrike.Spawnable.";
        private const string EventBarcode = Prefix + "NukeStrikeEvent";
        private const string BoomPrefix = Prefix + "NukeStrikeBoom";       // + Small/Medium/Large/Huge

        // every crate of ours that a strike, a bomber drop or a blast leaves in the level (barcodes or their starts)
        private static readonly string[] Leftovers =
        {
            EventBarcode, BoomPrefix, Bomber.BombBarcode, Bomber.DropBombPrefix, Bomber.BlastLarge, Bomber.BlastHuge
        };

        public static bool Has(string barcode)
        {
            try { return AssetWarehouse.Instance != null && AssetWarehouse.Instance.HasCrate(new Barcode(barcode)); }
            catch { return false; }
        }

        private static string BoomFor(float radius)
        {
            if (radius <= 8f) return BoomPrefix + "Small";
            if (radius <= 18f) return BoomPrefix + "Medium";
            if (radius <= 35f) return BoomPrefix + "Large";
            return BoomPrefix + "Huge";
        }

        // the pallet's crates for this strike are there
        public static bool Installed(StrikeInfo info) => Has(EventBarcode) && Has(BoomFor(info.Radius));

        // The strike's crates at the target: through Fusion in a lobby, locally otherwise.
        public static bool Spawn(StrikeInfo info)
        {
            Quaternion rot = Quaternion.LookRotation(info.Dir, Vector3.up);
            string boom = BoomFor(info.Radius);
            if (Net.SpawnCrates(EventBarcode, boom, info.Target, rot)) return true;
            try
            {
                HelperMethods.SpawnCrate(EventBarcode, info.Target, rot, Vector3.one, true, null, null);
                HelperMethods.SpawnCrate(boom, info.Target, Quaternion.identity, Vector3.one, true, null, null);
                return true;
            }
            catch (System.Exception e)
            {
                NukeStrikeMod.Instance?.LoggerInstance.Warning("Could not spawn the strike crates: " + e.Message);
                return false;
            }
        }

        // Removes our strike crates, bombs and blast crates from the level; returns how many.
        public static int DestroyAll()
        {
            int n = 0;
            foreach (var p in Object.FindObjectsOfType<Poolee>())
            {
                string barcode = p.SpawnableCrate?.Barcode?.ID;
                if (barcode == null || !System.Array.Exists(Leftovers, b => barcode.StartsWith(b))) continue;
                Object.Destroy(p.gameObject);
                n++;
            }
            return n;
        }
    }
}
