using UnityEngine;

namespace NukeStrike
{
    // Everything one strike needs, locally and on the wire (NukeStrikeData).
    internal class StrikeInfo
    {
        public Vector3 Target;
        public Vector3 Dir;              // the bomber's flat heading
        public float Radius;
        public int Sound;                // SoundStyle
        public int Seed;
        public bool Push;                // shockwave pushes props and NPCs
        public bool Kill;                // shockwave kills / hurts NPCs
        public bool HurtOthers;          // damages other players in the lobby
        public bool PushPlayers;         // shockwave pushes players
        public bool CrateVisuals;        // the pallet's crates draw it: no plane, beacon or explosion of our own
        public bool Instant;             // detonates at once (the bomber's nukes)
        public bool Remote;              // came from another player
        public bool SkipOwnHurt;         // our damage arrives through Fusion: don't hurt ourselves again
    }
}
